namespace FenvaRex.Properties {
	using System.Diagnostics;
	using System.Reflection;
	using System;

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
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FenvaRex.Properties.Resources", typeof(Resources).Assembly);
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
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] EM_Boot_Updater_v1 {
			get {
				object obj = ResourceManager.GetObject("EM_Boot_Updater_v1", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] EM_Migration_Code {
			get {
				object obj = ResourceManager.GetObject("EM_Migration_Code", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] zalbezo_cert {
			get {
				object obj = ResourceManager.GetObject("zalbezo_cert", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] zalbezo_pk {
			get {
				object obj = ResourceManager.GetObject("zalbezo_pk", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] itw_cert {
			get {
				object obj = ResourceManager.GetObject("itw_cert", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] itw_pk {
			get {
				object obj = ResourceManager.GetObject("itw_pk", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_DM_V304 {
			get {
				object obj = ResourceManager.GetObject("PIC_DM_V304", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_EC_FAN_V300 {
			get {
				object obj = ResourceManager.GetObject("PIC_EC_FAN_V300", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_EC_HOST_V500_SN {
			get {
				object obj = ResourceManager.GetObject("PIC_EC_HOST_V500_SN", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_IOE_V111 {
			get {
				object obj = ResourceManager.GetObject("PIC_IOE_V111", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_OWT_V100 {
			get {
				object obj = ResourceManager.GetObject("PIC_OWT_V100", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_RCM_DELTA_V506 {
			get {
				object obj = ResourceManager.GetObject("PIC_RCM_DELTA_V506", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_RCM_DELTA_V606 {
			get {
				object obj = ResourceManager.GetObject("PIC_RCM_DELTA_V606", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_RSE_V603 {
			get {
				object obj = ResourceManager.GetObject("PIC_RSE_V603", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] PIC_RSO_V103 {
			get {
				object obj = ResourceManager.GetObject("PIC_RSO_V103", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] quetzal_fw_public_exponent {
			get {
				object obj = ResourceManager.GetObject("quetzal_fw_public_exponent", resourceCulture);
				return ((byte[]) (obj));
			}
		}
		/// <summary>
		///   Looks up a localized resource of type System.Byte[].
		/// </summary>
		internal static byte[] quetzal_fw_public_mantissa {
			get {
				object obj = ResourceManager.GetObject("quetzal_fw_public_mantissa", resourceCulture);
				return ((byte[]) (obj));
			}
		}
	}
}
