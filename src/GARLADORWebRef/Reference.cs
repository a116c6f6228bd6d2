/*
 * Reports a backup event to a remote web service. The constructor points the proxy at the
 * configured address, and ApplicationBackupEntry sends five strings in one SOAP request that
 * returns nothing.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace AdvancedRxCloudBackupApp.GARLADORWebRef
{
    /// <summary>
    /// SOAP 1.1 client proxy of the GARLADOR web service. Its Url is the config key WEBSERVICEURL.
    /// </summary>
    [WebServiceBinding(Name = "GARLADORWebServiceSoap", Namespace = "http://tempuri.org/")]
    public class GARLADORWebService : SoapHttpClientProtocol
    {
        public GARLADORWebService()
        {
            // Without this key, Url keeps its default value, so ClsConfig.ConfigList must be
            // filled before the proxy is created.
            if (ClsConfig.ConfigList.ContainsKey("WEBSERVICEURL"))
            {
                this.Url = ClsConfig.ConfigList["WEBSERVICEURL"].ToString();
            }
        }

        [SoapDocumentMethod("http://tempuri.org/ApplicationBackupEntry", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ApplicationBackupEntry(String PharmacyName, String ApplicationName, String ModuleName, String Description, String Status)
        {
            // The array order must match the parameter order above, since Invoke maps values to
            // the method's parameters by position.
            this.Invoke("ApplicationBackupEntry", new object[] { PharmacyName, ApplicationName, ModuleName, Description, Status });
        }
    }
}
