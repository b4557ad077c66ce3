using NLog;
using Notifications.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using BriroTix.DataUnits;

namespace BriroTix
{
    /// <summary>
    /// This is the root of settings.json. Its static members hold the live Instance and the path;
    /// System.Text.Json serializes only instance members, so they never reach the file.
    /// </summary>
    public class Settings : SettingsSection
    {
        static readonly Logger Logger = LogManager.GetLogger("L1Y41");

        /// <summary>
        /// ReadOnlyMode blocks Save() and the file recreation in Load. Save(Settings) still writes.
        /// </summary>
        public static bool ReadOnlyMode { get; set; }

        /// <summary>
        /// The folder of settings.json, and of cache.json beside it. It is chosen on first use; a
        /// test may point it at another folder first.
        /// </summary>
        public static string FolderPath { get => folderPath ??= DefaultFolderPath(); set => folderPath = value; }
        static string folderPath;
        static string FilePath => Path.Combine(FolderPath, "settings.json");
        static string BackupFilePath => FilePath + ".bak";
        const string WinStoreBasePath = "BriroTix";

        /// <summary>
        /// This is a plain flag, not a counter: one EnableSaving() undoes any number of
        /// DisableSaving() calls.
        /// </summary>
        static bool isSavingDisabled;

        public static void DisableSaving()
        {
            isSavingDisabled = true;
        }
        public static void EnableSaving()
        {
            isSavingDisabled = false;
        }

        //
        // Settings
        //
        public static Settings Instance { get; private set; }

        bool? isSettingsImportFile;

        /// <summary>
        /// The key is left out of the file while the value is null. When the key is absent on read,
        /// the property stays null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? IsSettingsImportFile { get => isSettingsImportFile; set => SetValue(value, ref isSettingsImportFile); }

        public GeneralType General { get; set; } = new GeneralType();
        public MainToolBarType ToolBar { get; set; } = new MainToolBarType();
        public FeaturesType Features { get; set; } = new FeaturesType();
        public HotKeysType HotKeys { get; set; } = new HotKeysType();
        public ExclusionsType Exclusions { get; set; } = new ExclusionsType();
        public ActivationType Activation { get; set; } = new ActivationType();

        //
        // WindowsSettings
        //
        public List<WindowSettingsType> WindowsSettings { get; set; } = new List<WindowSettingsType>();

        /// <summary>
        /// Returns the first entry whose ProcessName equals processName by exact, case-sensitive
        /// comparison. Returns null when nothing matches or processName is null.
        /// </summary>
        public WindowSettingsType GetWindowSettings(string processName)
        {
            if (processName == null)
                return null;

            foreach (var windowSetting in WindowsSettings)
            {
                if (processName == windowSetting.ProcessName)
                    return windowSetting;
            }

            return null;
        }

        /// <summary>
        /// There is no duplicate check. A second entry with the same ProcessName is never returned
        /// by GetWindowSettings, and RemoveWindowSettings drops only the first one. The save is
        /// subject to the switches in Save().
        /// </summary>
        public void AddWindowSettings(WindowSettingsType windowsSetting)
        {
            if (WindowsSettings == null)
                WindowsSettings = new List<WindowSettingsType>();

            WindowsSettings.Add(windowsSetting);
            Save();
        }

        /// <summary>
        /// Only the first match is removed. The file is saved even when nothing was removed.
        /// </summary>
        public void RemoveWindowSettings(string processName)
        {
            if (processName == null)
                return;

            for (int i = 0; i < WindowsSettings.Count; i++)
            {
                if (processName == WindowsSettings[i].ProcessName)
                {
                    WindowsSettings.RemoveAt(i);
                    break;
                }
            }

            Save();
        }

        /// <summary>
        /// Everything is serialized, the activation data included.
        /// </summary>
        public string ToStringValue()
        {
            return JsonSerializer.Serialize(this, SerializerOptions);
        }
        /// <summary>
        /// This is a deep copy through a JSON round trip. Only what SerializerOptions writes
        /// survives, and the clone shares no sections or lists with the source.
        /// </summary>
        public Settings Clone()
        {
            return FromString(ToStringValue());
        }
        /// <summary>
        /// Malformed text throws JsonException. The literal null returns null instead of throwing.
        /// </summary>
        public static Settings FromString(string val)
        {
            return JsonSerializer.Deserialize<Settings>(val, SerializerOptions);
        }
        public static Settings FromFile(string filePath)
        {
            return FromString(File.ReadAllText(filePath, Encoding.UTF8));
        }

        /// <summary>
        /// This does nothing while saving is disabled or in ReadOnlyMode. With no Instance yet, a
        /// default Settings is created, stored and written, which is how a missing file gets its
        /// defaults.
        /// </summary>
        public static void Save()
        {
            if (isSavingDisabled || ReadOnlyMode)
                return;

            if (Instance == null)
                Instance = new Settings();

            SettingsFileWriter.Write(FilePath, Instance.ToStringValue());
        }

