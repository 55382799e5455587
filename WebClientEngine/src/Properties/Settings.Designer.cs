namespace WebClientEngine.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("index.html")]
        public string INDEX_HTML {
            get {
                return ((string)(this["INDEX_HTML"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ENABLE_CONSOLE {
            get {
                return ((bool)(this["ENABLE_CONSOLE"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ALT_USERNAME {
            get {
                return ((string)(this["ALT_USERNAME"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ALT_PASSWORD {
            get {
                return ((string)(this["ALT_PASSWORD"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SYSTEM_TRAY_BALLOON_TIMEOUT {
            get {
                return ((string)(this["SYSTEM_TRAY_BALLOON_TIMEOUT"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("resources")]
        public string RESOURCES {
            get {
                return ((string)(this["RESOURCES"]));
            }
        }

        public Settings() {
            this.SettingChanging += new System.Configuration.SettingChangingEventHandler(this.SettingChangingEventHandler);
            this.SettingsSaving += new System.Configuration.SettingsSavingEventHandler(this.SettingsSavingEventHandler);
            this.SettingsLoaded += new System.Configuration.SettingsLoadedEventHandler(this.Settings_SettingsLoaded);

            //Since we are using a non-app path configuration file in Runtime
            //We used provider pattern to workaround
            //This chunk is not auto generated code
            var provider = new System.Configuration.LocalFileSettingsProvider();
            provider.Initialize(typeof(System.Configuration.LocalFileSettingsProvider).Name, null);
            provider.ApplicationName = "webclient.exe";
            this.Providers.Remove(typeof(System.Configuration.LocalFileSettingsProvider).Name);
            this.Providers.Add(provider);
        }
        
        private void Settings_SettingsLoaded(object sender, global::System.Configuration.SettingsLoadedEventArgs e) {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
