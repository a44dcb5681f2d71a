using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Reads the connection settings from the request's configuration parameters and opens the
        /// OData client. The platform calls it before every entry point; the plug-in calls it again
        /// to reconnect.
        /// </summary>
        public override void Connect(XmlNode xmlRequest)
        {
            const string sMETHOD_NAME = "Connect()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            LogTrace(string.Format(INTEGRATION_VERSION, GetType().Assembly.GetName().Version));

            // Export requests nest their configuration one level deeper than the other requests.
            XmlNode oExportParamNode = xmlRequest.SelectSingleNode("//Parameters//Parameters");
            bool bExport = oExportParamNode != null;
            XmlNode oParamNode = oExportParamNode ?? xmlRequest.SelectSingleNode("//Parameters");
            LogTrace(string.Format(REQUEST_STRING, sMETHOD_NAME, ReqParamToString(xmlRequest, bExport ? "Export" : "")));

            _oConfigSettings = new ConfigSettings();
            _oConfigSettings.Add(oParamNode.OuterXml, string.Empty, string.Empty);
            _WarningMessageList = new List<string>();

            // Parameters such as "Credential Type" are matched the way ReadRequestParams matches them.
            Func<string, string> readParam = sName => oParamNode.ChildNodes.Cast<XmlNode>()
                .FirstOrDefault(node => node.Attributes?["Name"]?.Value.Replace(Str.WhiteSpace, string.Empty).ToUpper() == sName)?.InnerText;
            _sCredentialType = readParam(FRAMEWORK_PARAM_CREDENTIAL_TYPE) ?? _sCredentialType;
            _sWindowsAuthType = readParam(FRAMEWORK_PARAM_AUTHENTICATION_TYPE) ?? _sWindowsAuthType;
            // ReadRequestParams never reads an export request, so the query limits its parameters
            // carry (filter length, records per page) are taken here.
            int.TryParse(readParam(FRAMEWORK_PARAM_FILTER_LENGTH_LIMIT) ?? _iFilterLengthLimit.ToString(), out _iFilterLengthLimit);
            if (bExport)
            {
                GetPullRecord(readParam(FRAMEWORK_PARAM_PULL_RECORD_EACH_TIME_UPPERCASE));
            }
            _sUserName = _oConfigSettings.GetValue(FRAMEWORK_PARAM_USERID, string.Empty);
            _sUserPassword = _oConfigSettings.GetValue(FRAMEWORK_PARAM_PASSWORD, string.Empty);
            _sAccessKey = _oConfigSettings.GetValue(FRAMEWORK_PARAM_ACCESSKEY, string.Empty);
            _bIfEnableOAuth2 = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ENABLE_OAUTH2, false);
            _sBCCompanyName = _oConfigSettings.GetValue(FRAMEWORK_PARAM_COMPANYNAME, string.Empty);

            // The configured URL is the server instance, e.g. http://host:7048/BC/ or
            // http://host:7048/BC/ODataV4/, optionally with a tenant query such as ?tenant=t1.
            _sRequestURL = _oConfigSettings.GetValue(FRAMEWORK_PARAM_REQUESTURL, string.Empty).Trim();
            string sRoot = _sRequestURL;
            int iQuery = sRoot.IndexOf('?');
            if (iQuery >= 0)
            {
                _sBCTenantSuffix = sRoot.Substring(iQuery + 1);
                sRoot = sRoot.Substring(0, iQuery);
            }
            int iODataV4 = sRoot.ToUpper().IndexOf(REQUEST_URL_ODATAV4.ToUpper());
            sRoot = iODataV4 >= 0 ? sRoot.Substring(0, iODataV4) : sRoot.TrimEnd('/') + "/";
            _sBaseODataV4Url = sRoot + REQUEST_URL_ODATAV4;
            _sBaseUrl = string.Format("{0}/Company('{1}')", _sBaseODataV4Url, Uri.EscapeDataString(_sBCCompanyName));

            _HttpClient = GetHttpClient(_sBaseUrl);
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// A client that signs in by the credential type: Windows with the user's credentials,
        /// OAuth2 with the platform's bearer token, otherwise Basic with the user and the web
        /// service access key. It has no base address, as every caller passes absolute URLs.
        /// </summary>
        private HttpClient GetHttpClient(string sBaseAddress)
        {
            // The HttpWebRequest handler of the .NET Framework: transport failures arrive as the
            // WebException that CheckResponseAnyException looks for.
            var handler = new WebRequestHandler();
            if (_sCredentialType == FRAMEWORK_PARAM_WINDOWS)
            {
                var credentials = new CredentialCache();
                credentials.Add(new Uri(sBaseAddress), string.IsNullOrEmpty(_sWindowsAuthType) ? "Negotiate" : _sWindowsAuthType, new NetworkCredential(_sUserName, _sUserPassword));
                handler.Credentials = credentials;
            }
            var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(REQUEST_HEADER_APPLICATION_JSON));
            if (_sCredentialType == FWK_PARAM_OAUTH2_USER_IMPERSON || _sCredentialType == FWK_PARAM_OAUTH2_S2S)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _oConfigSettings.GetValue(FRAMEWORK_PARAM_OAUTH_ACCESS_TOKEN, string.Empty));
            }
            else if (_sCredentialType != FRAMEWORK_PARAM_WINDOWS)
            {
                string sKey = string.IsNullOrEmpty(_sAccessKey) ? _sUserPassword : _sAccessKey;
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_sUserName + ":" + sKey)));
            }
            return client;
        }

        /// <summary>
        /// Puts the platform's current user-impersonation token on both clients.
        /// </summary>
        private void ValidateToken()
        {
            string sToken = _oConfigSettings.GetValue(FRAMEWORK_PARAM_OAUTH_ACCESS_TOKEN, string.Empty);
            if (string.IsNullOrEmpty(sToken))
            {
                throw new Exception(string.Format("{0} is empty.", FRAMEWORK_PARAM_OAUTH_ACCESS_TOKEN));
            }
            foreach (HttpClient client in new[] { _HttpClient, _HttpAPIClient }.Where(c => c != null))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sToken);
            }
        }

        /// <summary>
        /// The platform hands a service-to-service token in the same parameter.
        /// </summary>
        private void ValidateS2SToken()
        {
            ValidateToken();
        }
    }
}
