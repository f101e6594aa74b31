using System;

namespace VelreVia.Annotations
{
  /// <summary>
  /// ASP.NET MVC attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : System.Attribute
  {
  }
}
