/*
 * Holds the per-user preferences the program keeps between runs, such as window size and position,
 * discovery and device-list options, timeouts and a site view choice. Each property reads and
 * writes one entry of the ApplicationSettingsBase store under a key spelled exactly like the
 * property, casting the stored object back to the property's type. When no saved value exists, the
 * base class converts the text of the DefaultSettingValue attribute into that type. All callers
 * reach the values through one shared instance returned by Default, and changed user-scoped values
 * are written out only when Save is called on that instance.
 */
namespace UniversalDeviceApplication.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.8.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// The instance is built once, when the class is first used, and wrapped by Synchronized so
        /// that reads and writes from several threads are serialized on that one object rather than
        /// racing on its internal dictionaries.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Returns the same object on every call, so a value set anywhere in the program is seen
        /// everywhere else before and after it is saved.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// The indexer key must match the property name exactly; the base class finds settings by
        /// that name, so renaming only the property or only the string makes the getter fail at run
        /// time. The default here is the text "-1", kept as a string and not converted to a number.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public string myLocalNetworkDevice {
            get {
                return ((string)(this["myLocalNetworkDevice"]));
            }
            set {
                this["myLocalNetworkDevice"] = value;
            }
        }
        
        /// <summary>
        /// The default text "768" is converted through the property type into the double 768.0, and
        /// the cast in the getter relies on the stored object being a double.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("768")]
        public double myWindowHeight {
            get {
                return ((double)(this["myWindowHeight"]));
            }
            set {
                this["myWindowHeight"] = value;
            }
        }
        
        /// <summary>
        /// With the height above, a first run without saved values opens at 1024 by 768.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1024")]
        public double myWindowWidth {
            get {
                return ((double)(this["myWindowWidth"]));
            }
            set {
                this["myWindowWidth"] = value;
            }
        }
        
        /// <summary>
        /// Left and top both start at 50, so an unsaved window is placed 50 units from the top-left
        /// corner of the screen.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double myWindowLeft {
            get {
                return ((double)(this["myWindowLeft"]));
            }
            set {
                this["myWindowLeft"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double myWindowTop {
            get {
                return ((double)(this["myWindowTop"]));
            }
            set {
                this["myWindowTop"] = value;
            }
        }
        
        /// <summary>
        /// The default text "Normal" is parsed into the WindowState enum value of that name; a text
        /// that matches no enum member would fail when the default is loaded.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Normal")]
        public global::System.Windows.WindowState myWindowState {
            get {
                return ((global::System.Windows.WindowState)(this["myWindowState"]));
            }
            set {
                this["myWindowState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public double myGridAreaHeight {
            get {
                return ((double)(this["myGridAreaHeight"]));
            }
            set {
                this["myGridAreaHeight"] = value;
            }
        }
        
        /// <summary>
        /// An int with default 0; the getter unboxes the stored object, so it must hold an int and
        /// not another numeric type.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int myDiscoveryGridColumns {
            get {
                return ((int)(this["myDiscoveryGridColumns"]));
            }
            set {
                this["myDiscoveryGridColumns"] = value;
            }
        }
        
        /// <summary>
        /// The default "0,0" stays one string; nothing here splits or parses it into two numbers,
        /// so callers must do that themselves.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0,0")]
        public string myGeoLocation {
            get {
                return ((string)(this["myGeoLocation"]));
            }
            set {
                this["myGeoLocation"] = value;
            }
        }
        
        /// <summary>
        /// The group the discovery packet is sent to. Pointing it at a loopback address lets a
        /// device stand-in on this machine answer.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("239.105.112.73")]
        public string myDiscoveryAddress {
            get {
                return ((string)(this["myDiscoveryAddress"]));
            }
            set {
                this["myDiscoveryAddress"] = value;
            }
        }
        
        /// <summary>
        /// Both this and the display order below start at 0 and are stored as plain ints.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int myDeviceDisplayName {
            get {
                return ((int)(this["myDeviceDisplayName"]));
            }
            set {
                this["myDeviceDisplayName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int myDeviceDisplayOrder {
            get {
                return ((int)(this["myDeviceDisplayOrder"]));
            }
            set {
                this["myDeviceDisplayOrder"] = value;
            }
        }
        
        /// <summary>
        /// Starts at 1 when no saved value exists.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int myAutoDiscoveryInterval {
            get {
                return ((int)(this["myAutoDiscoveryInterval"]));
            }
            set {
                this["myAutoDiscoveryInterval"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int myDeviceGridColumnSetting {
            get {
                return ((int)(this["myDeviceGridColumnSetting"]));
            }
            set {
                this["myDeviceGridColumnSetting"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int myDebugLevel {
            get {
                return ((int)(this["myDebugLevel"]));
            }
            set {
                this["myDebugLevel"] = value;
            }
        }
        
        /// <summary>
        /// Stored as a double with default 20; the unit is set by whatever code reads it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public double myDeviceUnavailableThreshold {
            get {
                return ((double)(this["myDeviceUnavailableThreshold"]));
            }
            set {
                this["myDeviceUnavailableThreshold"] = value;
            }
        }
        
        /// <summary>
        /// A double defaulting to 15, converted from text in the same way as the window sizes.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public double myInactivityTimeout {
            get {
                return ((double)(this["myInactivityTimeout"]));
            }
            set {
                this["myInactivityTimeout"] = value;
            }
        }
        
        /// <summary>
        /// The default text "True" is converted to the bool true, so this option is on until a user
        /// turns it off.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool myAllowAppUpdateChecking {
            get {
                return ((bool)(this["myAllowAppUpdateChecking"]));
            }
            set {
                this["myAllowAppUpdateChecking"] = value;
            }
        }
        
        /// <summary>
        /// Starts as false from the default text "False".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool myMultiSiteMode {
            get {
                return ((bool)(this["myMultiSiteMode"]));
            }
            set {
                this["myMultiSiteMode"] = value;
            }
        }
        
        /// <summary>
        /// Although its default is "0", the type is string, so comparing it with the number 0 will
        /// not match; callers must compare against text.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string mySiteViewType {
            get {
                return ((string)(this["mySiteViewType"]));
            }
            set {
                // Assigning through the indexer lets the base class raise SettingChanging, which a
                // handler may cancel, then PropertyChanged; the new value is kept in memory only
                // until Save stores it.
                this["mySiteViewType"] = value;
            }
        }
    }
}
