/*
 * Lets derived settings classes store a property value, saving the settings only on a real change
 * or a forced rewrite.
 */
using System;

namespace BriroTix
{
    public class SettingsSection
    {
        private Logging.AppLogger log = new Logging.AppLogger("CV2AL");

        /// <summary>
        /// The settings pages a view can be toggled to.
        /// </summary>
        public enum Category
        {
            ToolBarView,
            FeaturesView,
            ColorPickerView,
        }

        #region protected void SetValue

        protected void SetValue<T>(T value, ref T propertyValue, bool forceRewrite = false)
        {
            if (value == null)
            {
                try
                {
                    // Fails for types lacking a parameterless constructor; the error is swallowed
                    // and value stays null.
                    value = (T)Activator.CreateInstance<T>();
                }
                catch
                {
                }
            }
            if (!forceRewrite)
            {
                if (value == null && propertyValue == null)
                    return;
                // A null old value with a non-null new one falls through and saves.
                if (propertyValue != null && propertyValue.Equals(value))
                    return;
            }
            propertyValue = value;
            Settings.Save();
        }

        #endregion
    }
}
