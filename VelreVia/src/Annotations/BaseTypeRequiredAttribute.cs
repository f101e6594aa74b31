using System;

// ReSharper disable once CheckNamespace
namespace VelreVia.Annotations
{
  /// <summary>
  /// When applied to target attribute, specifies a requirement for any type marked
  /// with the target attribute to implement or inherit specific type or types.
  /// </summary>
  /// <example>
  /// <code>
  /// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
  /// public class ComponentAttribute : Attribute {}
  /// 
  /// [Component] // ComponentAttribute requires implementing IComponent interface
  /// public class MyComponent : IComponent {}
  /// </code>
  /// </example>
  [BaseTypeRequired(typeof(Attribute))]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    /// <summary>
    /// The type that any class marked with the target attribute must implement or inherit.
    /// </summary>
    public BaseTypeRequiredAttribute([NotNull] Type baseType)
    {
      BaseType = baseType;
    }

    /// <summary>
    /// Set only in the constructor. There is no runtime check against null.
    /// </summary>
    [NotNull]
    public Type BaseType { get; private set; }
  }
}