        /// <summary>
        /// Unlike Save(), this writes even when saving is disabled or ReadOnlyMode is set. Instance
        /// is replaced first, so the caller's object becomes the live settings.
        /// </summary>
        public static void Save(Settings newValues)
        {
            Instance = newValues;

            SettingsFileWriter.Write(FilePath, Instance.ToStringValue());
        }

        /// <summary>
        /// Copies settings.json aside before an import; RestoreBackup puts it back.
        /// </summary>
        public static void Backup()
        {
            File.Copy(FilePath, BackupFilePath, true);
        }
        public static void RestoreBackup()
        {
            File.Copy(BackupFilePath, FilePath, true);
        }

        static string DefaultFolderPath()
        {
            if (PackageInterop.PackageHelper.IsPackagedApp())
            {
                // Store builds keep settings.json under the user's roaming application data and
                // create the folder when it is missing. Other builds keep it next to the
                // executable, so saving there needs write access to that folder.
                string settingsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WinStoreBasePath);
                if (!Directory.Exists(settingsFolderPath))
                    Directory.CreateDirectory(settingsFolderPath);

                return settingsFolderPath;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        //
        // Constructors and deserializers
        //
        public static void Load()
        {
            // Well, if settings.json don't exist, save it with current values
            if (!File.Exists(FilePath))
            {
                // This writes defaults only when saving is enabled and ReadOnlyMode is off.
                // Otherwise no file is created and the read below fails.
                Settings.Save();
            }

            // Saving stays off while the file is parsed. Any Settings.Save() reached in that
            // window returns early, so it cannot overwrite the file from an Instance that has not
            // been replaced yet.
            DisableSaving();

            try
            {
                // A file that holds only the JSON literal null gives a null Instance here without
                // an exception. Malformed JSON throws and goes to recovery.
                Instance = FromFile(FilePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);

                if (!ReadOnlyMode)
                {
                    Logger.Info($"Trying to recovery by recreating the file settings.json");
                    EnableSaving();

                    // Recovery deletes the unreadable file and writes Instance. When no earlier
                    // load set Instance, Save creates a default Settings, so the values in the
                    // broken file are lost. Saving is switched on only for this one write and off
                    // again for the reread.
                    File.Delete(FilePath);
                    Settings.Save();

                    DisableSaving();
                    // If this second read also fails, the exception leaves Load. The finally block
                    // still re-enables saving.
                    Instance = FromFile(FilePath);
                }
                else
                {
                    // In ReadOnlyMode the file is left as it is and Instance keeps its previous
                    // value, which is null if nothing set it before. A missing file also ends up
                    // here in ReadOnlyMode: the Save above returns early, so FromFile throws.
                    Logger.Info("Avoiding from recreate the settings file (ReadOnlyMode enabled)");
                }
            }
            finally
            {
                // This always re-enables saving, so a DisableSaving() made by a caller before Load
                // is undone too.
                EnableSaving();
            }
        }

        /// <summary>
        /// Enums are written as camelCase names, e.g. ExclusionModeType.BlackList becomes
        /// "blackList". Renaming an enum member therefore stops older files from reading. The true
        /// argument also accepts numeric enum values when reading.
        /// </summary>
        internal static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
        };


        public class GeneralType : SettingsSection
        {
            public class UpdatesType : SettingsSection
            {
                bool includeBetaVersions;
                string lastUpdateCheckTime;

                public bool IncludeBetaVersions { get => includeBetaVersions; set => SetValue(value, ref includeBetaVersions); }
                public string LastUpdateCheckTime { get => lastUpdateCheckTime; set => SetValue(value, ref lastUpdateCheckTime); }
            }
            /// <summary>
            /// Unknown is the first member, and language defaults to it because that field has no
            /// initializer. Members are stored by name, so renaming one stops older files from
            /// reading.
            /// </summary>
            public enum LanguageType
            {
                Unknown,

                English,
                Chinese,
                Japanese,

                German,
                Portuguese,
                French,
                Italian,
                Swedish,

                Korean,

                Turkish,
                Polish,
                Russian,
                Ukrainian,

                ChineseTraditional,
            }

            /// <summary>
            /// Section-valued properties like this one assign the field directly instead of going
            /// through SetValue. A JSON null for the section leaves it null.
            /// </summary>
            public UpdatesType Updates { get => updates; set => updates = value; }
            public bool StartWithWindows { get => startWithWindows; set => SetValue(value, ref startWithWindows); }
            public bool AskForStartWithWindows { get => askForStartWithWindows; set => SetValue(value, ref askForStartWithWindows); }
            public bool AskForRunAsAdmin { get => askForRunAsAdmin; set => SetValue(value, ref askForRunAsAdmin); }
            public bool AskForAdminAccess { get => askForAdminAccess; set => SetValue(value, ref askForAdminAccess); }
            public bool ShowSettingsWizard { get => showSettingsWizard; set => SetValue(value, ref showSettingsWizard); }
            public bool IsRunAsAdmin { get => isRunAsAdmin; set => SetValue(value, ref isRunAsAdmin); }
            public LanguageType Language { get => language; set => SetValue(value, ref language); }
            public bool AllowMultiInstances { get => allowMultiInstances; set => SetValue(value, ref allowMultiInstances); }
            public bool AskOpacityTooLow { get => askOpacityTooLow; set => SetValue(value, ref askOpacityTooLow); }

