using System;

namespace VelreVia.Annotations
{
  /// <summary>
  /// ASP.NET MVC attribute. If applied to an attribute, marks the attribute class as
  /// being action selector attribute. These attributes provice additional information 
  /// about available actions, such as <see cref="Controller.ActionName"/> or
  /// <see cref="Controller.RequireHttpsAttribute"/>. 
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : System.Attribute
  {
  }
}
