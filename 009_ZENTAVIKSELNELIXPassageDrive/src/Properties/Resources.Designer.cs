namespace ZENTAVIK.SELNELIX.PassageDrive.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての resource lookup を上書きます
        ///   現在のスレッドの CurrentUICulture プロパティ。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string pdgdinit91 {
            get {
                return ResourceManager.GetString("pdgdinit91", resourceCulture);
            }
        }

        internal static string psgdconfig11 {
            get {
                return ResourceManager.GetString("psgdconfig11", resourceCulture);
            }
        }

        internal static string psgdconfig110 {
            get {
                return ResourceManager.GetString("psgdconfig110", resourceCulture);
            }
        }

        internal static string psgdconfig111 {
            get {
                return ResourceManager.GetString("psgdconfig111", resourceCulture);
            }
        }

        internal static string psgdconfig112 {
            get {
                return ResourceManager.GetString("psgdconfig112", resourceCulture);
            }
        }

        internal static string psgdconfig113 {
            get {
                return ResourceManager.GetString("psgdconfig113", resourceCulture);
            }
        }

        internal static string psgdconfig115 {
            get {
                return ResourceManager.GetString("psgdconfig115", resourceCulture);
            }
        }

        internal static string psgdconfig116 {
            get {
                return ResourceManager.GetString("psgdconfig116", resourceCulture);
            }
        }

        internal static string psgdconfig12 {
            get {
                return ResourceManager.GetString("psgdconfig12", resourceCulture);
            }
        }

        internal static string psgdconfig13 {
            get {
                return ResourceManager.GetString("psgdconfig13", resourceCulture);
            }
        }

        internal static string psgdconfig14 {
            get {
                return ResourceManager.GetString("psgdconfig14", resourceCulture);
            }
        }

        internal static string psgdconfig15 {
            get {
                return ResourceManager.GetString("psgdconfig15", resourceCulture);
            }
        }

        internal static string psgdconfig16 {
            get {
                return ResourceManager.GetString("psgdconfig16", resourceCulture);
            }
        }

        internal static string psgdconfig17 {
            get {
                return ResourceManager.GetString("psgdconfig17", resourceCulture);
            }
        }

        internal static string psgdconfig18 {
            get {
                return ResourceManager.GetString("psgdconfig18", resourceCulture);
            }
        }

        internal static string psgdconfig19 {
            get {
                return ResourceManager.GetString("psgdconfig19", resourceCulture);
            }
        }

        internal static string psgdconifg114 {
            get {
                return ResourceManager.GetString("psgdconifg114", resourceCulture);
            }
        }

        internal static string psgdinit11 {
            get {
                return ResourceManager.GetString("psgdinit11", resourceCulture);
            }
        }

        internal static string psgdinit12 {
            get {
                return ResourceManager.GetString("psgdinit12", resourceCulture);
            }
        }

        internal static string psgdinit21 {
            get {
                return ResourceManager.GetString("psgdinit21", resourceCulture);
            }
        }

        internal static string psgdinit22 {
            get {
                return ResourceManager.GetString("psgdinit22", resourceCulture);
            }
        }

        internal static string psgdinit23 {
            get {
                return ResourceManager.GetString("psgdinit23", resourceCulture);
            }
        }

        internal static string psgdinit31 {
            get {
                return ResourceManager.GetString("psgdinit31", resourceCulture);
            }
        }

        internal static string psgdinit32 {
            get {
                return ResourceManager.GetString("psgdinit32", resourceCulture);
            }
        }

        internal static string psgdinit41 {
            get {
                return ResourceManager.GetString("psgdinit41", resourceCulture);
            }
        }

        internal static string psgdinit42 {
            get {
                return ResourceManager.GetString("psgdinit42", resourceCulture);
            }
        }

        internal static string psgdinit43 {
            get {
                return ResourceManager.GetString("psgdinit43", resourceCulture);
            }
        }

        internal static string psgdinit44 {
            get {
                return ResourceManager.GetString("psgdinit44", resourceCulture);
            }
        }

        internal static string psgdinit45 {
            get {
                return ResourceManager.GetString("psgdinit45", resourceCulture);
            }
        }

        internal static string psgdinit46 {
            get {
                return ResourceManager.GetString("psgdinit46", resourceCulture);
            }
        }

        internal static string psgdinit51 {
            get {
                return ResourceManager.GetString("psgdinit51", resourceCulture);
            }
        }

        internal static string psgdinit52 {
            get {
                return ResourceManager.GetString("psgdinit52", resourceCulture);
            }
        }

        internal static string psgdinit53 {
            get {
                return ResourceManager.GetString("psgdinit53", resourceCulture);
            }
        }

        internal static string psgdinit54 {
            get {
                return ResourceManager.GetString("psgdinit54", resourceCulture);
            }
        }

        internal static string psgdinit55 {
            get {
                return ResourceManager.GetString("psgdinit55", resourceCulture);
            }
        }

        internal static string psgdinit71 {
            get {
                return ResourceManager.GetString("psgdinit71", resourceCulture);
            }
        }

        internal static string psgdinit72 {
            get {
                return ResourceManager.GetString("psgdinit72", resourceCulture);
            }
        }

        internal static string psgdinit73 {
            get {
                return ResourceManager.GetString("psgdinit73", resourceCulture);
            }
        }

        internal static string psgdinit74 {
            get {
                return ResourceManager.GetString("psgdinit74", resourceCulture);
            }
        }

        internal static string psgdinit81 {
            get {
                return ResourceManager.GetString("psgdinit81", resourceCulture);
            }
        }

        internal static string psgdinit82 {
            get {
                return ResourceManager.GetString("psgdinit82", resourceCulture);
            }
        }

        internal static string psgdinit83 {
            get {
                return ResourceManager.GetString("psgdinit83", resourceCulture);
            }
        }

        internal static string psgdinit84 {
            get {
                return ResourceManager.GetString("psgdinit84", resourceCulture);
            }
        }

        internal static string psgdinit92 {
            get {
                return ResourceManager.GetString("psgdinit92", resourceCulture);
            }
        }

        internal static string psgdinit93 {
            get {
                return ResourceManager.GetString("psgdinit93", resourceCulture);
            }
        }

        internal static string psgdinit94 {
            get {
                return ResourceManager.GetString("psgdinit94", resourceCulture);
            }
        }

        internal static string psgdinit95 {
            get {
                return ResourceManager.GetString("psgdinit95", resourceCulture);
            }
        }

        internal static string psgdinit96 {
            get {
                return ResourceManager.GetString("psgdinit96", resourceCulture);
            }
        }

        internal static string psgdinit97 {
            get {
                return ResourceManager.GetString("psgdinit97", resourceCulture);
            }
        }

        internal static string psgdinit98 {
            get {
                return ResourceManager.GetString("psgdinit98", resourceCulture);
            }
        }

        internal static string psgdplate11 {
            get {
                return ResourceManager.GetString("psgdplate11", resourceCulture);
            }
        }

        internal static string psgdplate117 {
            get {
                return ResourceManager.GetString("psgdplate117", resourceCulture);
            }
        }

        internal static string psgdplate118 {
            get {
                return ResourceManager.GetString("psgdplate118", resourceCulture);
            }
        }

        internal static string psgdplate119 {
            get {
                return ResourceManager.GetString("psgdplate119", resourceCulture);
            }
        }

        internal static string psgdplate12 {
            get {
                return ResourceManager.GetString("psgdplate12", resourceCulture);
            }
        }

        internal static string psgdplate120 {
            get {
                return ResourceManager.GetString("psgdplate120", resourceCulture);
            }
        }

        internal static string psgdplate121 {
            get {
                return ResourceManager.GetString("psgdplate121", resourceCulture);
            }
        }

        internal static string psgdplate122 {
            get {
                return ResourceManager.GetString("psgdplate122", resourceCulture);
            }
        }

        internal static string psgdplate123 {
            get {
                return ResourceManager.GetString("psgdplate123", resourceCulture);
            }
        }

        internal static string psgdplate124 {
            get {
                return ResourceManager.GetString("psgdplate124", resourceCulture);
            }
        }

        internal static string psgdplate125 {
            get {
                return ResourceManager.GetString("psgdplate125", resourceCulture);
            }
        }

        internal static string psgdplate127 {
            get {
                return ResourceManager.GetString("psgdplate127", resourceCulture);
            }
        }

        internal static string psgdplate128 {
            get {
                return ResourceManager.GetString("psgdplate128", resourceCulture);
            }
        }

        internal static string psgdplate129 {
            get {
                return ResourceManager.GetString("psgdplate129", resourceCulture);
            }
        }

        internal static string psgdplate13 {
            get {
                return ResourceManager.GetString("psgdplate13", resourceCulture);
            }
        }

        internal static string psgdplate130 {
            get {
                return ResourceManager.GetString("psgdplate130", resourceCulture);
            }
        }

        internal static string psgdplate131 {
            get {
                return ResourceManager.GetString("psgdplate131", resourceCulture);
            }
        }

        internal static string psgdplate132 {
            get {
                return ResourceManager.GetString("psgdplate132", resourceCulture);
            }
        }

        internal static string psgdplate133 {
            get {
                return ResourceManager.GetString("psgdplate133", resourceCulture);
            }
        }

        internal static string psgdplate134 {
            get {
                return ResourceManager.GetString("psgdplate134", resourceCulture);
            }
        }

        internal static string psgdplate135 {
            get {
                return ResourceManager.GetString("psgdplate135", resourceCulture);
            }
        }

        internal static string psgdplate136 {
            get {
                return ResourceManager.GetString("psgdplate136", resourceCulture);
            }
        }

        internal static string psgdplate137 {
            get {
                return ResourceManager.GetString("psgdplate137", resourceCulture);
            }
        }

        internal static string psgdplate14 {
            get {
                return ResourceManager.GetString("psgdplate14", resourceCulture);
            }
        }

        internal static string psgdplate15 {
            get {
                return ResourceManager.GetString("psgdplate15", resourceCulture);
            }
        }

        internal static string psgdplate21 {
            get {
                return ResourceManager.GetString("psgdplate21", resourceCulture);
            }
        }

        internal static string psgdplate22 {
            get {
                return ResourceManager.GetString("psgdplate22", resourceCulture);
            }
        }

        internal static string psgdplate23 {
            get {
                return ResourceManager.GetString("psgdplate23", resourceCulture);
            }
        }

        internal static string psgdplate24 {
            get {
                return ResourceManager.GetString("psgdplate24", resourceCulture);
            }
        }

        internal static string psgdplate25 {
            get {
                return ResourceManager.GetString("psgdplate25", resourceCulture);
            }
        }

        internal static string psgdplate26 {
            get {
                return ResourceManager.GetString("psgdplate26", resourceCulture);
            }
        }

        internal static string psgdplate31 {
            get {
                return ResourceManager.GetString("psgdplate31", resourceCulture);
            }
        }

        internal static string psgfdplate126 {
            get {
                return ResourceManager.GetString("psgfdplate126", resourceCulture);
            }
        }
    }
}
