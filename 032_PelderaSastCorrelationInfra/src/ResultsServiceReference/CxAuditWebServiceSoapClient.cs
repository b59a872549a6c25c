#pragma warning disable 1591

namespace ResultsServiceReference {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.1")]
    public class CxAuditWebServiceSoapClient : System.ServiceModel.ClientBase<CxAuditWebServiceSoap>, CxAuditWebServiceSoap {
        
        /// <remarks/>
        public enum EndpointConfiguration {
            
            /// <remarks/>
            CxAuditWebServiceSoap,

            /// <remarks/>
            CxAuditWebServiceSoap12,
        }
        
        /// <remarks/>
        public CxAuditWebServiceSoapClient(EndpointConfiguration endpointConfiguration) : 
                base(CxAuditWebServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), CxAuditWebServiceSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public CxAuditWebServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(CxAuditWebServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public CxAuditWebServiceSoapClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(CxAuditWebServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        /// <remarks/>
        public CxAuditWebServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseLoginData> LoginAsync(ResultsServiceReference.Credentials applicationCredentials, int lcid) {
            return base.Channel.LoginAsync(applicationCredentials, lcid);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseBasicScanData> SaveScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, ResultsServiceReference.AuditResultsCollection resultsCollection, string comment, string version) {
            return base.Channel.SaveScanResultsToProjectAsync(sessionId, projectId, sourceId, resultsCollection, comment, version);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseBasicScanData> AddScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, ResultsServiceReference.AuditResultsCollection resultsCollection, string comment) {
            return base.Channel.AddScanResultsToProjectAsync(sessionId, projectId, sourceId, resultsCollection, comment);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseHierarchyGroupNodes> GetAncestryGroupTreeAsync(string sessionID, int pTeamID) {
            return base.Channel.GetAncestryGroupTreeAsync(sessionID, pTeamID);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseCache> GetCacheAsync(string sessionId, long scanId) {
            return base.Channel.GetCacheAsync(sessionId, scanId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseHierarchyGroupNodes> GetHierarchyGroupTreeAsync(string sessionID) {
            return base.Channel.GetHierarchyGroupTreeAsync(sessionID);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponsePresetDetails> GetPresetDetailsAsync(string sessionId, long id) {
            return base.Channel.GetPresetDetailsAsync(sessionId, id);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponsePresetList> GetPresetListAsync(string SessionID) {
            return base.Channel.GetPresetListAsync(SessionID);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseProjectConfig> GetProjectConfigurationAsync(string sessionID, long projectID) {
            return base.Channel.GetProjectConfigurationAsync(sessionID, projectID);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseFileExtensionsSetList> GetFilesExtensionsAsync(string sessionId) {
            return base.Channel.GetFilesExtensionsAsync(sessionId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWsResponseEngineItemsConfiguration> GetEngineConfigurationAsync(string sessionID, long configurationId) {
            return base.Channel.GetEngineConfigurationAsync(sessionID, configurationId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseProjectsScansList> GetProjectsWithScansAsync(string sessionId) {
            return base.Channel.GetProjectsWithScansAsync(sessionId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxQueryCollectionResponse> GetQueryCollectionForLanguageAsync(string sessionId, int projectType, long projectId) {
            return base.Channel.GetQueryCollectionForLanguageAsync(sessionId, projectType, projectId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxQueryCollectionResponse> GetQueryCollectionForLanguageByTeamIdAsync(string sessionId, int projectType, int teamId) {
            return base.Channel.GetQueryCollectionForLanguageByTeamIdAsync(sessionId, projectType, teamId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseQueryDescription> GetQueryDescriptionAsync(string sessionId, int cweId) {
            return base.Channel.GetQueryDescriptionAsync(sessionId, cweId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseQueryDescription> GetQueryDescriptionByQueryIdAsync(string sessionId, int queryId) {
            return base.Channel.GetQueryDescriptionByQueryIdAsync(sessionId, queryId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseResultCollection> GetResultsAsync(string sessionId, long scanId) {
            return base.Channel.GetResultsAsync(sessionId, scanId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseResultStateList> GetResultStateListAsync(string sessionID) {
            return base.Channel.GetResultStateListAsync(sessionID);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CXWSResponseResultSummary> GetResultSummaryAsync(string sessionId, long scanId) {
            return base.Channel.GetResultSummaryAsync(sessionId, scanId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponceResultPath> GetPathCommentsHistoryAsync(string sessionId, long scanId, long pathId, ResultsServiceReference.ResultLabelTypeEnum labelType) {
            return base.Channel.GetPathCommentsHistoryAsync(sessionId, scanId, pathId, labelType);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseSourceContainer> GetSourceCodeForScanAsync(string sessionID, long scanId) {
            return base.Channel.GetSourceCodeForScanAsync(sessionID, scanId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSBasicRepsonse> LogoutAsync(string sessionID) {
            return base.Channel.LogoutAsync(sessionID);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSBasicRepsonse> UpdateResultStateAsync(string sessionID, long scanId, long PathId, long projectId, string Remarks, int ResultLabelType, string data) {
            return base.Channel.UpdateResultStateAsync(sessionID, scanId, PathId, projectId, Remarks, ResultLabelType, data);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSBasicRepsonse> UpdateScanCommentAsync(string sessionID, long ScanID, string Comment) {
            return base.Channel.UpdateScanCommentAsync(sessionID, ScanID, Comment);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseSourceID> UploadProjectWithDefaultSettingsAsync(string sessionId, ResultsServiceReference.ProjectBasicSettings projectSettings, ResultsServiceReference.LocalCodeContainer localCodeContainer) {
            return base.Channel.UploadProjectWithDefaultSettingsAsync(sessionId, projectSettings, localCodeContainer);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSBasicRepsonse> UploadQueriesAsync(string sessionId, ResultsServiceReference.CxWSQueryGroup[] queries) {
            return base.Channel.UploadQueriesAsync(sessionId, queries);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseQueriesCategories> GetQueriesCategoriesAsync(string sessionId) {
            return base.Channel.GetQueriesCategoriesAsync(sessionId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxQueryCollectionResponse> GetQueryCollectionAsync(string sessionId) {
            return base.Channel.GetQueryCollectionAsync(sessionId);
        }
        
        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ResultsServiceReference.ImportQueriesResponse> ResultsServiceReference.CxAuditWebServiceSoap.ImportQueriesAsync(ResultsServiceReference.ImportQueriesRequest request) {
            return base.Channel.ImportQueriesAsync(request);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.ImportQueriesResponse> ImportQueriesAsync(string sessionId, byte[] importedFile) {
            ResultsServiceReference.ImportQueriesRequest inValue = new ResultsServiceReference.ImportQueriesRequest();
            inValue.sessionId = sessionId;
            inValue.importedFile = importedFile;
            return ((ResultsServiceReference.CxAuditWebServiceSoap)(this)).ImportQueriesAsync(inValue);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseLicenseOfLicenseDTO> GetLicenseDetailsAsync(string sessionId) {
            return base.Channel.GetLicenseDetailsAsync(sessionId);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<ResultsServiceReference.CxWSResponseKeepAlive> KeepAliveAsync(string sessionId) {
            return base.Channel.KeepAliveAsync(sessionId);
        }
        
        /// <remarks/>
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        /// <remarks/>
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpTransportBindingElement httpBindingElement = new System.ServiceModel.Channels.HttpTransportBindingElement();
                httpBindingElement.AllowCookies = true;
                httpBindingElement.MaxBufferSize = int.MaxValue;
                httpBindingElement.MaxReceivedMessageSize = 2147483647;
                result.Elements.Add(httpBindingElement);
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap)) {
                return new System.ServiceModel.EndpointAddress("http://localhost/CxWebInterface/Audit/CxAuditWebService.asmx");
            }
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap12)) {
                return new System.ServiceModel.EndpointAddress("http://localhost/CxWebInterface/Audit/CxAuditWebService.asmx");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
    }
}

#pragma warning restore 1591