            private UpdatesType updates = new UpdatesType();
            private bool startWithWindows;
            private bool askForStartWithWindows = true;
            private bool askForRunAsAdmin = true;
            private bool askForAdminAccess = true;
            private bool showSettingsWizard = true;
            private bool isRunAsAdmin;
            private LanguageType language;
            private bool allowMultiInstances;
            private bool askOpacityTooLow = true;
        }

        public class MainToolBarType : SettingsSection
        {
            public class ArrowType : SettingsSection
            {
                public enum PlacementOptionType
                {
                    Center = 0,
                    Left = 1,
                    Right = 2,
                }

                public static Color GetDefaultColor()
                {
                    return new Color(0x28, 0xa0, 0x14, 0xff);
                }

                public Color Color { get => color; set => SetValue(value, ref color); }
                public int Thickness { get => thickness; set => SetValue(value, ref thickness); }
                public PlacementOptionType Placement { get => placement; set => SetValue(value, ref placement); }
                public int SideOffset { get => sideOffset; set => SetValue(value, ref sideOffset); }
                public bool DisableDrag { get => disableDrag; set => SetValue(value, ref disableDrag); }

                private bool disableDrag;
                private Color color = GetDefaultColor();
                private int thickness = 17;
                private PlacementOptionType placement;
                private int sideOffset;
            }
            public enum ToolbarMenuButtons
            {
                SetTop,
                Shrink,
                Crop,
                Opacity,
                Glass,
                SetDark,
                Anchor,
            }
            public enum ToolbarThemeType
            {
                DefaultTheme,
                FluentBlue,
                FluentWhiteGray,
                FluentGrayFull,
                FluentBluePink,
                FluentDarkBorder,
            }

            public ArrowType Arrow { get => arrow; set => arrow = value; }
            public int HoverTime { get => hoverTime; set => SetValue(value, ref hoverTime); }
            public bool ShowOnMinimizeHover { get => showOnMinimizeHover; set => SetValue(value, ref showOnMinimizeHover); }
            public int MaxItems { get => maxItems; set => SetValue(value, ref maxItems); }
            public ToolbarThemeType Theme { get => theme; set => SetValue(value, ref theme); }
            public List<ToolbarMenuButtons> MenuButtons { get => menuButtons; set => SetValue(value, ref menuButtons); }

            /// <summary>
            /// A button already in the list is ignored, with no refresh and no save. The list is
            /// recreated if the file stored null. The toolbar is refreshed before the change is
            /// saved.
            /// </summary>
            public void AddMenuButton(ToolbarMenuButtons name)
            {
                if (menuButtons == null)
                    menuButtons = new List<ToolbarMenuButtons>();

                if (menuButtons.Contains(name))
                    return;

                menuButtons.Add(name);

                BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup()?.ApplyToolbarTheme();
                Settings.Save();
            }
            /// <summary>
            /// A button not in the list is ignored, with no refresh and no save. As in
            /// AddMenuButton, a null list is replaced by an empty one first.
            /// </summary>
            public void RemoveMenuButton(ToolbarMenuButtons name)
            {
                if (menuButtons == null)
                    menuButtons = new List<ToolbarMenuButtons>();

                if (!menuButtons.Contains(name))
                    return;

                menuButtons.Remove(name);

                BriroTix.ToolBar.ToolBarHoverController.ToolBarPopup()?.ApplyToolbarTheme();
                Settings.Save();
            }

            private ArrowType arrow = new ArrowType();
            private int hoverTime = 500;
            private int maxItems = 6;
            private List<ToolbarMenuButtons> menuButtons = new List<ToolbarMenuButtons>() { ToolbarMenuButtons.Shrink, ToolbarMenuButtons.SetTop, ToolbarMenuButtons.Anchor, ToolbarMenuButtons.Opacity };
            private ToolbarThemeType theme;
            public bool Enabled { get => enabled; set => SetValue(value, ref enabled); }
            private bool enabled = true;
            private bool showOnMinimizeHover;
        }
        public class FeaturesType : SettingsSection
        {
            public class SetTopType : SettingsSection
            {
                public bool HighLight { get => highLight; set => SetValue(value, ref highLight); }
                public Color HighLightColor { get => highLightColor; set => SetValue(value, ref highLightColor); }
                public double BorderThickness { get => borderThickness; set => SetValue(value, ref borderThickness); }
                public bool ShowToggledHotKeyNotification { get => showToggledHotKeyNotification; set => SetValue(value, ref showToggledHotKeyNotification); }
                public bool DisableWhenMaximized { get => disableWhenMaximized; set => SetValue(value, ref disableWhenMaximized); }

