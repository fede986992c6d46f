using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace LANNERIX.Client.Sync.Data
{
	// Variables for default WS selection
	public class Service : global::LANNERIX.Client.Sync.Data.SyncWS.Service
	{
		private static string _DefaultUrl = global::LANNERIX.Client.Sync.Data.Properties.Settings.Default.Sync_Data_SyncWS_SyncService;
		private static bool _RequireHttps = global::LANNERIX.Client.Sync.Data.Properties.Settings.Default.RequireHttps;

		// Methods for managing the default WS
		public static string DefaultUrl
		{
			get { return _DefaultUrl; }
			set { _DefaultUrl = value; }
		}

		public static bool RequireHttps
		{
			get { return _RequireHttps; }
			set { _RequireHttps = value; }
		}

		public Service()
		{
			// Validate the setting to be sure it matches our requirements
			if (Service.RequireHttps && !Service.DefaultUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				throw new NotImplementedException($"The web service URL ({Service.DefaultUrl}) does not start with HTTPS");

			Url = Service.DefaultUrl;
			this.Timeout = -1;
		}

		public static void UpdateDefaultUrl(string sNewUrl)
		{
			if (sNewUrl.Equals(Service.DefaultUrl, StringComparison.OrdinalIgnoreCase))
				return;

			UpdateConfig($"{typeof(Service).Namespace}.Properties.Settings", "Sync_Data_SyncWS_SyncService", sNewUrl);
			Service.DefaultUrl = sNewUrl;
		}

		private static void UpdateConfig(string section, string key, string value)
		{
			var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			var setting = (ClientSettingsSection)config.SectionGroups["applicationSettings"].Sections[section];
			var element = setting.Settings.Get(key);
			if (element != null)
			{
				setting.Settings.Remove(element);
			}
			else
			{
				element = new SettingElement(key, SettingsSerializeAs.String);
				element.Value = new SettingValueElement();
				element.Value.ValueXml = new XmlDocument().CreateElement("value");
			}
			element.Value.ValueXml.InnerText = value;
			setting.Settings.Add(element);
			config.Save(ConfigurationSaveMode.Modified);
			ConfigurationManager.RefreshSection("applicationSettings");
		}
	}
}

namespace LANNERIX.Client.Sync.Data.SyncWS {
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public class ParameterInfo {
        
        private string parameterTextField;
        
        public string ParameterText {
            get {
                return this.parameterTextField;
            }
            set {
                this.parameterTextField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="CertSecurity")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(SecurityResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CertificateTokenResponse))]
    public class StatusResponse {
        
        private CertificateStatus certificateStatusField;
        
        private string unsignedDataField;
        
        private string signedDataField;
        
        public CertificateStatus CertificateStatus {
            get {
                return this.certificateStatusField;
            }
            set {
                this.certificateStatusField = value;
            }
        }
        
        public string UnsignedData {
            get {
                return this.unsignedDataField;
            }
            set {
                this.unsignedDataField = value;
            }
        }
        
        public string SignedData {
            get {
                return this.signedDataField;
            }
            set {
                this.signedDataField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="CertSecurity")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CertificateTokenResponse))]
    public class SecurityResponse : StatusResponse, global::LANNERIX.Client.Common.Security.INextTokenUseIndex {
        
        private int nextTokenUseIndexField;
        
        public int NextTokenUseIndex {
            get {
                return this.nextTokenUseIndexField;
            }
            set {
                this.nextTokenUseIndexField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="CertSecurity")]
    public class CertificateTokenResponse : SecurityResponse, global::LANNERIX.Client.Common.Security.ICertificateToken, global::LANNERIX.Client.Common.Security.INextTokenUseIndex {
        
        private string certificateTokenField;
        
        private int certificateTokenExpireWindowField;
        
        private System.DateTime expirationDateField;
        
        public string CertificateToken {
            get {
                return this.certificateTokenField;
            }
            set {
                this.certificateTokenField = value;
            }
        }
        
        public int CertificateTokenExpireWindow {
            get {
                return this.certificateTokenExpireWindowField;
            }
            set {
                this.certificateTokenExpireWindowField = value;
            }
        }
        
        public System.DateTime ExpirationDate {
            get {
                return this.expirationDateField;
            }
            set {
                this.expirationDateField = value;
            }
        }
        
        public CertificateTokenResponse() {
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CommandParameterResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CommandListResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ConfigurationResponse))]
    public class MethodResponse : SignedResponse, global::LANNERIX.Client.Common.Security.INextTokenUseIndex {
        
        private MethodStatus methodStatusField;
        
        private int nextTokenUseIndexField;
        
        public MethodStatus MethodStatus {
            get {
                return this.methodStatusField;
            }
            set {
                this.methodStatusField = value;
            }
        }
        
        public int NextTokenUseIndex {
            get {
                return this.nextTokenUseIndexField;
            }
            set {
                this.nextTokenUseIndexField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public class TokenUse : global::LANNERIX.Client.Common.Security.ITokenUse {
        
        private string certificateTokenField;
        
        private int tokenUseIndexField;
        
        private string signature64Field;

		private TokenUse() { }
		public TokenUse(global::LANNERIX.Client.Common.Security.ITokenUse tu)
		{
			this.CertificateToken = tu.CertificateToken;
			this.TokenUseIndex = tu.TokenUseIndex;
			this.Signature64 = tu.Signature64;
		}

		public string CertificateToken {
            get {
                return this.certificateTokenField;
            }
            set {
                this.certificateTokenField = value;
            }
        }
        
        public int TokenUseIndex {
            get {
                return this.tokenUseIndexField;
            }
            set {
                this.tokenUseIndexField = value;
            }
        }
        
        public string Signature64 {
            get {
                return this.signature64Field;
            }
            set {
                this.signature64Field = value;
            }
        }
    }
}
