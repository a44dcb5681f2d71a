/*
 * Converts OData JSON collection responses into partner, address and item XML, and sends the
 * plugin's HTTP calls, both single and batched. GetXElement reads the response's value array,
 * turns each record into an XElement under the given header node and passes it to the writer for
 * that node; item records first go through ItemXMLFilter, which uses the match settings held in
 * the _sMatchName fields. BatchRequest splits child requests into posts of at most 100 and returns
 * the bodies of all responses in order. SendRequest issues one GET, POST, PUT, DELETE or PATCH
 * and, for GET, joins every page through GetNextPageContent. Both request paths validate the
 * OAuth2 token first when it is enabled, add the tenant suffix to the URL, and use the shared
 * _HttpClient and _HttpAPIClient, whose If-Match header SendRequest removes after every call.
 */
#region Using Directives
#region .Net Namespaces
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
#endregion | .Net Namespaces

#region Base Framework Namespaces
using Obdalia.Int.Pub.Log;
#endregion | Base Framework Namespaces

#region Platform Namespaces

using Obdalia.Int.Platform.BSPPlugin;
using System.Xml.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Formatting;

using System.Diagnostics.CodeAnalysis;

#endregion | Platform Namespaces
#endregion | Using Directives
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    /// BSP Dynamic 365 BC plugin.
    /// </summary>
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Get Xml element from content based on header node
        /// </summary>
        /// <param name="headerNode"></param>
        /// <param name="Content"></param>
        /// <param name="xmlWriter"></param>
        /// <param name="sAddressType"></param>
        private void GetXElement(string headerNode, string Content, XmlTextWriter xmlWriter, string sAddressType = null)
        {
            // Content must be an object with a value array (see GetResponseJArrayValue). Each
            // array element is written as one XML element through xmlWriter. A header node other
            // than the three handled here writes nothing, and an empty array writes nothing.
            string sMethodName = "GetXElement";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            XElement xresult = null;
            JArray jt = GetResponseJArrayValue(Content);
            foreach (JToken item in jt)
            {
                JObject js = (JObject)item;
                JObject jsObject = JObject.Parse(js.ToString());
                // DeserializeXmlNode wraps the single record in a root element named headerNode,
                // so each JSON property becomes a child element that the writers read by name,
                // such as number or name.
                XmlDocument doc = JsonConvert.DeserializeXmlNode(js.ToString(), headerNode);
                if (doc != null)
                {
                    xresult = XElement.Load(new XmlNodeReader(doc));
                    if (headerNode == "PartnerList")
                    {
                        if (xresult != null)
                        {
                            WritePartnertoXml(xresult, xmlWriter);
                        }
                    }
                    else if (headerNode == XML_ADDRESSLIST_NODE)
                    {
                        if (xresult != null)
                        {
                            WriteAddresstoXml(xresult, xmlWriter, sAddressType);
                        }
                    }
                    else if (headerNode == XML_ITEMLIST_NODE)
                    {
                        // The filter returns null for items that fail the match settings, so those
                        // items are skipped and only matching items reach the writer.
                        xresult = ItemXMLFilter(xresult);

                        if (xresult != null)
                        {
                            WriteItemtoXml(xresult, xmlWriter);
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Method to filter Item based on item number.
        /// </summary>
        /// <param name="result"></param>
        private XElement ItemXMLFilter(XElement result)
        {
            // Matches on the trimmed number element, which every item must have. STARTSWITH,
            // ENDSWITH and CONTAINS compare against _sMatchNameValue. NONE and any unknown
            // criterion keep the item.
            XElement ItemResult = null;
            switch (_sMatchNameCriteria)
            {
                case "STARTSWITH":
                    if (result.Element("number").Value.ToString().Trim().StartsWith(_sMatchNameValue))
                    {
                        ItemResult = result;
                    }
                    break;
                case "ENDSWITH":
                    if (result.Element("number").Value.ToString().Trim().EndsWith(_sMatchNameValue))
                    {
                        ItemResult = result;
                    }
                    break;
                case "RANGE":
                    // string.Compare gives a sign: zero or more against the lower bound and zero
                    // or less against the upper bound means the item is inside the range. Both
                    // bounds are inclusive.
                    int iCurritem = string.Compare(result.Element("number").Value.ToString().Trim(), _sMatchNameRangeFrom);
                    int iNotTolarge = string.Compare(result.Element("number").Value.ToString().Trim(), _sMatchNameRangeTo);
                    bool ifFromMatched = false;
                    bool ifToMatched = false;
                    //Range from
                    if ((iCurritem >= 0 && !string.IsNullOrEmpty(_sMatchNameRangeFrom)) || string.IsNullOrEmpty(_sMatchNameRangeFrom))
                    {
                        ifFromMatched = true;
                    }

                    //Range to
                    if ((iNotTolarge <= 0 && !string.IsNullOrEmpty(_sMatchNameRangeTo)) || string.IsNullOrEmpty(_sMatchNameRangeTo))
                    {
                        ifToMatched = true;
                    }

                    //Both matched
                    if (ifFromMatched && ifToMatched)
                    {
                        ItemResult = result;
                    }
                    break;
                case "CONTAINS":
                    if (result.Element("number").Value.ToString().Trim().Contains(_sMatchNameValue))
                    {
                        ItemResult = result;
                    }
                    break;
                case "NONE":
                    ItemResult = result;
                    break;
                default:
                    ItemResult = result;
                    break;
            }

            return ItemResult;
        }

        /// <summary>
        /// Write Item to Xml
        /// </summary>
        /// <param name="result"></param>
        /// <param name="xmlWriter"></param>
        private void WriteItemtoXml(XElement result, XmlTextWriter xmlWriter)
        {
            // Writes one item element with its type, number, description and GTIN. Each of these
            // fields must be present in the record, because Element(...).Value is read without a
            // null check.
            xmlWriter.WriteStartElement(XML_ITEM);
            xmlWriter.WriteElementString("ITEMTYPE", result.Element(BSP_FIELD_ITEM_TYPE).Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_ITEM_NUMBER, result.Element("number").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_DESCRIPTION, result.Element("description").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_ITEM_UPC, result.Element(FIELD_GTIN_LOWERCASE).Value.ToString().Trim());
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Write Address to Xml
        /// </summary>
        /// <param name="result"></param>
        /// <param name="xmlWriter"></param>
        private void WriteAddresstoXml(XElement result, XmlTextWriter xmlWriter, string sAddressType)
        {
            string sMethodName = "WriteAddresstoXml()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Writes an address in the same partner element shape that WritePartnertoXml uses, so
            // callers can read partners and addresses the same way. The county field goes into the
            // state element.
            xmlWriter.WriteStartElement(XML_PARTNER);
            xmlWriter.WriteElementString(XML_PARTNER_NUMBER, result.Element("number").Value.ToString().Trim());
            // When any address type is passed, the name is fixed to "Default". Otherwise the
            // record's own address code names the entry.
            if (!string.IsNullOrEmpty(sAddressType))
            {
                xmlWriter.WriteElementString(XML_PARTNER_NAME, "Default");
            }
            else
            {
                xmlWriter.WriteElementString(XML_PARTNER_NAME, result.Element(BSP_FIELD_ADDRESS_CODE).Value.ToString().Trim());
            }
            xmlWriter.WriteElementString(XML_ADDRESS1, result.Element("address").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_ADDRESS2, result.Element("address2").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_CITY, result.Element("city").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_STATE, result.Element("county").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_ZIP, result.Element("postCode").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_COUNTRY, result.Element("countryRegionCode").Value.ToString().Trim());
            xmlWriter.WriteEndElement();
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Write Partner to Xml
        /// </summary>
        /// <param name="result"></param>
        /// <param name="xmlWriter"></param>
        private void WritePartnertoXml(XElement result, XmlTextWriter xmlWriter)
        {
            // Writes only the partner's name and number from the record.
            xmlWriter.WriteStartElement(XML_PARTNER);
            xmlWriter.WriteElementString(XML_PARTNER_NAME, result.Element("name").Value.ToString().Trim());
            xmlWriter.WriteElementString(XML_PARTNER_NUMBER, result.Element("number").Value.ToString().Trim());
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Parses an OData collection response and returns its value array. The top-level value key
        /// must exist; the array may be empty.
        /// </summary>
        private JArray GetResponseJArrayValue(string sContent)
        {
            JArray jt;
            JObject joResult = JObject.Parse(sContent);
            jt = JArray.Parse(joResult["value"].ToString());
            return jt;
        }

        /// <summary>
        /// The content is built from the current body each time it is called, so the retry loops
        /// can post a new object for every attempt.
        /// </summary>
        private StringContent CreateBatchContent(JObject jBody)
        {
            var content = new StringContent(JsonConvert.SerializeObject(jBody), Encoding.UTF8, REQUEST_HEADER_APPLICATION_JSON);
            // Replacing ContentType drops the charset parameter that the StringContent constructor
            // added, so the header ends up as the JSON media type plus only the IEEE754Compatible
            // parameter. In OData that parameter asks for large numeric values to be carried as
            // strings.
            content.Headers.ContentType = new MediaTypeHeaderValue(REQUEST_HEADER_APPLICATION_JSON);
            content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue(REQUEST_HEADER_IEEE754_COMPATIBLE, "true"));
            // Each batch is sent with the isolation header set to the snapshot value.
            content.Headers.Add(REQUEST_ODATA_ISOLATION, REQUEST_ODATA_ISOLATION_SNAPSHOT);
            return content;
        }

        /// <summary>
        /// Sends the child requests in posts of at most 100 and returns the body of every child
        /// response, chunk by chunk in their original order. A null or empty list sends nothing and
        /// returns an empty list. Any chunk that does not come back fully successful throws, and
        /// the chunks after it are not sent.
        /// </summary>
        private List<JToken> BatchRequest(List<ChildBatchRequest> lstChildBatchRequest, bool bIfAPIEndpoint = true)
        {
            HttpResponseMessage response;
            string sMethodName = "BatchRequest()";

            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // The token is checked once for the whole batch run, before any chunk is sent. The S2S
            // credential type uses its own validation; every other type uses ValidateToken.
            if (_bIfEnableOAuth2)
            {
                switch (_sCredentialType)
                {
                    case FWK_PARAM_OAUTH2_S2S:
                        ValidateS2SToken();
                        break;
                    case FWK_PARAM_OAUTH2_USER_IMPERSON:
                    default:
                        ValidateToken();
                        break;
                }
            }
            var httpClient = (bIfAPIEndpoint) ? _HttpAPIClient : _HttpClient;

            JObject jParentRequestBody = new JObject();
            int iEnd = _sBaseUrl.ToUpper().IndexOf(REQUEST_URL_ODATAV4.ToUpper());
            // For the API endpoint, the batch URL is the API base cut just before "companies" plus
            // the batch segment. Otherwise it is the base URL up to the end of the OData v4
            // segment, plus one more character, plus the batch segment; the segment is found
            // without regard to case.
            string sBatchRequestUrl = (bIfAPIEndpoint) ? _sBaseAPIURL.Substring(0, _sBaseAPIURL.IndexOf("companies")) + REQUEST_URL_BATCH : _sBaseUrl.Substring(0, iEnd + REQUEST_URL_ODATAV4.Length + 1) + REQUEST_URL_BATCH;
            // The company name is the URL-decoded text between the first and last single quote of
            // _sBaseUrl. For example, a base URL containing Company('My%20Co') gives "My Co". It
            // is put into each child request's company header.
            string sCompanyName = HttpUtility.UrlDecode(_sBaseUrl.Substring(_sBaseUrl.IndexOf("'") + 1, _sBaseUrl.LastIndexOf("'") - _sBaseUrl.IndexOf("'") - 1), Encoding.UTF8);

            List<List<ChildBatchRequest>> lstProcessingBatchRequest = new List<List<ChildBatchRequest>>();
            List<JToken> lstJCompleteResponse = new List<JToken>();
            string sResponseContent = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(_sBCTenantSuffix))
                {
                    // The tenant suffix is added as a query parameter, using "&" if the URL
                    // already has a query and "?" if it does not.
                    var urlSeperater = sBatchRequestUrl.Contains("?") ? "&" : "?";
                    sBatchRequestUrl = sBatchRequestUrl + urlSeperater + _sBCTenantSuffix;
                }
                if (lstChildBatchRequest != null && lstChildBatchRequest.Count() > 0)
                {
                    int lstChildRequestInitialIndex = 0;
                    // Splits the list into chunks of at most 100 requests. For example, 250
                    // requests become chunks of 100, 100 and 50, which means three POSTs.
                    while (lstChildRequestInitialIndex < lstChildBatchRequest.Count())
                    {
                        List<ChildBatchRequest> readyToSendingBatchRequest = lstChildBatchRequest.Skip(lstChildRequestInitialIndex).Take(100).ToList();
                        lstProcessingBatchRequest.Add(readyToSendingBatchRequest);
                        lstChildRequestInitialIndex = lstChildRequestInitialIndex + readyToSendingBatchRequest.Count();
                    }
                    lstProcessingBatchRequest.ForEach(lstReadySendingBatchRequest =>
                    {
                        JObject jRequestResponseBody = new JObject();
                        List<JToken> lstJResponse = new List<JToken>();
                        JArray jArrChildRequestBody = new JArray();
                        lstReadySendingBatchRequest.ForEach(request =>
                        {
                            // Ids are set by position within the current chunk, so they start
                            // again at 0 in each chunk. The error text below reports these
                            // chunk-local ids.
                            request.Id = lstReadySendingBatchRequest.IndexOf(request);
                            request.Header[REQUEST_HEADER_COMPANY] = sCompanyName;
                            jArrChildRequestBody.Add(request.ToJSON());
                        });
                        // One parent body object is used for every chunk; its requests array is
                        // replaced with this chunk's requests before each post.
                        jParentRequestBody["requests"] = jArrChildRequestBody;
                        var content = CreateBatchContent(jParentRequestBody);
                        LogTrace(string.Format(LOG_BATCH_REQUEST, sBatchRequestUrl, jParentRequestBody));
                        var dtBeforeReq = DateTime.Now;
                        // The call blocks on .Result, so the chunks are posted one after another
                        // on the calling thread.
                        response = httpClient.PostAsync(sBatchRequestUrl, content).Result;
                        var dtAfterReq = DateTime.Now;
                        sResponseContent = response.Content.ReadAsStringAsync().Result;
                        var dtNow = DateTime.Now;
                        // A status of 429 is retried once per second for up to
                        // _iResendRequestTimePeriod seconds, measured from when the first response
                        // was read. The content is rebuilt before each retry.
                        while (response.StatusCode.ToString() == "429" && (DateTime.Now - dtNow).Seconds <= _iResendRequestTimePeriod)
                        {
                            System.Threading.Thread.Sleep(1000);
                            content = CreateBatchContent(jParentRequestBody);
                            response = httpClient.PostAsync(sBatchRequestUrl, content).Result;
                            dtAfterReq = DateTime.Now;
                            sResponseContent = response.Content.ReadAsStringAsync().Result;
                        }
                        // A permission error on a page is retried after reconnecting, for about 30
                        // seconds, building a fresh content object for every post.
                        while (response.StatusCode.ToString() == "BadRequest" && (DateTime.Now - dtNow).Seconds <= 30 && sResponseContent.Contains("You do not have the following permissions on Page"))
                        {
                            System.Threading.Thread.Sleep(1000);
                            // Connect(_XmlRequest) re-establishes the connection before each
                            // retry. The retry still posts through the httpClient chosen at the
                            // start of the method.
                            Connect(_XmlRequest);
                            content = CreateBatchContent(jParentRequestBody);
                            response = httpClient.PostAsync(sBatchRequestUrl, content).Result;
                            dtAfterReq = DateTime.Now;
                            sResponseContent = response.Content.ReadAsStringAsync().Result;
                        }
                        // Unauthorized stops the whole batch run with an exception. Other
                        // non-success statuses go on to the response parsing below.
                        if (response.StatusCode.ToString() == "Unauthorized")
                        {
                            throw new Exception("Unauthorized");
                        }
                        LogTrace(string.Format("STATUS({0})[{1}]", response.StatusCode.ToString(), dtAfterReq - dtBeforeReq));

                        jRequestResponseBody = JObject.Parse(sResponseContent);
                        // The response parses as success only if it has a non-empty responses
                        // array in which every status starts with "2". In that case the child
                        // bodies are appended and the return leaves only this chunk's lambda, so
                        // the next chunk is then processed.
                        if (jRequestResponseBody["responses"]?.Value<JArray>() != null && jRequestResponseBody["responses"]?.Value<JArray>()?.Children().Count() > 0)
                        {
                            if (jRequestResponseBody["responses"].Value<JArray>().Children().Where(i => i[XML_STATUS].Value<string>().StartsWith("2")).Count() == (jRequestResponseBody["responses"].Value<JArray>().Children().Count()))
                            {
                                // A child with no body adds a null entry, so the returned list
                                // keeps one entry for each child request.
                                lstJResponse = jRequestResponseBody["responses"].Value<JArray>().Children().Where(i => i[XML_STATUS].Value<string>().StartsWith("2")).DefaultIfEmpty().Select(i => i["body"]?.Value<JToken>()).ToList();
                                lstJCompleteResponse.AddRange(lstJResponse);
                                return;
                            }
                        }
                        if (jRequestResponseBody["responses"]?.Value<JArray>() != null)
                        {
                            // If any child failed, the exception message lists each failed
                            // request's chunk-local id and body, for example "[Request Id: 3,
                            // {...}; ],".
                            if (jRequestResponseBody["responses"].Value<JArray>().Children().Where(i => !i[XML_STATUS].Value<string>().StartsWith("2")).Count() > 0)
                            {
                                string sErrorMessage = string.Empty;
                                jRequestResponseBody["responses"].Value<JArray>().Children().Where(i => !i[XML_STATUS].Value<string>().StartsWith("2")).ToList().ForEach(i =>
                                {
                                    if (!string.IsNullOrEmpty(sErrorMessage))
                                    {
                                        sErrorMessage += ",";
                                    }
                                    string sFailedResponse = string.Format("Request Id: {0}, {1}; ", i["id"], i["body"]?.ToString());
                                    sErrorMessage += string.Format("[{0}],", sFailedResponse);
                                });
                                throw new Exception(sErrorMessage);
                            }
                        }
                        // A top-level OData error object is thrown as its serialized JSON. Any
                        // other response, such as one with an empty responses array, ends in the
                        // generic exception.
                        if (jRequestResponseBody[FIELD_ERROR] != null)
                        {
                            throw new Exception(JsonConvert.SerializeObject(jRequestResponseBody[FIELD_ERROR]));
                        }
                        throw new Exception("One or more errors occurred during processing batch requests!");
                    });
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return lstJCompleteResponse;
        }

        /// <summary>
        /// Get Response from Web service
        /// &amp; GetNextPageContent
        /// </summary>
        /// <param name="Client"></param>
        /// <param name="RequestJson"></param>
        /// <param name="RequestMethod"></param>
        /// <param name="RequestUrl"></param>
        /// <param name="bGetMetaData"></param>
        /// <returns></returns>
        private async Task<string> SendRequest(HttpClient Client, JObject RequestJson, string RequestMethod, string RequestUrl, bool bGetMetaData = false)
        {
            // Returns the response body as a string. Errors caught here do not propagate: their
            // text comes back in place of a body. An unrecognised RequestMethod returns an empty
            // string.
            var sException = string.Empty;
            string sResponse = string.Empty;
            if (_bIfEnableOAuth2)
            {
                switch (_sCredentialType)
                {
                    case FWK_PARAM_OAUTH2_S2S:
                        ValidateS2SToken();
                        break;
                    case FWK_PARAM_OAUTH2_USER_IMPERSON:
                    default:
                        ValidateToken();
                        break;
                }
            }
            try
            {
                // The suffix is added before logging, so the traced URL and every request use the
                // full URL.
                if (!string.IsNullOrEmpty(_sBCTenantSuffix))
                {
                    var urlSeperater = RequestUrl.Contains("?") ? "&" : "?";
                    RequestUrl = RequestUrl + urlSeperater + _sBCTenantSuffix;
                }
                LogTrace(string.Format(LOG_JSON_REQUEST, RequestMethod, RequestUrl, RequestJson));
                
                switch (RequestMethod)
                {
                    case REQUEST_METHOD_GET:
                        {
                            var dtBeforeReq = DateTime.Now;
                            HttpResponseMessage response = await Client.GetAsync(RequestUrl);
                            var dtAfterReq = DateTime.Now;
                            LogTrace(string.Format("STATUS({0})[{1}]", response.StatusCode.ToString(), dtAfterReq - dtBeforeReq));
                            sResponse = response.Content.ReadAsStringAsync().Result;
                            var dtNow = DateTime.Now;
                            // A status of 429 is retried once per second for up to
                            // _iResendRequestTimePeriod seconds, counted from after the first
                            // response.
                            while (response.StatusCode.ToString() == "429" && (DateTime.Now - dtNow).Seconds <= _iResendRequestTimePeriod)
                            {
                                System.Threading.Thread.Sleep(1000);
                                response = await Client.GetAsync(RequestUrl);
                                sResponse = response.Content.ReadAsStringAsync().Result;
                            }
                            // Permission failures reconnect and are then retried through
                            // _HttpClient, whatever Client was passed in.
                            while (response.StatusCode.ToString() == "BadRequest" && (DateTime.Now - dtNow).Seconds <= 30 && sResponse.Contains("You do not have the following permissions on Page"))
                            {
                                System.Threading.Thread.Sleep(1000);
                                Connect(_XmlRequest);
                                response = await _HttpClient.GetAsync(RequestUrl);
                                sResponse = response.Content.ReadAsStringAsync().Result;
                            }
                            // These statuses throw an HttpException, which the catch below turns
                            // into a returned string. For example, a 401 response returns "401
                            // Unauthorized".
                            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode==HttpStatusCode.ServiceUnavailable || response.StatusCode==HttpStatusCode.RequestUriTooLong)
                            {
                                throw new HttpException(string.Format("{0} {1}", (int)response.StatusCode, response.StatusCode));
                            }
                            // Metadata requests return the raw body, with no paging and no name
                            // decoding.
                            if (bGetMetaData)
                            {
                                break;
                            }
                            // Every following page is fetched and joined into one value array.
                            // DecodeName then turns _xHHHH_ escape sequences anywhere in the
                            // joined text back into characters.
                            sResponse = GetNextPageContent(sResponse, Client).Result;
                            sResponse = XmlConvert.DecodeName(sResponse);
                        }
                        break;
                    case REQUEST_METHOD_POST:
                        {
                            var dtBeforeReq = DateTime.Now;
                            // The JSON body is serialized through the System.Net.Http.Formatting
                            // extension, and the call blocks until the response arrives.
                            HttpResponseMessage response = Client.PostAsJsonAsync(RequestUrl, RequestJson).Result;
                            var dtAfterReq = DateTime.Now;
                            LogTrace(string.Format("STATUS({0})[{1}]", response.StatusCode.ToString(), dtAfterReq - dtBeforeReq));
                            sResponse = response.Content.ReadAsStringAsync().Result;
                            var dtNow = DateTime.Now;

                            while (response.StatusCode.ToString() == "429" && (DateTime.Now - dtNow).Seconds <= _iResendRequestTimePeriod)
                            {
                                System.Threading.Thread.Sleep(1000);
                                response = Client.PostAsJsonAsync(RequestUrl, RequestJson).Result;
                                sResponse = response.Content.ReadAsStringAsync().Result;
                            }
                            while (response.StatusCode.ToString() == "BadRequest" && (DateTime.Now - dtNow).Seconds <= 30 && sResponse.Contains("You do not have the following permissions on Page"))
                            {
                                System.Threading.Thread.Sleep(1000);
                                Connect(_XmlRequest);
                                response = _HttpClient.PostAsJsonAsync(RequestUrl, RequestJson).Result;
                                sResponse = response.Content.ReadAsStringAsync().Result;
                            }
                            // Unauthorized throws, so the caught message "Unauthorized" is
                            // returned as the result.
                            if (response.StatusCode.ToString() == "Unauthorized")
                            {
                                throw new Exception("Unauthorized");
                            }
                        }
                        break;
                    case REQUEST_METHOD_PUT:
                        {
                            // PUT has no retry loops. A status outside 2xx makes
                            // EnsureSuccessStatusCode throw, and its message is returned through
                            // the catch.
                            HttpResponseMessage response = Client.PutAsync(RequestUrl, new StringContent(RequestJson.ToString(), Encoding.UTF8, REQUEST_HEADER_APPLICATION_JSON)).Result;

                            sResponse = response.Content.ReadAsStringAsync().Result;
                            response.EnsureSuccessStatusCode();
                        }
                        break;
                    case REQUEST_METHOD_DELETE:
                        {
                            // DELETE returns whatever body comes back, with no status check.
                            HttpResponseMessage response = Client.DeleteAsync(RequestUrl).Result;
                            sResponse = response.Content.ReadAsStringAsync().Result;
                        }
                        break;
                    case REQUEST_METHOD_PATCH:
                        {
                            // The body is serialized once so the permission retries can send the
                            // same text in a new StringContent each time. PATCH has no 429 retry.
                            var req = RequestJson.ToString();
                            var dtBeforeReq = DateTime.Now;
                            HttpResponseMessage response = Client.PatchAsync(RequestUrl, new StringContent(req, Encoding.UTF8, REQUEST_HEADER_APPLICATION_JSON)).Result;
                            var dtAfterReq = DateTime.Now;
                            LogTrace(string.Format("STATUS({0})[{1}]", response.StatusCode.ToString(), dtAfterReq - dtBeforeReq));
                           
                            sResponse = response.Content.ReadAsStringAsync().Result;
                            var dtNow = DateTime.Now;
                            while (response.StatusCode.ToString() == "BadRequest" && (DateTime.Now - dtNow).Seconds <= 30 && sResponse.Contains("You do not have the following permissions on Page"))
                            {
                                System.Threading.Thread.Sleep(1000);
                                Connect(_XmlRequest);
                                response = _HttpClient.PatchAsync(RequestUrl, new StringContent(req, Encoding.UTF8, REQUEST_HEADER_APPLICATION_JSON)).Result;
                                sResponse = response.Content.ReadAsStringAsync().Result;
                            }
                        }
                        break;
                } // end-switch

                // Inventory item responses and metadata responses are never written to the trace.
                // GET responses are logged only for Windows credentials or when OAuth2 is enabled;
                // other methods are always logged.
                if (!RequestUrl.Contains(WEBSERVICE_INVENTORY_ITEM_BASE) && !RequestUrl.Contains(WEBSERVICE_INVENTORY_ITEM) && !bGetMetaData)
                {
                    if (RequestMethod != REQUEST_METHOD_GET || (RequestMethod == REQUEST_METHOD_GET && (_sCredentialType == FRAMEWORK_PARAM_WINDOWS || _bIfEnableOAuth2)))
                    {
                        LogTrace(string.Format(LOG_JSON_RESPONSE, sResponse));
                    }
                }

                return sResponse;
            }
            catch (Exception ex)
            {
                LogTrace(string.Format(LOG_JSON_RESPONSE, sResponse));
                // When there is an inner exception, the result is its text, plus the text of its
                // own inner exception if one exists. Otherwise the top-level message is returned.
                if (ex.InnerException != null)
                {
                    LogTrace("Error: " + ex.InnerException.ToString());
                    sException = ex.InnerException.ToString();
                    if (ex.InnerException.InnerException != null)
                    {
                        LogTrace("Error: " + ex.InnerException.InnerException.ToString());
                        sException += ex.InnerException.InnerException.ToString();
                    }
                    return sException;
                }
                else
                {
                    LogTrace("Error: " + ex.Message);
                    return ex.Message.ToString();
                }
            }
            finally
            {
                // DefaultRequestHeaders stays on the client across requests, so an If-Match header
                // set for this call is removed from both clients so it does not apply to later
                // requests. This happens on success and on error.
                if (_HttpClient.DefaultRequestHeaders.Contains("If-Match"))
                {
                    _HttpClient.DefaultRequestHeaders.Remove("If-Match");
                }
                if (_HttpAPIClient != null && _HttpAPIClient.DefaultRequestHeaders.Contains("If-Match"))
                {
                    _HttpAPIClient.DefaultRequestHeaders.Remove("If-Match");
                }
            }
        }

        /// <summary>
        /// Get Next page content and return response content
        /// </summary>
        /// <param name="sResponseConent"></param>
        /// <param name="Client"></param>
        /// <returns></returns>
        private async Task<string> GetNextPageContent(string sResponseConent, HttpClient Client)
        {
            // joResult keeps the first page. jObjResult holds the page most recently read and
            // moves forward with each next link.
            JObject joResult = null;
            joResult = JObject.Parse(sResponseConent);
            JObject jObjResult = JObject.Parse(sResponseConent);
            // A response without a value array, such as a single entity, is returned unchanged.
            if (joResult["value"] == null)
            {
                return sResponseConent;
            }
            JArray jt = JArray.Parse(joResult["value"].ToString());
            // The array text is stored without its outer brackets so later pages can be joined
            // with commas. For example, a first page of [a,b] and a second page of [c] give
            // {"value": [a,b,c]}.
            sResponseConent =jt.ToString().Substring(1, jt.ToString().Length - 2); // remove first and last square brackets
            // Pages are followed until a page has no @odata.nextLink. Each link is requested as
            // given, with no tenant suffix added.
            while (jObjResult["@odata.nextLink"] != null)
            {
                HttpResponseMessage response = await Client.GetAsync(jObjResult["@odata.nextLink"].ToString());
                var sNextResult = response.Content.ReadAsStringAsync().Result;
                var dtNow = DateTime.Now;
                // Permission failures on a page reconnect and are then retried through
                // _HttpClient, whatever Client was passed in.
                while (response.StatusCode.ToString() == "BadRequest" && (DateTime.Now - dtNow).Seconds <= 30 && sNextResult.Contains("You do not have the following permissions on Page"))
                {
                    System.Threading.Thread.Sleep(1000);
                    Connect(_XmlRequest);
                    response = await _HttpClient.GetAsync(jObjResult["@odata.nextLink"].ToString());
                    sNextResult = response.Content.ReadAsStringAsync().Result;
                }
                // Each following page must also carry a value array, because it is parsed without
                // a null check.
                jObjResult = JObject.Parse(sNextResult);
                JArray objt = JArray.Parse(jObjResult["value"].ToString());
                sResponseConent = sResponseConent + "," + objt.ToString().Substring(1, objt.ToString().Length - 2);

            }

            // Only the joined value array is returned; other top-level properties of the pages,
            // such as the context or next link, are not included.
            return string.Format("{{\"value\": [{0}]}}", sResponseConent);
        }
    }
}