                private bool highLight = true;
                private Color highLightColor = new Color(0xff, 0, 0, 255);
                private double borderThickness = 2;
                private bool showToggledHotKeyNotification;
                private bool disableWhenMaximized;
            }
            public class ShrinkType : SettingsSection
            {
                /// <summary>
                /// This is static, so it is not written to the file. When the file holds
                /// mouseInteractApps, the stored set replaces the default copy, so names added here
                /// later do not reach existing files.
                /// </summary>
                public static HashSet<string> DefaultMouseInteractApps = new HashSet<string>()
                {
                    "chrome.exe",
                    "msedge.exe",
                    "brave.exe",
                    "vivaldi.exe",
                    "epic.exe",
                    "slimbrowser.exe",
                    "dragon.exe",
                    "AvastBrowser.exe",
                    "firefox.exe",

                    "WINWORD.EXE",
                    "EXCEL.EXE",
                    "ONENOTE.EXE",
                    "POWERPNT.EXE",
                    "OUTLOOK.EXE",

                    "Spotify.exe",
                    "Slack.exe",
                };

                public bool EnableLivePreview { get => enableLivePreview; set => SetValue(value, ref enableLivePreview); }
                public bool ShowPreviewOnMouseHover { get => showPreviewOnMouseHover; set => SetValue(value, ref showPreviewOnMouseHover); }
                public int ShrinkDefaultSize { get => shrinkDefaultSize; set => SetValue(value, ref shrinkDefaultSize); }
                public bool ShowOriginalWindow { get => showOriginalWindow; set => SetValue(value, ref showOriginalWindow); }
                public bool AutoPosition { get => autoPosition; set => SetValue(value, ref autoPosition); }
                public int ShrinkHoverPreviewSize { get => shrinkHoverPreviewSize; set => SetValue(value, ref shrinkHoverPreviewSize); }
                public int MaximumSizeForHoverPreview { get => maximumSizeForHoverPreview; set => SetValue(value, ref maximumSizeForHoverPreview); }
                public bool KeepResizeRatio { get => keepResizeRatio; set => SetValue(value, ref keepResizeRatio); }
                public bool EnableMouseInteract { get => enableMouseInteract; set => SetValue(value, ref enableMouseInteract); }
                public bool EnableInteractForSpecificApps { get => enableInteractForSpecificApps; set => SetValue(value, ref enableInteractForSpecificApps); }
                public HashSet<string> MouseInteractApps { get => mouseInteractApps; set => SetValue(value, ref mouseInteractApps); }
                public bool ShowTitlebar { get => showTitlebar; set => SetValue(value, ref showTitlebar); }
                public bool ShowMouseInteractTipDialog { get => showMouseInteractTipDialog; set => SetValue(value, ref showMouseInteractTipDialog); }
                public bool AlwaysShowTitleBar { get => alwaysShowTitleBar; set => SetValue(value, ref alwaysShowTitleBar); }
                public bool EnableSmartDrag { get => enableSmartDrag; set => SetValue(value, ref enableSmartDrag); }
                public bool EnableInteractReadMode { get => enableInteractReadMode; set => SetValue(value, ref enableInteractReadMode); }
                public bool HideWindowWhenCropping { get => hideWindowWhenCropping; set => SetValue(value, ref hideWindowWhenCropping); }

                private bool enableLivePreview = true;
                private bool showPreviewOnMouseHover = true;
                private int shrinkDefaultSize = 105;
                private bool showOriginalWindow;
                private bool autoPosition;
                private int shrinkHoverPreviewSize = 520;
                private int maximumSizeForHoverPreview = 120;
                private bool keepResizeRatio = true;
                private bool enableMouseInteract = true;
                private bool enableInteractForSpecificApps = true;
                /// <summary>
                /// Each instance gets its own copy of the static defaults, so editing one
                /// MouseInteractApps set never changes DefaultMouseInteractApps or another
                /// instance. The set compares case-sensitively, so "WINWORD.EXE" and "winword.exe"
                /// would be different entries.
                /// </summary>
                private HashSet<string> mouseInteractApps = DefaultMouseInteractApps.ToHashSet();
                private bool showTitlebar = true;
                private bool showMouseInteractTipDialog = true;
                private bool alwaysShowTitleBar;
                private bool enableSmartDrag = true;
                private bool enableInteractReadMode = true;
                private bool hideWindowWhenCropping = true;
            }
            public class DarkModeType : SettingsSection
            {
                public bool FilterImagesV2 { get => filterImagesV2; set => SetValue(value, ref filterImagesV2); }
                public bool FixColors { get => fixColors; set => SetValue(value, ref fixColors); }
                public bool AutoDisable { get => autoDisable; set => SetValue(value, ref autoDisable); }
                public bool EnableGpuAcceleration { get => enableGpuAcceleration; set => SetValue(value, ref enableGpuAcceleration); }

                private bool filterImagesV2 = true;
                private bool fixColors = true;
                private bool autoDisable = true;
                private bool enableGpuAcceleration;
            }
            public class GlassModeType : SettingsSection
            {
                public bool FilterImages { get => filterImages; set => SetValue(value, ref filterImages); }
                public bool EnableGpuAcceleration { get => enableGpuAcceleration; set => SetValue(value, ref enableGpuAcceleration); }
                public int BlurLevel { get => blurLevel; set => SetValue(value, ref blurLevel); }
                public double BrightnessLevel { get => brightnessLevel; set => SetValue(value, ref brightnessLevel); }
                public double BackgroundLevel { get => backgroundLevel; set => SetValue(value, ref backgroundLevel); }
                public bool DarkBackground { get => darkBackground; set => SetValue(value, ref darkBackground); }
                public double ImagesLevel { get => imagesLevel; set => SetValue(value, ref imagesLevel); }
                public double TextsLevel { get => textsLevel; set => SetValue(value, ref textsLevel); }

