namespace LogonDisplayControl.Properties
{
    /// <summary>
    /// The application settings of LogonDisplayControl.exe.config.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// "console", "file", or empty for no log.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string STRING_LOG_MODE
        {
            get { return (string)this["STRING_LOG_MODE"]; }
        }
    }
}
