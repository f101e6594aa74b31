using System;

namespace VelreVia.Annotations
{
  /// <summary>
  /// Indicates that the marked symbol is used implicitly (e.g. via reflection or by the host),
  /// so it shall not be marked as unused.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
  }
}