                private bool filterImages = true;
                private bool enableGpuAcceleration = true;
                private int blurLevel;
                private double brightnessLevel;
                private double backgroundLevel = 0.6;
                private bool darkBackground;
                private double imagesLevel = 1;
                private double textsLevel = 1;
            }
            public class AnchorType : SettingsSection
            {
                public enum ClickOperationType
                {
                    None,
                    OpenMenu,
                    MinimizeWindow,
                    CloseWindow,
                }
                public enum AutoMoveAlgorithmType
                {
                    Auto,
                    IUIABased,
                    CaptureBased,
                }
                public enum EmphasisMethodType
                {
                    None,
                    ByColor,
                    BySize,
                }

                public bool Enabled { get => enabled; set => SetValue(value, ref enabled); }
                public bool ShowAnchorsTips { get => showAnchorsTips; set => SetValue(value, ref showAnchorsTips); }
                public ClickOperationType RightClickOperation { get => rightClickOperation; set => SetValue(value, ref rightClickOperation); }
                public ClickOperationType MiddleClickOperation { get => middleClickOperation; set => SetValue(value, ref middleClickOperation); }
                public bool ShowWindowIcon { get => showWindowIcon; set => SetValue(value, ref showWindowIcon); }
                public bool ShowOnlyWindowIcon { get => showOnlyWindowIcon; set => SetValue(value, ref showOnlyWindowIcon); }
                public bool ShowTitleForDuplicateIcons { get => showTitleForDuplicateIcons; set => SetValue(value, ref showTitleForDuplicateIcons); }
                public bool EnableAutoMove { get => enableAutoMove; set => SetValue(value, ref enableAutoMove); }
                public AutoMoveAlgorithmType AutoMoveAlgorithm { get => autoMoveAlgorithm; set => SetValue(value, ref autoMoveAlgorithm); }
                public int AnchorMaxCount { get => anchorMaxCount; set => SetValue(value, ref anchorMaxCount); }
                public bool KeepLocation { get => keepLocation; set => SetValue(value, ref keepLocation); }
                public bool HideInTaskbarWhenShown { get => hideInTaskbarWhenShown; set => SetValue(value, ref hideInTaskbarWhenShown); }
                public Locations.PreferredSide PreferredLocation { get => preferredLocation; set => SetValue(value, ref preferredLocation); }
                public bool DynamicOpacity { get => dynamicOpacity; set => SetValue(value, ref dynamicOpacity); }
                public double MinimumOpacity { get => minimumOpacity; set => SetValue(value, ref minimumOpacity); }
                public bool ShowPreviewOnMouseHover { get => showPreviewOnMouseHover; set => SetValue(value, ref showPreviewOnMouseHover); }
                public int TextFontSize { get => textFontSize; set => SetValue(value, ref textFontSize); }
                public int IconSize { get => iconSize; set => SetValue(value, ref iconSize); }
                public int MaxWidth { get => maxWidth; set => SetValue(value, ref maxWidth); }
                public int MaxHighest { get => maxHighest; set => SetValue(value, ref maxHighest); }
                public Color RegularColor { get => regularColor; set => SetValue(value, ref regularColor); }
                /// <summary>
                /// This must produce the same color as the regularColor initializer, so a reset
                /// returns the field to its default.
                /// </summary>
                public void ResetRegularColor()
                {
                    RegularColor = new Color(0xfa, 0xfa, 0xd2, 0xff);
                }
                public EmphasisMethodType EmphasisMethod { get => emphasisMethod; set => SetValue(value, ref emphasisMethod); }
                public ColorEmphasisType ColorEmphasis { get => colorEmphasis; set => colorEmphasis = value; }
                public SizeEmphasisType SizeEmphasis { get => sizeEmphasis; set => sizeEmphasis = value; }

                private bool enabled;
                private bool showAnchorsTips = true;
                private ClickOperationType rightClickOperation = ClickOperationType.MinimizeWindow;
                private ClickOperationType middleClickOperation = ClickOperationType.CloseWindow;
                private bool showWindowIcon = true;
                private bool showOnlyWindowIcon = true;
                private bool showTitleForDuplicateIcons = true;
                private bool enableAutoMove = true;
                private AutoMoveAlgorithmType autoMoveAlgorithm;
                private int anchorMaxCount;
                private bool keepLocation = true;
                private bool hideInTaskbarWhenShown;
                private Locations.PreferredSide preferredLocation = Locations.PreferredSide.Right;
                private bool dynamicOpacity = true;
                private double minimumOpacity = 0.05;
                private bool showPreviewOnMouseHover = true;
                private int textFontSize = 17;
                private int iconSize = 30;
                private int maxWidth = 157;
                /// <summary>
                /// System.Text.Json skips fields unless IncludeFields is set, and SerializerOptions
                /// does not set it, so only MaxHighest reaches the file.
                /// </summary>
                public int maxHighest = 58;
                private EmphasisMethodType emphasisMethod = EmphasisMethodType.BySize;
                private Color regularColor = new Color(0xfa, 0xfa, 0xd2, 0xff);
                private ColorEmphasisType colorEmphasis = new ColorEmphasisType();
                private SizeEmphasisType sizeEmphasis = new SizeEmphasisType();

