namespace T100HANTool.Properties
{
    /// <summary>
    /// The application settings of T100HANTool.exe.config.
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

        /// <summary>
        /// "yes" starts Task Manager at the 25th pass after start.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("no")]
        public string STRING_SHOW_TASKMGR
        {
            get { return (string)this["STRING_SHOW_TASKMGR"]; }
        }
    }
}
