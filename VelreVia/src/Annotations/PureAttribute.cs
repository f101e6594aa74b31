using System;

// ReSharper disable once CheckNamespace
namespace VelreVia.Annotations
{
  /// <summary>
  /// Indicates that the marked method is pure.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class PureAttribute : System.Attribute
  {
  }
}