                public class ColorEmphasisType : SettingsSection
                {
                    public int AnchorsCount { get => anchorsCount; set => SetValue(value, ref anchorsCount); }
                    public Color HighlightColor { get => highlightColor; set => SetValue(value, ref highlightColor); }

                    /// <summary>
                    /// This must match the highlightColor initializer, so a reset returns the field
                    /// to its default.
                    /// </summary>
                    public void ResetHighlightColor()
                    {
                        HighlightColor = new Color(0xf8, 0xb4, 0x0a, 0xff);
                    }

                    private int anchorsCount = 1;
                    private Color highlightColor = new Color(0xf8, 0xb4, 0x0a, 0xff);
                }

                public class SizeEmphasisType : SettingsSection
                {
                    public int AnchorsCount { get => anchorsCount; set => SetValue(value, ref anchorsCount); }
                    public double IconExtraScale { get => iconExtraScale; set => SetValue(value, ref iconExtraScale); }

                    /// <summary>
                    /// This must match the iconExtraScale initializer of 2.
                    /// </summary>
                    public void ResetIconExtraScale()
                    {
                        IconExtraScale = 2;
                    }

                    private int anchorsCount = 3;
                    private double iconExtraScale = 2;
                }
            }
            public class OpacityModeType : SettingsSection
            {
                /// <summary>
                /// 0xc0 is 192 within the byte range 0 to 255. The field is static and writable.
                /// Each instance reads it in its field initializer, so a change affects only
                /// instances built afterwards, OpacityTypeWinItem included.
                /// </summary>
                public static byte DefaultOpacityLevel = 0xc0;
                public static int DefaultOpacityStep = 3;

                public byte OpacityLevel { get => opacityLevel; set => SetValue(value, ref opacityLevel); }
                public bool DisableWhenMouseAbove { get => disableWhenMouseAbove; set => SetValue(value, ref disableWhenMouseAbove); }
                public bool ShowClickThroughToggledHotKeyNotification { get => showClickThroughToggledHotKeyNotification; set => SetValue(value, ref showClickThroughToggledHotKeyNotification); }

                private byte opacityLevel = OpacityModeType.DefaultOpacityLevel;
                private bool showClickThroughToggledHotKeyNotification = true;
                private bool disableWhenMouseAbove;
            }

            public SetTopType SetTop { get => setTop; set => setTop = value; }
            public ShrinkType Shrink { get => shrink; set => shrink = value; }
            public DarkModeType DarkMode { get => darkMode; set => darkMode = value; }
            public GlassModeType GlassMode { get => glassMode; set => glassMode = value; }
            public AnchorType Anchor { get => anchor; set => anchor = value; }
            public OpacityModeType OpacityMode { get => opacityMode; set => opacityMode = value; }

            private SetTopType setTop = new SetTopType();
            private ShrinkType shrink = new ShrinkType();
            private DarkModeType darkMode = new DarkModeType();
            private GlassModeType glassMode = new GlassModeType();
            private AnchorType anchor = new AnchorType();
            private OpacityModeType opacityMode = new OpacityModeType();
        }

        /// <summary>
        /// Hot keys left null have no default binding. The defaults are Alt+Z, Alt+A, Alt+Q and
        /// Alt+1, where Key.D1 is the 1 key of the main row. Null entries are still written to the
        /// file as null.
        /// </summary>
        public class HotKeysType : SettingsSection
        {
            private HotKey activeWinSetTop = new HotKey(Key.Z, ModifierKeys.Alt);
            public HotKey ActiveWinSetTop { get => activeWinSetTop; set => SetValue(value, ref activeWinSetTop); }

            private HotKey activeWinSetAnchor;
            public HotKey ActiveWinSetAnchor { get => activeWinSetAnchor; set => SetValue(value, ref activeWinSetAnchor); }

            private HotKey activeWinSetOpacity = new HotKey(Key.A, ModifierKeys.Alt);
            public HotKey ActiveWinSetOpacity { get => activeWinSetOpacity; set => SetValue(value, ref activeWinSetOpacity); }

            private MouseHotKey opacityMouseScrollHotKey;
            public MouseHotKey OpacityMouseScrollHotKey { get => opacityMouseScrollHotKey; set => SetValue(value, ref opacityMouseScrollHotKey, true); }

            private HotKey activeWinSetClickThrough;
            public HotKey ActiveWinSetClickThrough { get => activeWinSetClickThrough; set => SetValue(value, ref activeWinSetClickThrough); }

            private HotKey allTransWinsSetClickThrough;
            public HotKey AllTransWinsSetClickThrough { get => allTransWinsSetClickThrough; set => SetValue(value, ref allTransWinsSetClickThrough); }

