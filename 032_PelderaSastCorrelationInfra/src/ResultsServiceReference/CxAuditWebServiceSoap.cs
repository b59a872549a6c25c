/*
 * Declares the WCF contract for the audit web service. Its calls follow a session: LoginAsync
 * yields a session id in CxWSResponseLoginData, and every other operation takes that id until
 * LogoutAsync, as its first argument or, for ImportQueriesAsync, inside its request message. Each
 * Action is the namespace plus the operation name, and ReplyAction "*" accepts any reply action.
 * Errors can arrive as SOAP faults, since SupportFaults is on, or as IsSuccessful false on
 * responses derived from CxWSBasicRepsonse.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace ResultsServiceReference
{
    /// <summary>
    /// The SOAP service contract that <see cref="CxAuditWebServiceSoapClient"/> implements and calls through its
    /// channel (only the client class was shipped). Operations are document/literal, wrapped, XML-serialized.
    /// </summary>
    [ServiceContract(Namespace = Namespace, ConfigurationName = "ResultsServiceReference.CxAuditWebServiceSoap")]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface CxAuditWebServiceSoap
    {
        /// <summary>
        /// Shared with the message contracts in DataContracts, so changing it moves every action
        /// and wrapper namespace.
        /// </summary>
        public const string Namespace = "urn:CxAuditWebService";

        [OperationContract(Action = Namespace + "/Login", ReplyAction = "*")]
        Task<CxWSResponseLoginData> LoginAsync(Credentials applicationCredentials, int lcid);

        /// <summary>
        /// Save takes a version string that AddScanResultsToProjectAsync lacks; both send an
        /// AuditResultsCollection for a project and source id.
        /// </summary>
        [OperationContract(Action = Namespace + "/SaveScanResultsToProject", ReplyAction = "*")]
        Task<CxWSResponseBasicScanData> SaveScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, AuditResultsCollection resultsCollection, string comment, string version);

        [OperationContract(Action = Namespace + "/AddScanResultsToProject", ReplyAction = "*")]
        Task<CxWSResponseBasicScanData> AddScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, AuditResultsCollection resultsCollection, string comment);

        /// <summary>
        /// Team-level calls take an int team id, while project and scan ids are long throughout.
        /// </summary>
        [OperationContract(Action = Namespace + "/GetAncestryGroupTree", ReplyAction = "*")]
        Task<CxWSResponseHierarchyGroupNodes> GetAncestryGroupTreeAsync(string sessionID, int pTeamID);

        [OperationContract(Action = Namespace + "/GetCache", ReplyAction = "*")]
        Task<CxWSResponseCache> GetCacheAsync(string sessionId, long scanId);

        [OperationContract(Action = Namespace + "/GetHierarchyGroupTree", ReplyAction = "*")]
        Task<CxWSResponseHierarchyGroupNodes> GetHierarchyGroupTreeAsync(string sessionID);

        [OperationContract(Action = Namespace + "/GetPresetDetails", ReplyAction = "*")]
        Task<CxWSResponsePresetDetails> GetPresetDetailsAsync(string sessionId, long id);

        /// <summary>
        /// In wrapped operations parameter names become XML element names, so renaming SessionID or
        /// any other parameter changes the request on the wire.
        /// </summary>
        [OperationContract(Action = Namespace + "/GetPresetList", ReplyAction = "*")]
        Task<CxWSResponsePresetList> GetPresetListAsync(string SessionID);

        [OperationContract(Action = Namespace + "/GetProjectConfiguration", ReplyAction = "*")]
        Task<CxWSResponseProjectConfig> GetProjectConfigurationAsync(string sessionID, long projectID);

        [OperationContract(Action = Namespace + "/GetFilesExtensions", ReplyAction = "*")]
        Task<CxWSResponseFileExtensionsSetList> GetFilesExtensionsAsync(string sessionId);

        [OperationContract(Action = Namespace + "/GetEngineConfiguration", ReplyAction = "*")]
        Task<CxWsResponseEngineItemsConfiguration> GetEngineConfigurationAsync(string sessionID, long configurationId);

        /// <summary>
        /// Returns each project with its latest scan id, a long like the scanId of GetResultsAsync.
        /// </summary>
        [OperationContract(Action = Namespace + "/GetProjectsWithScans", ReplyAction = "*")]
        Task<CxWSResponseProjectsScansList> GetProjectsWithScansAsync(string sessionId);

        [OperationContract(Action = Namespace + "/GetQueryCollectionForLanguage", ReplyAction = "*")]
        Task<CxQueryCollectionResponse> GetQueryCollectionForLanguageAsync(string sessionId, int projectType, long projectId);

        [OperationContract(Action = Namespace + "/GetQueryCollectionForLanguageByTeamId", ReplyAction = "*")]
        Task<CxQueryCollectionResponse> GetQueryCollectionForLanguageByTeamIdAsync(string sessionId, int projectType, int teamId);

        /// <summary>
        /// Looks up by CWE id; the next operation looks up by query id.
        /// </summary>
        [OperationContract(Action = Namespace + "/GetQueryDescription", ReplyAction = "*")]
        Task<CxWSResponseQueryDescription> GetQueryDescriptionAsync(string sessionId, int cweId);

        [OperationContract(Action = Namespace + "/GetQueryDescriptionByQueryId", ReplyAction = "*")]
        Task<CxWSResponseQueryDescription> GetQueryDescriptionByQueryIdAsync(string sessionId, int queryId);

        /// <summary>
        /// The results come back as an AuditResultsCollection, the same type the save and add
        /// operations send.
        /// </summary>
        [OperationContract(Action = Namespace + "/GetResults", ReplyAction = "*")]
        Task<CxWSResponseResultCollection> GetResultsAsync(string sessionId, long scanId);

        [OperationContract(Action = Namespace + "/GetResultStateList", ReplyAction = "*")]
        Task<CxWSResponseResultStateList> GetResultStateListAsync(string sessionID);

        [OperationContract(Action = Namespace + "/GetResultSummary", ReplyAction = "*")]
        Task<CXWSResponseResultSummary> GetResultSummaryAsync(string sessionId, long scanId);

        /// <summary>
        /// labelType arrives as an enum here, and ResultLabelTypeEnum holds only Remark.
        /// </summary>
        [OperationContract(Action = Namespace + "/GetPathCommentsHistory", ReplyAction = "*")]
        Task<CxWSResponceResultPath> GetPathCommentsHistoryAsync(string sessionId, long scanId, long pathId, ResultLabelTypeEnum labelType);

        [OperationContract(Action = Namespace + "/GetSourceCodeForScan", ReplyAction = "*")]
        Task<CxWSResponseSourceContainer> GetSourceCodeForScanAsync(string sessionID, long scanId);

        [OperationContract(Action = Namespace + "/Logout", ReplyAction = "*")]
        Task<CxWSBasicRepsonse> LogoutAsync(string sessionID);

        /// <summary>
        /// The label type is a raw int here, not ResultLabelTypeEnum; Remark casts to 0.
        /// </summary>
        [OperationContract(Action = Namespace + "/UpdateResultState", ReplyAction = "*")]
        Task<CxWSBasicRepsonse> UpdateResultStateAsync(string sessionID, long scanId, long PathId, long projectId, string Remarks, int ResultLabelType, string data);

        [OperationContract(Action = Namespace + "/UpdateScanComment", ReplyAction = "*")]
        Task<CxWSBasicRepsonse> UpdateScanCommentAsync(string sessionID, long ScanID, string Comment);

        /// <summary>
        /// CxWSResponseSourceID has no members beyond the basic ones, so only the success flag and
        /// message are read from this answer.
        /// </summary>
        [OperationContract(Action = Namespace + "/UploadProjectWithDefaultSettings", ReplyAction = "*")]
        Task<CxWSResponseSourceID> UploadProjectWithDefaultSettingsAsync(string sessionId, ProjectBasicSettings projectSettings, LocalCodeContainer localCodeContainer);

        [OperationContract(Action = Namespace + "/UploadQueries", ReplyAction = "*")]
        Task<CxWSBasicRepsonse> UploadQueriesAsync(string sessionId, CxWSQueryGroup[] queries);

        [OperationContract(Action = Namespace + "/GetQueriesCategories", ReplyAction = "*")]
        Task<CxWSResponseQueriesCategories> GetQueriesCategoriesAsync(string sessionId);

        [OperationContract(Action = Namespace + "/GetQueryCollection", ReplyAction = "*")]
        Task<CxQueryCollectionResponse> GetQueryCollectionAsync(string sessionId);

        /// <summary>
        /// The only operation with a message contract: ImportQueriesRequest fixes the wrapper and
        /// element names itself instead of taking them from parameter names.
        /// </summary>
        [OperationContract(Action = Namespace + "/ImportQueries", ReplyAction = "*")]
        Task<ImportQueriesResponse> ImportQueriesAsync(ImportQueriesRequest request);

        [OperationContract(Action = Namespace + "/GetLicenseDetails", ReplyAction = "*")]
        Task<CxWSResponseLicenseOfLicenseDTO> GetLicenseDetailsAsync(string sessionId);

        /// <summary>
        /// Like the others, it needs the session id from LoginAsync.
        /// </summary>
        [OperationContract(Action = Namespace + "/KeepAlive", ReplyAction = "*")]
        Task<CxWSResponseKeepAlive> KeepAliveAsync(string sessionId);
    }
}
