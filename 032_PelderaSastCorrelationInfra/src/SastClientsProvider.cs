using RestSharp;
using ResultsServiceReference;

namespace Peldera.SastCorrelationInfra
{
    public class SastClientsProvider : IClientsProvider
    {
        /// <summary>
        /// Path of the audit web service on a SAST server (the address the generated client defaults to).
        /// </summary>
        private const string AuditWebServicePath = "/CxWebInterface/Audit/CxAuditWebService.asmx";

        public RestClient GetRestApiClient(string baseUrl)
        {
            return new RestClient(baseUrl);
        }

        public CxAuditWebServiceSoap GetWcfClient(string baseUrl)
        {
            return new CxAuditWebServiceSoapClient(
                CxAuditWebServiceSoapClient.EndpointConfiguration.CxAuditWebServiceSoap,
                baseUrl.TrimEnd('/') + AuditWebServicePath);
        }
    }
}
