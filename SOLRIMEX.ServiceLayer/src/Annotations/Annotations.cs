/*
 * Declares marker attributes that carry no behaviour of their own. Each class is either empty or
 * keeps at most one constructor argument in a property with a private setter, so that value is
 * fixed once the attribute is applied. The AttributeUsage on each class controls where it may be
 * placed, whether it repeats and whether subclasses of a marked class inherit it. The ASP.NET MVC
 * group marks strings or members as view, template, area or section names, and its location format
 * attributes sit on the assembly.
 */
using System ;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.ServiceLayer.Annotations
{
  /// <summary>
  /// Limited to methods and constructors, once per target; FormatParameterName keeps the
  /// constructor argument as given, with no check that such a parameter exists on the marked
  /// member.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, Inherited = true, AllowMultiple = false)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    public string                FormatParameterName { get; private set ; }

    public StringFormatMethodAttribute(string formatParameterName)
    {
      FormatParameterName = formatParameterName ;
    }
  }

  [AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
  public sealed class InvokerParameterNameAttribute : Attribute
  {
    public InvokerParameterNameAttribute()
    {}
  }

  [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    public bool                Required { get; private set ; }

    /// <summary>
    /// The parameterless form chains to the bool constructor with true, so a bare
    /// [LocalizationRequired] reads back Required as true.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true )
    {}

    public LocalizationRequiredAttribute(bool required)
    {
      Required = required ;
    }
  }

  /// <summary>
  /// AllowMultiple is true, so one class may name several base types, and the attribute is applied
  /// to itself with typeof(Attribute).
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
  [BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    /// <summary>
    /// Set once in the constructor; the NotNull marks on the property and the parameter are
    /// declarations only and do not reject a null argument at run time.
    /// </summary>
    [ NotNull ]
    public Type                BaseType { get; private set ; }

    public BaseTypeRequiredAttribute([NotNull] Type baseType)
    {
      BaseType = baseType ;
    }
  }

  /// <summary>
  /// No AllowMultiple is given here or on PureAttribute below, so the default of a single use per
  /// target applies.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute
  {}

  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class PureAttribute : Attribute
  {}

  // ASP.NET MVC attributes

  [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
  public sealed class AspMvcActionSelectorAttribute : Attribute
  {}

  /// <summary>
  /// The format argument of this and the five following location format constructors is not stored
  /// in any property; AllowMultiple lets one assembly declare several formats of each kind.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
  {
    public AspMvcAreaMasterLocationFormatAttribute(string format)
    {}
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaPartialViewLocationFormatAttribute(string format)
    {}
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaViewLocationFormatAttribute(string format)
    {}
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcMasterLocationFormatAttribute : Attribute
  {
    public AspMvcMasterLocationFormatAttribute(string format)
    {}
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcPartialViewLocationFormatAttribute(string format)
    {}
  }

  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcViewLocationFormatAttribute : Attribute
  {
    public AspMvcViewLocationFormatAttribute(string format)
    {}
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {}

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute
  {}

  /// <summary>
  /// Derives from PathReferenceAttribute but declares its own usage, allowing methods as well as
  /// the parameters the base class allows.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute
  {}

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : Attribute
  {}

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcDisplayTemplateAttribute : Attribute
  {}

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute
  {}

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcTemplateAttribute : Attribute
  {}

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute
  {}

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
  public sealed class RazorSectionAttribute : Attribute
  {}

  /// <summary>
  /// Marks a type or member used without a visible reference, e.g. resolved by the container.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {}

  /// <summary>
  /// Covers methods, parameters, properties, delegates and fields, once per target, and is
  /// inherited by overriding members.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
  public sealed class NotNullAttribute : Attribute
  {}

  /// <summary>
  /// Marks a string parameter as a path to a file or folder.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public class PathReferenceAttribute : Attribute
  {}
}
