/*
 * Settings holds the licence name as a user-scoped setting that is empty by default. Default is
 * one synchronized instance shared across the program.
 */
using System.Configuration;

namespace Wintermute.Properties
{
    /// <summary>
    /// The user's settings, kept between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenceName
        {
            get => (string)this[nameof(LicenceName)];
            set => this[nameof(LicenceName)] = value;
        }
    }
}
