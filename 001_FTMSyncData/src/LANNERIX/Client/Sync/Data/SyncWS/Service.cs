using System;
using System.Diagnostics;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace LANNERIX.Client.Sync.Data.SyncWS {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ServiceSoap", Namespace="https://www.vendor.example/Sync/2013/07/30")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(SignedResponse))]
    public class Service : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback ValidateAdminUserOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetCertificateTokenOperationCompleted;
        
        private System.Threading.SendOrPostCallback InstallClientCertificateOperationCompleted;
        
        private System.Threading.SendOrPostCallback UpdateCertificateOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetConfigurationOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetNewCommandsOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetCommandParametersOperationCompleted;
        
        private System.Threading.SendOrPostCallback AddCommandResultOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public Service() {
            this.Url = global::LANNERIX.Client.Sync.Data.Properties.Settings.Default.Sync_Data_SyncWS_SyncService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event ValidateAdminUserCompletedEventHandler ValidateAdminUserCompleted;
        
        public event GetCertificateTokenCompletedEventHandler GetCertificateTokenCompleted;
        
        public event InstallClientCertificateCompletedEventHandler InstallClientCertificateCompleted;
        
        public event UpdateCertificateCompletedEventHandler UpdateCertificateCompleted;
        
        public event GetConfigurationCompletedEventHandler GetConfigurationCompleted;
        
        public event GetNewCommandsCompletedEventHandler GetNewCommandsCompleted;
        
        public event GetCommandParametersCompletedEventHandler GetCommandParametersCompleted;
        
        public event AddCommandResultCompletedEventHandler AddCommandResultCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/ValidateAdminUser", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public StatusResponse ValidateAdminUser(string ApplicationKey, string PracticeKey, string OnlineID, string Password) {
            object[] results = this.Invoke("ValidateAdminUser", new object[] {
                        ApplicationKey,
                        PracticeKey,
                        OnlineID,
                        Password});
            return ((StatusResponse)(results[0]));
        }
        
        public void ValidateAdminUserAsync(string ApplicationKey, string PracticeKey, string OnlineID, string Password) {
            this.ValidateAdminUserAsync(ApplicationKey, PracticeKey, OnlineID, Password, null);
        }
        
        public void ValidateAdminUserAsync(string ApplicationKey, string PracticeKey, string OnlineID, string Password, object userState) {
            if ((this.ValidateAdminUserOperationCompleted == null)) {
                this.ValidateAdminUserOperationCompleted = new System.Threading.SendOrPostCallback(this.OnValidateAdminUserOperationCompleted);
            }
            this.InvokeAsync("ValidateAdminUser", new object[] {
                        ApplicationKey,
                        PracticeKey,
                        OnlineID,
                        Password}, this.ValidateAdminUserOperationCompleted, userState);
        }
        
        private void OnValidateAdminUserOperationCompleted(object arg) {
            if ((this.ValidateAdminUserCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ValidateAdminUserCompleted(this, new ValidateAdminUserCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/GetCertificateToken", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CertificateTokenResponse GetCertificateToken(string ApplicationKey, string ApplicationVersion, string PracticeKey, string CertificateKey, string Signature64) {
            object[] results = this.Invoke("GetCertificateToken", new object[] {
                        ApplicationKey,
                        ApplicationVersion,
                        PracticeKey,
                        CertificateKey,
                        Signature64});
            return ((CertificateTokenResponse)(results[0]));
        }
        
        public void GetCertificateTokenAsync(string ApplicationKey, string ApplicationVersion, string PracticeKey, string CertificateKey, string Signature64) {
            this.GetCertificateTokenAsync(ApplicationKey, ApplicationVersion, PracticeKey, CertificateKey, Signature64, null);
        }
        
        public void GetCertificateTokenAsync(string ApplicationKey, string ApplicationVersion, string PracticeKey, string CertificateKey, string Signature64, object userState) {
            if ((this.GetCertificateTokenOperationCompleted == null)) {
                this.GetCertificateTokenOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetCertificateTokenOperationCompleted);
            }
            this.InvokeAsync("GetCertificateToken", new object[] {
                        ApplicationKey,
                        ApplicationVersion,
                        PracticeKey,
                        CertificateKey,
                        Signature64}, this.GetCertificateTokenOperationCompleted, userState);
        }
        
        private void OnGetCertificateTokenOperationCompleted(object arg) {
            if ((this.GetCertificateTokenCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetCertificateTokenCompleted(this, new GetCertificateTokenCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/InstallClientCertificate", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public StatusResponse InstallClientCertificate(
                    string ApplicationKey, 
                    string PracticeKey, 
                    string CertificateKey, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] CertificateData, 
                    string OnlineID, 
                    string Password, 
                    string InstanceKey, 
                    string ApplicationVersion, 
                    string OSVersion, 
                    string Signature64) {
            object[] results = this.Invoke("InstallClientCertificate", new object[] {
                        ApplicationKey,
                        PracticeKey,
                        CertificateKey,
                        CertificateData,
                        OnlineID,
                        Password,
                        InstanceKey,
                        ApplicationVersion,
                        OSVersion,
                        Signature64});
            return ((StatusResponse)(results[0]));
        }
        
        public void InstallClientCertificateAsync(
                    string ApplicationKey, 
                    string PracticeKey, 
                    string CertificateKey, 
                    byte[] CertificateData, 
                    string OnlineID, 
                    string Password, 
                    string InstanceKey, 
                    string ApplicationVersion, 
                    string OSVersion, 
                    string Signature64) {
            this.InstallClientCertificateAsync(ApplicationKey, PracticeKey, CertificateKey, CertificateData, OnlineID, Password, InstanceKey, ApplicationVersion, OSVersion, Signature64, null);
        }
        
        public void InstallClientCertificateAsync(
                    string ApplicationKey, 
                    string PracticeKey, 
                    string CertificateKey, 
                    byte[] CertificateData, 
                    string OnlineID, 
                    string Password, 
                    string InstanceKey, 
                    string ApplicationVersion, 
                    string OSVersion, 
                    string Signature64, 
                    object userState) {
            if ((this.InstallClientCertificateOperationCompleted == null)) {
                this.InstallClientCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnInstallClientCertificateOperationCompleted);
            }
            this.InvokeAsync("InstallClientCertificate", new object[] {
                        ApplicationKey,
                        PracticeKey,
                        CertificateKey,
                        CertificateData,
                        OnlineID,
                        Password,
                        InstanceKey,
                        ApplicationVersion,
                        OSVersion,
                        Signature64}, this.InstallClientCertificateOperationCompleted, userState);
        }
        
        private void OnInstallClientCertificateOperationCompleted(object arg) {
            if ((this.InstallClientCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.InstallClientCertificateCompleted(this, new InstallClientCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/UpdateCertificate", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public StatusResponse UpdateCertificate(string ApplicationKey, string PracticeKey, string CertificateKey, string InstanceKey, string ApplicationVersion, string OSVersion, string Signature64) {
            object[] results = this.Invoke("UpdateCertificate", new object[] {
                        ApplicationKey,
                        PracticeKey,
                        CertificateKey,
                        InstanceKey,
                        ApplicationVersion,
                        OSVersion,
                        Signature64});
            return ((StatusResponse)(results[0]));
        }
        
        public void UpdateCertificateAsync(string ApplicationKey, string PracticeKey, string CertificateKey, string InstanceKey, string ApplicationVersion, string OSVersion, string Signature64) {
            this.UpdateCertificateAsync(ApplicationKey, PracticeKey, CertificateKey, InstanceKey, ApplicationVersion, OSVersion, Signature64, null);
        }
        
        public void UpdateCertificateAsync(string ApplicationKey, string PracticeKey, string CertificateKey, string InstanceKey, string ApplicationVersion, string OSVersion, string Signature64, object userState) {
            if ((this.UpdateCertificateOperationCompleted == null)) {
                this.UpdateCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnUpdateCertificateOperationCompleted);
            }
            this.InvokeAsync("UpdateCertificate", new object[] {
                        ApplicationKey,
                        PracticeKey,
                        CertificateKey,
                        InstanceKey,
                        ApplicationVersion,
                        OSVersion,
                        Signature64}, this.UpdateCertificateOperationCompleted, userState);
        }
        
        private void OnUpdateCertificateOperationCompleted(object arg) {
            if ((this.UpdateCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.UpdateCertificateCompleted(this, new UpdateCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/GetConfiguration", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ConfigurationResponse GetConfiguration(TokenUse tu) {
            object[] results = this.Invoke("GetConfiguration", new object[] {
                        tu});
            return ((ConfigurationResponse)(results[0]));
        }
        
        public void GetConfigurationAsync(TokenUse tu) {
            this.GetConfigurationAsync(tu, null);
        }
        
        public void GetConfigurationAsync(TokenUse tu, object userState) {
            if ((this.GetConfigurationOperationCompleted == null)) {
                this.GetConfigurationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetConfigurationOperationCompleted);
            }
            this.InvokeAsync("GetConfiguration", new object[] {
                        tu}, this.GetConfigurationOperationCompleted, userState);
        }
        
        private void OnGetConfigurationOperationCompleted(object arg) {
            if ((this.GetConfigurationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetConfigurationCompleted(this, new GetConfigurationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/GetNewCommands", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CommandListResponse GetNewCommands(TokenUse tu) {
            object[] results = this.Invoke("GetNewCommands", new object[] {
                        tu});
            return ((CommandListResponse)(results[0]));
        }
        
        public void GetNewCommandsAsync(TokenUse tu) {
            this.GetNewCommandsAsync(tu, null);
        }
        
        public void GetNewCommandsAsync(TokenUse tu, object userState) {
            if ((this.GetNewCommandsOperationCompleted == null)) {
                this.GetNewCommandsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetNewCommandsOperationCompleted);
            }
            this.InvokeAsync("GetNewCommands", new object[] {
                        tu}, this.GetNewCommandsOperationCompleted, userState);
        }
        
        private void OnGetNewCommandsOperationCompleted(object arg) {
            if ((this.GetNewCommandsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetNewCommandsCompleted(this, new GetNewCommandsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/GetCommandParameters", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CommandParameterResponse GetCommandParameters(TokenUse tu, string sCommandCode) {
            object[] results = this.Invoke("GetCommandParameters", new object[] {
                        tu,
                        sCommandCode});
            return ((CommandParameterResponse)(results[0]));
        }
        
        public void GetCommandParametersAsync(TokenUse tu, string sCommandCode) {
            this.GetCommandParametersAsync(tu, sCommandCode, null);
        }
        
        public void GetCommandParametersAsync(TokenUse tu, string sCommandCode, object userState) {
            if ((this.GetCommandParametersOperationCompleted == null)) {
                this.GetCommandParametersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetCommandParametersOperationCompleted);
            }
            this.InvokeAsync("GetCommandParameters", new object[] {
                        tu,
                        sCommandCode}, this.GetCommandParametersOperationCompleted, userState);
        }
        
        private void OnGetCommandParametersOperationCompleted(object arg) {
            if ((this.GetCommandParametersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetCommandParametersCompleted(this, new GetCommandParametersCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.vendor.example/Sync/2013/07/30/AddCommandResult", RequestNamespace="https://www.vendor.example/Sync/2013/07/30", ResponseNamespace="https://www.vendor.example/Sync/2013/07/30", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public CommandListResponse AddCommandResult(TokenUse tu, string sCommandCode, bool fSucceeded, string sResultText) {
            object[] results = this.Invoke("AddCommandResult", new object[] {
                        tu,
                        sCommandCode,
                        fSucceeded,
                        sResultText});
            return ((CommandListResponse)(results[0]));
        }
        
        public void AddCommandResultAsync(TokenUse tu, string sCommandCode, bool fSucceeded, string sResultText) {
            this.AddCommandResultAsync(tu, sCommandCode, fSucceeded, sResultText, null);
        }
        
        public void AddCommandResultAsync(TokenUse tu, string sCommandCode, bool fSucceeded, string sResultText, object userState) {
            if ((this.AddCommandResultOperationCompleted == null)) {
                this.AddCommandResultOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddCommandResultOperationCompleted);
            }
            this.InvokeAsync("AddCommandResult", new object[] {
                        tu,
                        sCommandCode,
                        fSucceeded,
                        sResultText}, this.AddCommandResultOperationCompleted, userState);
        }
        
        private void OnAddCommandResultOperationCompleted(object arg) {
            if ((this.AddCommandResultCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddCommandResultCompleted(this, new AddCommandResultCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MethodResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CommandParameterResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(CommandListResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ConfigurationResponse))]
    public class SignedResponse {
        
        private string unsignedDataField;
        
        private string signedDataField;
        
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public enum MethodStatus {
        
        Success,
        
        SecurityTokenExpired,
        
        SecurityTokenInvalid,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="CertSecurity")]
    public enum CertificateStatus {
        
        Success,
        
        InvalidCredentials,
        
        InvalidCertificate,
        
        InvalidSignature,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public class CommandInfo {
        
        private string commandCodeField;
        
        private string commandTextField;
        
        public string CommandCode {
            get {
                return this.commandCodeField;
            }
            set {
                this.commandCodeField = value;
            }
        }
        
        public string CommandText {
            get {
                return this.commandTextField;
            }
            set {
                this.commandTextField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public class CommandListResponse : MethodResponse {
        
        private CommandInfo[] commandListField;
        
        public CommandInfo[] CommandList {
            get {
                return this.commandListField;
            }
            set {
                this.commandListField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public class ConfigurationResponse : MethodResponse {
        
        private string webServiceUrlField;
        
        private int pollingFrequencyField;
        
        private CommandInfo[] recurringCommandListField;
        
        public string WebServiceUrl {
            get {
                return this.webServiceUrlField;
            }
            set {
                this.webServiceUrlField = value;
            }
        }
        
        public int PollingFrequency {
            get {
                return this.pollingFrequencyField;
            }
            set {
                this.pollingFrequencyField = value;
            }
        }
        
        public CommandInfo[] RecurringCommandList {
            get {
                return this.recurringCommandListField;
            }
            set {
                this.recurringCommandListField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3752.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.vendor.example/Sync/2013/07/30")]
    public class CommandParameterResponse : MethodResponse {
        
        private ParameterInfo[] parameterListField;
        
        public ParameterInfo[] ParameterList {
            get {
                return this.parameterListField;
            }
            set {
                this.parameterListField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void ValidateAdminUserCompletedEventHandler(object sender, ValidateAdminUserCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ValidateAdminUserCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ValidateAdminUserCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public StatusResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((StatusResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetCertificateTokenCompletedEventHandler(object sender, GetCertificateTokenCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetCertificateTokenCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetCertificateTokenCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CertificateTokenResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CertificateTokenResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void InstallClientCertificateCompletedEventHandler(object sender, InstallClientCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class InstallClientCertificateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal InstallClientCertificateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public StatusResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((StatusResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void UpdateCertificateCompletedEventHandler(object sender, UpdateCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class UpdateCertificateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal UpdateCertificateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public StatusResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((StatusResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetConfigurationCompletedEventHandler(object sender, GetConfigurationCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetConfigurationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetConfigurationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public ConfigurationResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((ConfigurationResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetNewCommandsCompletedEventHandler(object sender, GetNewCommandsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetNewCommandsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetNewCommandsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CommandListResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CommandListResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void GetCommandParametersCompletedEventHandler(object sender, GetCommandParametersCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetCommandParametersCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetCommandParametersCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CommandParameterResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CommandParameterResponse)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    public delegate void AddCommandResultCompletedEventHandler(object sender, AddCommandResultCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AddCommandResultCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal AddCommandResultCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public CommandListResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CommandListResponse)(this.results[0]));
            }
        }
    }
}
