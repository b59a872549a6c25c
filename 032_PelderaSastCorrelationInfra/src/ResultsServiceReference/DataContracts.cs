/*
 * Defines the types exchanged with CxAuditWebServiceSoap. They are written and read by
 * XmlSerializer, which maps public read-write properties to XML elements of the same name. Every
 * response except ImportQueriesResponse derives from CxWSBasicRepsonse, so callers can check
 * IsSuccessful and ErrorMessage on it. Results nest as collection, per-query result, path and path
 * node. The two message-contract classes at the end set the exact body of the ImportQueries call.
 */
using System.ServiceModel;

namespace ResultsServiceReference
{
    // The data contracts of CxAuditWebServiceSoap (only the client class was shipped). Each type carries the
    // members that the client and the code of this library use; the others are empty.

    public class Credentials
    {
        /// <summary>
        /// Renaming User or Pass changes the element names sent to LoginAsync.
        /// </summary>
        public string User { get; set; }
        public string Pass { get; set; }
    }

    /// <summary>Base of every answer: whether the call succeeded and, if not, why.</summary>
    public class CxWSBasicRepsonse
    {
        public bool IsSuccessful { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CxWSResponseLoginData : CxWSBasicRepsonse
    {
        /// <summary>
        /// The id that every later operation takes as its session argument.
        /// </summary>
        public string SessionId { get; set; }
    }

    /// <summary>A project with the id of its latest scan.</summary>
    public class ProjectScans
    {
        public long ProjectId { get; set; }
        public string ProjectName { get; set; }
        public long LastScanId { get; set; }
    }

    public class CxWSResponseProjectsScansList : CxWSBasicRepsonse
    {
        public ProjectScans[] ProjectsScans { get; set; }
    }

    public class CxWSResponseResultCollection : CxWSBasicRepsonse
    {
        public AuditResultsCollection ResultCollection { get; set; }
    }

    public class AuditResultsCollection
    {
        /// <summary>
        /// XmlSerializer leaves an absent array null, so a reply without results gives null rather
        /// than an empty array.
        /// </summary>
        public AuditScanResult[] Results { get; set; }
    }

    /// <summary>The result paths that one query found.</summary>
    public class AuditScanResult
    {
        public string QueryGroupName { get; set; }
        public string QueryName { get; set; }
        public CxWSResultPath[] PathPerResult { get; set; }
    }

    public class CxWSResultPath
    {
        public long PathId { get; set; }
        public long SimilarityId { get; set; }
        public CxWSPathNode[] Nodes { get; set; }
    }

    public class CxWSPathNode
    {
        public int Column { get; set; }
        public string FileName { get; set; }
        public string FullName { get; set; }
        public int Length { get; set; }
        public int Line { get; set; }
        public int MethodLine { get; set; }
        public string Name { get; set; }
        public int PathNodeId { get; set; }
    }

    /// <summary>
    /// Values follow declaration order, from Information 0 up to High 3, so a comparison such as
    /// &gt;= Medium holds for Medium and High.
    /// </summary>
    public enum SastQuerySeverity
    {
        Information,
        Low,
        Medium,
        High
    }

    /// <summary>Kind of a label on a result path; GetPathCommentsHistory asks for the remarks.</summary>
    public enum ResultLabelTypeEnum
    {
        /// <summary>
        /// The only member, value 0, written by name as Remark.
        /// </summary>
        Remark
    }

    /// <summary>
    /// Answers with no payload members. XmlSerializer skips unknown elements, so only the inherited
    /// flag and message are filled.
    /// </summary>
    public class CxWSResponseBasicScanData : CxWSBasicRepsonse { }
    public class CxWSResponseHierarchyGroupNodes : CxWSBasicRepsonse { }
    public class CxWSResponseCache : CxWSBasicRepsonse { }
    public class CxWSResponsePresetDetails : CxWSBasicRepsonse { }
    public class CxWSResponsePresetList : CxWSBasicRepsonse { }
    public class CxWSResponseProjectConfig : CxWSBasicRepsonse { }
    public class CxWSResponseFileExtensionsSetList : CxWSBasicRepsonse { }
    public class CxWsResponseEngineItemsConfiguration : CxWSBasicRepsonse { }
    public class CxQueryCollectionResponse : CxWSBasicRepsonse { }
    public class CxWSResponseQueryDescription : CxWSBasicRepsonse { }
    public class CxWSResponseResultStateList : CxWSBasicRepsonse { }
    public class CXWSResponseResultSummary : CxWSBasicRepsonse { }
    public class CxWSResponceResultPath : CxWSBasicRepsonse { }
    public class CxWSResponseSourceContainer : CxWSBasicRepsonse { }
    public class CxWSResponseSourceID : CxWSBasicRepsonse { }
    public class CxWSResponseQueriesCategories : CxWSBasicRepsonse { }
    public class CxWSResponseLicenseOfLicenseDTO : CxWSBasicRepsonse { }
    public class CxWSResponseKeepAlive : CxWSBasicRepsonse { }
    /// <summary>
    /// Parameter types with no members, sent as empty elements.
    /// </summary>
    public class ProjectBasicSettings { }
    public class LocalCodeContainer { }
    public class CxWSQueryGroup { }

    /// <summary>
    /// The body becomes one ImportQueries element in the service namespace holding sessionId then
    /// importedFile, ordered by Order.
    /// </summary>
    [MessageContract(WrapperName = "ImportQueries", WrapperNamespace = CxAuditWebServiceSoap.Namespace, IsWrapped = true)]
    public class ImportQueriesRequest
    {
        [MessageBodyMember(Namespace = CxAuditWebServiceSoap.Namespace, Order = 0)]
        public string sessionId;

        /// <summary>
        /// XmlSerializer writes the byte array as base64 text.
        /// </summary>
        [MessageBodyMember(Namespace = CxAuditWebServiceSoap.Namespace, Order = 1)]
        public byte[] importedFile;
    }

    /// <summary>
    /// The reply's wrapper is matched, but nothing inside it is read.
    /// </summary>
    [MessageContract(WrapperName = "ImportQueriesResponse", WrapperNamespace = CxAuditWebServiceSoap.Namespace, IsWrapped = true)]
    public class ImportQueriesResponse
    {
    }
}
