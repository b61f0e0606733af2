namespace Updater.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CallUpgrade {
            get {
                return ((bool)(this["CallUpgrade"]));
            }
            set {
                this["CallUpgrade"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4")]
        public decimal MaxUserUpdateThreads {
            get {
                return ((decimal)(this["MaxUserUpdateThreads"]));
            }
            set {
                this["MaxUserUpdateThreads"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseLocalDirectory {
            get {
                return ((bool)(this["UseLocalDirectory"]));
            }
            set {
                this["UseLocalDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserFirmwareDirectory {
            get {
                return ((string)(this["UserFirmwareDirectory"]));
            }
            set {
                this["UserFirmwareDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ScanFirmwareSubdirectories {
            get {
                return ((bool)(this["ScanFirmwareSubdirectories"]));
            }
            set {
                this["ScanFirmwareSubdirectories"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UsePassiveModeFTP {
            get {
                return ((bool)(this["UsePassiveModeFTP"]));
            }
            set {
                this["UsePassiveModeFTP"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowStreamingMode {
            get {
                return ((bool)(this["AllowStreamingMode"]));
            }
            set {
                this["AllowStreamingMode"] = value;
            }
        }

        /// <summary>
        /// Where "Check for updates" reads the newest version (an http or file URL). Empty hides the
        /// menu item.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdateLocation {
            get {
                return ((string)(this["UpdateLocation"]));
            }
        }
    }
}