            private HotKey activeWinShrink = new HotKey(Key.Q, ModifierKeys.Alt);
            public HotKey ActiveWinShrink { get => activeWinShrink; set => SetValue(value, ref activeWinShrink); }

            private HotKey activeWinCrop;
            public HotKey ActiveWinCrop { get => activeWinCrop; set => SetValue(value, ref activeWinCrop); }

            public HotKey ActiveShrinkMouseInteract
            {
                get => activeShrinkMouseInteract;
                set => SetValue(value, ref activeShrinkMouseInteract);
            }
            private HotKey activeShrinkMouseInteract = new HotKey(Key.D1, ModifierKeys.Alt);

            private HotKey allWinsShrink;
            public HotKey AllWinsShrink { get => allWinsShrink; set => SetValue(value, ref allWinsShrink); }

            private HotKey activeWinSetGlass;
            public HotKey ActiveWinSetGlass { get => activeWinSetGlass; set => SetValue(value, ref activeWinSetGlass); }

            private HotKey activeWinSetDark;
            public HotKey ActiveWinSetDark { get => activeWinSetDark; set => SetValue(value, ref activeWinSetDark); }

            private HotKey allWinsDisableClickThrough;
            private HotKey allWinsDisableSetTop;
            private HotKey allWinsDisableShrink;
            public HotKey AllWinsDisableClickThrough { get => allWinsDisableClickThrough; set => SetValue(value, ref allWinsDisableClickThrough); }
            public HotKey AllWinsDisableSetTop { get => allWinsDisableSetTop; set => SetValue(value, ref allWinsDisableSetTop); }
            public HotKey AllWinsDisableShrink { get => allWinsDisableShrink; set => SetValue(value, ref allWinsDisableShrink); }
            private HotKey allWinsMinimizeShrinkWins;
            private HotKey allWinsMinimize;
            public HotKey AllWinsMinimizeShrinkWins { get => allWinsMinimizeShrinkWins; set => SetValue(value, ref allWinsMinimizeShrinkWins); }
            public HotKey AllWinsMinimize { get => allWinsMinimize; set => SetValue(value, ref allWinsMinimize); }
            private HotKey enableDisableToolbar;
            private HotKey toggleAnchorsHide;
            public HotKey EnableDisableToolbar { get => enableDisableToolbar; set => SetValue(value, ref enableDisableToolbar); }
            public HotKey ToggleAnchorsHide { get => toggleAnchorsHide; set => SetValue(value, ref toggleAnchorsHide); }
        } // HotKeysType
        //
        // Exclusions
        //
        public class ExclusionsType : SettingsSection
        {
            public enum ExclusionModeType
            {
                WhiteList,
                BlackList
            }

            /// <summary>
            /// Nothing is excluded without the Pro features (IsTopmost, as on the Exclusions page). A null path or an empty Items list also
            /// excludes nothing, even in WhiteList mode. The match is exact and case-sensitive on
            /// the whole path. Example: Items holds one path P; BlackList excludes only P, while
            /// WhiteList excludes every path except P.
            /// </summary>
            public bool IsExcluded(string exeFilePath)
            {
                if (!AppCore.ShellApplication.GetActivationManager().IsTopmost())
                    return false;

                if (exeFilePath == null)
                    return false;

                if (Items.Count == 0)
                    return false;

                var foundInList = Items.Any(item => item == exeFilePath);

                if (ExclusionMode == ExclusionModeType.BlackList)
                    return foundInList;

                // WhiteList
                return !foundInList;
            }
            public ExclusionModeType ExclusionMode { get => exclusionMode; set => SetValue(value, ref exclusionMode); }
            public List<string> Items { get => items; set => SetValue(value, ref items); }
            public bool DisableOnGameMode { get => disableOnGameMode; set => SetValue(value, ref disableOnGameMode); }

            private ExclusionModeType exclusionMode = ExclusionModeType.BlackList;
            private List<string> items = new List<string>();
            private bool disableOnGameMode = true;
        }
        //
        //
        // Activation
        //
        public class ActivationType : SettingsSection
        {
            public string ComputerId { get => computerId; set => SetValue(value, ref computerId); }
            public string ComputerIdV2 { get => computerIdV2; set => SetValue(value, ref computerIdV2); }
            public string LicenseKey { get => licenseKey; set => SetValue(value, ref licenseKey); }
            public bool ShowTrialExpiredDialog { get => showTrialExpiredDialog; set => SetValue(value, ref showTrialExpiredDialog); }
            public bool ShowSuggestProVerDialog { get => showSuggestProVerDialog; set => SetValue(value, ref showSuggestProVerDialog); }

            private string computerId;
            private string computerIdV2;
            private string licenseKey;
            private bool showTrialExpiredDialog = true;
            private bool showSuggestProVerDialog = true;
        }

        //
        // User settings for each windows
        //
        public class WindowSettingsType
        {
            public string ProcessName { get; set; }
            public ToolBarType ToolBar { get; set; } = new ToolBarType();
            public FeaturesSettingsType FeaturesSettings { get; set; } = new FeaturesSettingsType();

            /// <summary>
            /// System.Text.Json uses this public parameterless constructor to build entries when
            /// reading WindowsSettings.
            /// </summary>
            public WindowSettingsType()
            {

            }
            public WindowSettingsType(string processName)
            {
                ProcessName = processName;
            }

