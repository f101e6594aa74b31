using System;

// ReSharper disable once CheckNamespace
namespace VelreVia.Annotations
{
  /// <summary>
  /// Indicates whether the marked element should be localized.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// With no argument, Required defaults to true.
    /// </summary>
    public LocalizationRequiredAttribute()
      : this(true)
    {
    }

    /// <summary>
    /// Passing false marks an element as not needing localization.
    /// </summary>
    public LocalizationRequiredAttribute(bool @required)
    {
      Required = required;
    }

    public bool Required { get; private set; }
  }
}
