/*
 * Assembly-level marker that can be applied more than once and takes a format string it does not
 * store.
 */
using System;

namespace VelreVia.Annotations
{
  /// <summary>
  /// ASP.NET MVC attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaPartialViewLocationFormatAttribute : System.Attribute
  {
    public AspMvcAreaPartialViewLocationFormatAttribute(string format)
    {
    }
  }
}
