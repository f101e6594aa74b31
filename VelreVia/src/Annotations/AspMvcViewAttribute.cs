using System;

namespace VelreVia.Annotations
{
  /// <summary>
  /// ASP.NET MVC attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute
  {
  }
}
