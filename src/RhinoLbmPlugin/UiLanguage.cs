/*
 * Lists the interface language choices; RhinoDefault is zero, the enum's default value.
 */
namespace RhinoLbmPlugin
{
  public enum UiLanguage
  {
    RhinoDefault = 0,
    Chinese,
    English,
  }
}
