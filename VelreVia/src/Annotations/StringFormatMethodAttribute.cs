using System;
// ReSharper disable CheckNamespace

namespace VelreVia.Annotations
{
  /// <summary>
  /// Indicates that the marked method builds string by format pattern and (optional) arguments.
  /// Parameter, which contains format string, should be given in constructor. The format string
  /// should be in <see cref="string.Format(IFormatProvider,string,object[])"/>-like form.
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    /// <summary>For example, <c>[StringFormatMethod("message")]</c> void Foo(string message, params object[] args) { }</summary>
    public StringFormatMethodAttribute(string formatParameterName)
    {
      // Holds the parameter name as given. It is not checked against the marked member's
      // parameters.
      FormatParameterName = formatParameterName;
    }
    public string FormatParameterName { get; private set; }
  }
}
