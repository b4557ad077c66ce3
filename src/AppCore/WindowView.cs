namespace Views
{
    /// <summary>
    /// The settings window pages (SettingsWindow.ShowView). None opens the quick-start page.
    /// The second names are the ones some callers use for the same pages.
    /// </summary>
    public enum WindowView
    {
        None,
        GeneralView,
        FeaturesView,
        ToolBarView,
        HotKeysView,
        ExclusionsView,
        LicenseView,
        AboutView,
        General = GeneralView,
        About = AboutView,
        Activation = LicenseView,
        Pro = LicenseView,
        Upgrade = LicenseView,
    }
}
