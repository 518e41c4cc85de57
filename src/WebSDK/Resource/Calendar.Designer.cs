namespace TORVINIA.MailCarrier.WebSDK.Resource {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Calendar {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Calendar() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TORVINIA.MailCarrier.WebSDK.Resource.Calendar", typeof(Calendar).Assembly);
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
        
        public static string MeetingAccept {
            get {
                return ResourceManager.GetString("MeetingAccept", resourceCulture);
            }
        }
        
        public static string MeetingCanceled {
            get {
                return ResourceManager.GetString("MeetingCanceled", resourceCulture);
            }
        }
        
        public static string MeetingDecline {
            get {
                return ResourceManager.GetString("MeetingDecline", resourceCulture);
            }
        }
        
        public static string MeetingTentitive {
            get {
                return ResourceManager.GetString("MeetingTentitive", resourceCulture);
            }
        }
        
        public static string RecurError03 {
            get {
                return ResourceManager.GetString("RecurError03", resourceCulture);
            }
        }
        
        public static string RecurError05 {
            get {
                return ResourceManager.GetString("RecurError05", resourceCulture);
            }
        }
        
        public static string RecurError06 {
            get {
                return ResourceManager.GetString("RecurError06", resourceCulture);
            }
        }
    }
}
