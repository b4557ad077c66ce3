using System;

namespace BriroTix
{
  /// <summary>
  ///   A partial group within settings. Not all need to be present.
  /// </summary>
  public class SettingsSection
  {
    private Logging.Logger log = new Logging.Logger("CV2AL");

    /// <summary>
    ///   Set the value in a property.
    /// </summary>
    /// <typeparam name="T">The value type.</typeparam>
    /// <param name="value">The new value.</param>
    /// <param name="propertyValue">The property value (this must be passed by reference).</param>
    /// <param name="forceRewrite">Rewrite value to file even when unchanged?</param>
    protected void SetValue<T>(T value, ref T propertyValue, bool forceRewrite = false)
    {
      // Null becomes a fresh default instance; types lacking a parameterless constructor, such as
      // string, throw here and stay null.
      if (value == null) try { value = Activator.CreateInstance<T>(); } catch { }
      if (!forceRewrite)
      {
        // Both null counts as unchanged.
        if (value == null && propertyValue == null) return;
        if (propertyValue != null && propertyValue.Equals(value))
          return;
      }
      propertyValue = value;
      // Saves all settings, not only this section.
      Settings.Save();
    }
  }
}
