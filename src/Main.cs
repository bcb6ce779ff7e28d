/*
 * Holds the Watchdog's user-scoped settings through ApplicationSettingsBase, with the attribute
 * defaults used when the user config has no value. Default is one synchronized shared instance.
 * Only XToken has a setter, though the indexer can still set the others in memory, as the tests
 * do.
 */
using System.Configuration;

namespace Garvifen.Terminal.Watchdog
{
    /// <summary>
    /// User settings of section userSettings/Garvifen.Terminal.Watchdog.Main, as ConfigHelper.RestoreConfig writes it.
    /// </summary>
    public sealed class Main : ApplicationSettingsBase
    {
        public static Main Default { get; } = (Main)Synchronized(new Main());

        /// <summary>
        /// API base addresses separated by semicolons. The failover test puts an address with no
        /// listener first, and the call must then reach the next one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://api.paygate.example:8443/api/;http://api.paygate.example:8088/api;https://api.kioskhub.example:8443/api;http://api.kioskhub.example:8088/api;http://203.0.113.10:8088/api;https://api1.kioskhub.example:9143/api;http://api1.kioskhub.example:9180/api;https://api2.kioskhub.example:9243/api;")]
        public string KioskApiUrls => (string)this["KioskApiUrls"];

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string XToken
        {
            get => (string)this["XToken"];
            set => this["XToken"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("5000")]
        public int ClickOnceDelay => (int)this["ClickOnceDelay"];

        [UserScopedSetting]
        [DefaultSettingValue("180000")]
        public int ErrorWindowDelay => (int)this["ErrorWindowDelay"];

        /// <summary>
        /// Caption of the window whose button WindowManager.PushErrorWindowOKButton looks for.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Garvifen.Terminal.Dispatcher")]
        public string ReportWindowCaption => (string)this["ReportWindowCaption"];

        /// <summary>
        /// The &amp; accelerator marker is part of the button text that FindWindowEx matches, so it
        /// must stay in this value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("&Don't Send")]
        public string DontSendButtonCaption => (string)this["DontSendButtonCaption"];

        /// <summary>
        /// Seconds between command polls in RemoteControllerTask. The value is read once, when the
        /// task runs.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("10")]
        public int CommandsDelay => (int)this["CommandsDelay"];
    }
}
