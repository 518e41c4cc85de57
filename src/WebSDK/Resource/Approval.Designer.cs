namespace TORVINIA.MailCarrier.WebSDK.Resource {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Approval {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Approval() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TORVINIA.MailCarrier.WebSDK.Resource.Approval", typeof(Approval).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AppRights_Collaboration {
            get {
                return ResourceManager.GetString("AppRights_Collaboration", resourceCulture);
            }
        }
        
        public static string AppRights_Decision {
            get {
                return ResourceManager.GetString("AppRights_Decision", resourceCulture);
            }
        }
        
        public static string AppRights_Draft {
            get {
                return ResourceManager.GetString("AppRights_Draft", resourceCulture);
            }
        }
        
        public static string AppRights_Refer {
            get {
                return ResourceManager.GetString("AppRights_Refer", resourceCulture);
            }
        }
        
        public static string AppRightsPerson_Collaboration {
            get {
                return ResourceManager.GetString("AppRightsPerson_Collaboration", resourceCulture);
            }
        }
        
        public static string AppRightsPerson_Decision {
            get {
                return ResourceManager.GetString("AppRightsPerson_Decision", resourceCulture);
            }
        }
        
        public static string AppRightsPerson_Draft {
            get {
                return ResourceManager.GetString("AppRightsPerson_Draft", resourceCulture);
            }
        }
        
        public static string AppRightsPerson_Forwarding {
            get {
                return ResourceManager.GetString("AppRightsPerson_Forwarding", resourceCulture);
            }
        }
        
        public static string AppRightsPerson_Routing {
            get {
                return ResourceManager.GetString("AppRightsPerson_Routing", resourceCulture);
            }
        }
        
        public static string AppStep {
            get {
                return ResourceManager.GetString("AppStep", resourceCulture);
            }
        }
        
        public static string Error01 {
            get {
                return ResourceManager.GetString("Error01", resourceCulture);
            }
        }
        
        public static string Error02 {
            get {
                return ResourceManager.GetString("Error02", resourceCulture);
            }
        }
        
        public static string Error03 {
            get {
                return ResourceManager.GetString("Error03", resourceCulture);
            }
        }
        
        public static string Error04 {
            get {
                return ResourceManager.GetString("Error04", resourceCulture);
            }
        }
        
        public static string Step {
            get {
                return ResourceManager.GetString("Step", resourceCulture);
            }
        }
    }
}
