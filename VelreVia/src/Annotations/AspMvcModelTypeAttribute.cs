using System;

namespace VelreVia.Annotations
{
  /// <summary>
  /// ASP.NET MVC attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : System.Attribute
  {
  }
}
