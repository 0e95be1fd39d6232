using System.Configuration;
using System.Globalization;

namespace RedisAssistant.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the configuration system and written by Save().
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// 0 opens the main window with keys as a list, any other value with keys as a tree.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int TreeViewIndex
        {
            get => (int)this[nameof(TreeViewIndex)];
            set => this[nameof(TreeViewIndex)] = value;
        }

        /// <summary>
        /// Index into StaticValue.AvailableLocales; -1 until a language is saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int LanguageIndex
        {
            get => (int)this[nameof(LanguageIndex)];
            set => this[nameof(LanguageIndex)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AlwaysShowDbSize
        {
            get => (bool)this[nameof(AlwaysShowDbSize)];
            set => this[nameof(AlwaysShowDbSize)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AlwaysShowTotalLength
        {
            get => (bool)this[nameof(AlwaysShowTotalLength)];
            set => this[nameof(AlwaysShowTotalLength)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("500")]
        public int SearchPageSize
        {
            get => (int)this[nameof(SearchPageSize)];
            set => this[nameof(SearchPageSize)] = value;
        }

        /// <summary>
        /// The saved servers, a JSON list of RedisModel.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Favorites
        {
            get => (string)this[nameof(Favorites)];
            set => this[nameof(Favorites)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WindowPositionText
        {
            get => (string)this[nameof(WindowPositionText)];
            set => this[nameof(WindowPositionText)] = value;
        }

        /// <summary>
        /// The main window's bounds, stored as text in WindowPositionText; empty until first saved.
        /// </summary>
        public System.Windows.Rect WindowPosition
        {
            get => string.IsNullOrEmpty(WindowPositionText) ? default : System.Windows.Rect.Parse(WindowPositionText);
            set => WindowPositionText = value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
