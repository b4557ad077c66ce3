namespace SettingsViews
{
    /// <summary>
    /// No member is 0, so default(SettingsView) matches none of these.
    /// </summary>
    public enum SettingsView
    {
        ExclusionsView = 2,
        ToolBarView = 3,
        FeaturesView = 4,
    }
}
