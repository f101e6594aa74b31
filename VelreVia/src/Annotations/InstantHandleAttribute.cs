using System;

// ReSharper disable once CheckNamespace
namespace VelreVia.Annotations
{
  /// <summary>
  /// Indicates the parameter that will be enumerated immediately in the method. 
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : System.Attribute
  {
  }
}
