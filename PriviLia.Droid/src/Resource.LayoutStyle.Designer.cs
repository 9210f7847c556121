#pragma warning disable 1591

namespace PriviLia.Droid {
    
    
    public partial class Resource {
        
        public partial class Layout {
            
            // aapt resource value: 0x7f0c0070
            public const int Tabbar = 2131492976;
            
            // aapt resource value: 0x7f0c0071
            public const int Toolbar = 2131492977;
            
            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Layout() {
            }
        }
        
        public partial class Style {
            
            // aapt resource value: 0x7f120140
            public const int MainTheme = 2131886400;
            
            // aapt resource value: 0x7f120141
            public const int splashscreen = 2131886401;
        }
    }
}
#pragma warning restore 1591
