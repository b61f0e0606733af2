namespace OEM_Zalbezo.Properties {
	using System.Diagnostics;
	using System.Reflection;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[DebuggerNonUserCodeAttribute()]
	internal class Resources {
		private static global::System.Resources.ResourceManager resourceMan;
		private static global::System.Globalization.CultureInfo resourceCulture;
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources() {
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if ((resourceMan == null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("OEM_Zalbezo.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}

		internal static global::System.Drawing.Bitmap zalbezo_shield_logo_512 {
			get {
				object obj = ResourceManager.GetObject("zalbezo_shield_logo_512", resourceCulture);
				return ((global::System.Drawing.Bitmap)(obj));
			}
		}

		internal static global::System.Drawing.Icon Zalbezo_shield {
			get {
				object obj = ResourceManager.GetObject("Zalbezo_shield", resourceCulture);
				return ((global::System.Drawing.Icon)(obj));
			}
		}
	}
}