            /// <summary>
            /// Each value is paired with a Have flag, and both start at 0 and false. This way a
            /// stored 0 can be told apart from no stored value.
            /// </summary>
            public class ToolBarType : SettingsSection
            {
                public double ArrowCenterRatio { get => arrowCenterRatio; set => SetValue(value, ref arrowCenterRatio); }
                public bool HaveArrowCenterRatio { get => haveArrowCenterRatio; set => SetValue(value, ref haveArrowCenterRatio); }

                public int SideOffset { get => sideOffset; set => SetValue(value, ref sideOffset); }
                public bool HaveOffset { get => haveOffset; set => SetValue(value, ref haveOffset); }

                double arrowCenterRatio = 0;
                bool haveArrowCenterRatio;

                int sideOffset = 0;
                bool haveOffset;
            }

            public class FeaturesSettingsType
            {
                public SetTopTypeWinItem SetTop { get => setTop; set => setTop = value; }
                public AnchorTypeWinItem Anchor { get => anchor; set => anchor = value; }
                public DarkModeTypeWinItem DarkMode { get => darkMode; set => darkMode = value; }
                public ShrinkModeTypeWinItem ShrinkMode { get => shrinkMode; set => shrinkMode = value; }
                public OpacityTypeWinItem Opacity { get => opacity; set => opacity = value; }
                public GlassModeTypeWinItem GlassMode { get => glassMode; set => glassMode = value; }

                private SetTopTypeWinItem setTop = new SetTopTypeWinItem();
                private AnchorTypeWinItem anchor = new AnchorTypeWinItem();
                private DarkModeTypeWinItem darkMode = new DarkModeTypeWinItem();
                private ShrinkModeTypeWinItem shrinkMode = new ShrinkModeTypeWinItem();
                private OpacityTypeWinItem opacity = new OpacityTypeWinItem();
                private GlassModeTypeWinItem glassMode = new GlassModeTypeWinItem();

                /// <summary>
                /// Per-window items inherit the global section classes. Each one carries every
                /// global field plus Enable, and a new item starts from the class defaults, not
                /// from the user's current global values.
                /// </summary>
                public class SetTopTypeWinItem : Settings.FeaturesType.SetTopType
                {
                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                    private bool enable;
                }
                public class AnchorTypeWinItem : SettingsSection
                {
                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                    private bool enable;
                }
                public class DarkModeTypeWinItem : Settings.FeaturesType.DarkModeType
                {
                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                    private bool enable;
                }
                public class ShrinkModeTypeWinItem : SettingsSection
                {
                    public bool EnableLivePreview { get => enableLivePreview; set => SetValue(value, ref enableLivePreview); }
                    public bool KeepResizeRatio { get => keepResizeRatio; set => SetValue(value, ref keepResizeRatio); }
                    public bool EnableMouseInteract { get => enableMouseInteract; set => SetValue(value, ref enableMouseInteract); }
                    public bool EnableSmartDrag { get => enableSmartDrag; set => SetValue(value, ref enableSmartDrag); }
                    public bool EnableInteractReadMode { get => enableInteractReadMode; set => SetValue(value, ref enableInteractReadMode); }

                    public double PipTop { get => pipTop; set => SetValue(value, ref pipTop); }
                    public double PipLeft { get => pipLeft; set => SetValue(value, ref pipLeft); }
                    public double PipWidth { get => pipWidth; set => SetValue(value, ref pipWidth); }
                    public double PipHeight { get => pipHeight; set => SetValue(value, ref pipHeight); }

                    public bool IsCropEnabled { get => isCropEnabled; set => SetValue(value, ref isCropEnabled); }
                    public int CropLeft { get => cropLeft; set => SetValue(value, ref cropLeft); }
                    public int CropTop { get => cropTop; set => SetValue(value, ref cropTop); }
                    public int CropRight { get => cropRight; set => SetValue(value, ref cropRight); }
                    public int CropBottom { get => cropBottom; set => SetValue(value, ref cropBottom); }

                    private bool enableLivePreview = true;
                    private bool keepResizeRatio = true;
                    private bool enableMouseInteract = true;
                    private bool enableSmartDrag = true;
                    private bool enableInteractReadMode = true;

                    private double pipTop;
                    private double pipLeft;
                    private double pipWidth;
                    private double pipHeight;

                    private bool isCropEnabled;
                    private int cropLeft;
                    private int cropTop;
                    private int cropRight;
                    private int cropBottom;
                }
                /// <summary>
                /// Each per-window opacity item stores its own OpacityLevel, starting at
                /// DefaultOpacityLevel.
                /// </summary>
                public class OpacityTypeWinItem : Settings.FeaturesType.OpacityModeType
                {
                    bool enable;
                    bool enableClickThrough;

                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                    public bool EnableClickThrough { get => enableClickThrough; set => SetValue(value, ref enableClickThrough); }
                }
                public class GlassModeTypeWinItem : Settings.FeaturesType.GlassModeType
                {
                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                    private bool enable;
                }
            }
        }
    }
}
