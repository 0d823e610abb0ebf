namespace PellaRel.AddIn.Outlook {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0" +
        ".0.0")]
    internal sealed partial class AddinSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static AddinSettings defaultInstance = ((AddinSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AddinSettings())));
        
        public static AddinSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastServiceInstructionsExecutorHash {
            get {
                return ((string)(this["LastServiceInstructionsExecutorHash"]));
            }
            set {
                this["LastServiceInstructionsExecutorHash"] = value;
            }
        }
    }
}
