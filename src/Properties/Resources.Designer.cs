namespace weldaVo.Work.Tools.Properties {
    /// <summary>
    ///   The resources of Resources.resx: the usage text, the default prerequisites and the toast
    ///   app's logo.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("weldaVo.Work.Tools.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to [{&quot;id&quot;:&quot;NetFramework48&quot;, ....
        /// </summary>
        internal static string IDS_DEFAULT_PREREQUISITES {
            get {
                return ResourceManager.GetString("IDS_DEFAULT_PREREQUISITES");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Examples:.
        /// </summary>
        internal static string IDS_LABEL_EXAMPLES {
            get {
                return ResourceManager.GetString("IDS_LABEL_EXAMPLES");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mode\t\tcheck_for_update, check_for_update_manual, ....
        /// </summary>
        internal static string IDS_TOOL_ARGUMENT_1 {
            get {
                return ResourceManager.GetString("IDS_TOOL_ARGUMENT_1");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to /role role\tdev, test, internal or customer ....
        /// </summary>
        internal static string IDS_TOOL_ARGUMENT_2 {
            get {
                return ResourceManager.GetString("IDS_TOOL_ARGUMENT_2");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to weldaVo Updater.
        /// </summary>
        internal static string IDS_TOOL_CAPTION {
            get {
                return ResourceManager.GetString("IDS_TOOL_CAPTION");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Checks the update server for new versions of the weldaVo products ....
        /// </summary>
        internal static string IDS_TOOL_DESCRIPTION {
            get {
                return ResourceManager.GetString("IDS_TOOL_DESCRIPTION");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to evdaRio.exe check_for_update.
        /// </summary>
        internal static string IDS_TOOL_EXAMPLE_1 {
            get {
                return ResourceManager.GetString("IDS_TOOL_EXAMPLE_1");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to evdaRio.exe install_update /role dev 2.
        /// </summary>
        internal static string IDS_TOOL_EXAMPLE_2 {
            get {
                return ResourceManager.GetString("IDS_TOOL_EXAMPLE_2");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to check_json is check_for_update. A positive number is the id of the user session ....
        /// </summary>
        internal static string IDS_TOOL_NOTES {
            get {
                return ResourceManager.GetString("IDS_TOOL_NOTES");
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to evdaRio.exe [mode] [cc_configs] [/role role] [session id] [/debugger] [/?].
        /// </summary>
        internal static string IDS_TOOL_SYNTAX {
            get {
                return ResourceManager.GetString("IDS_TOOL_SYNTAX");
            }
        }
        
        /// <summary>
        ///   Looks up the System.Drawing.Icon ToastAppLogo.
        /// </summary>
        internal static System.Drawing.Icon ToastAppLogo {
            get {
                return ((System.Drawing.Icon)(ResourceManager.GetObject("ToastAppLogo")));
            }
        }
    }
}
