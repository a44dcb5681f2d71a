/*
 * Creates a purchase credit memo in Business Central from an XML request. It validates the header
 * and lines, runs optional duplicate checks, builds and creates the header, optionally patches its
 * address, then creates the lines. Lines go one by one through OData, or together in one batch
 * when _bIfUseAPI is set; lines carrying a cross-reference are then patched. If anything fails
 * once the header number is known, the header is deleted and the exception rethrown. Helper
 * methods read the OData or API $metadata once per endpoint kind and cache it in fields, map OData
 * field names to API names, read the extension and base application versions, and pick between API
 * and OData. The version fields must already be filled, as GetExtensionVersion does, before the
 * methods that call Validate on them run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;


namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Create TMO purchase credit memo entered in Dynamics 365 Business Central.
        /// </summary>
        private void CreatePurchaseCreditMemo(XmlNode xmlRequest)
        {
            string strMethodName = "CreatePurchaseCreditMemo()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            string sEndpointHeader = XML_PURCHASE_CREDIT_MEMO_HEADER;
            List<XmlNode> xnSegLines;

            // The request must hold a transaction node with a TransactionType attribute; its value
            // selects the partner-level configuration loaded further down.
            string sTmoReqTxnType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value,
                   sDocType = XML_PURCHASE_CREDIT_MEMO, sThisEndpointHeader = WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE, sUrl = string.Empty, sDocNo = string.Empty,
                   sDupDocNo = string.Empty;
            // Line numbers start at 10000 and grow by 10000 per line (see the end of the line
            // loop), so three lines get 10000, 20000 and 30000.
            var iLineNo = 10000;
            // The create request is posted as the header. The separate update request is only sent
            // in the later address patch for a custom ship-to option.
            var joCreateCMRequestHeader = new JObject(); // Request for creates
            var joCreateCMHeaderRes = new JObject();        // Response objects
            var joJSONReqUpdateHeader = new JObject(); // Request for update

            Dictionary<string, List<FieldInfo>> dicEndpointFields;
            // Metadata fields are read for both the header and the line entity, because the header
            // and line JSON builders each need their own field list.
            var lstRequiredEndpoint = new List<string>() { WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE, WEBSERVICE_ODATA_PUR_CRED_MEMO_LINE_NATIVE };

            try
            {
                // This gate runs before any call that creates data, so sDocNo is still empty if it
                // throws and the catch block deletes nothing.
                if (_vPRIVARAExtVersion.Validate(">=", "8.6.0.22"))
                {
                    // The optional API flag is left at its default, so the field lists always come
                    // from the OData metadata, even in API mode.
                    dicEndpointFields = GetEndpointField(lstRequiredEndpoint);
                }
                else
                {
                    throw new Exception("Extension version is lower than expected. Please upgrade to latest one.");
                }

                // The "//" XPath searches the whole request and takes the first matching header
                // element.
                XmlNode xnSegHeader = xmlRequest.SelectSingleNode(string.Format("//{0}", sEndpointHeader));

                // Lines are every Item element under any line-container element in the request, in
                // document order; this order decides the line numbers.
                xnSegLines = xmlRequest.SelectNodes(string.Format("//{0}/{1}", XML_PURCHASE_ORDER_LINES, "Item")).Cast<XmlNode>().ToList();

                // GetNodeValue returns null when the vendor node is absent, so the trace below is
                // skipped and later lookups get a null vendor.
                string sBuyFromVendorNo = GetNodeValue(xnSegHeader, XML_PO_BUY_FROM_VENDOR_NUMBER_NATIVE);

                if (!string.IsNullOrEmpty(sBuyFromVendorNo))
                {
                    LogTrace(string.Format(XML_PO_STRING_VENDOR_NAME, sBuyFromVendorNo));
                }

                // A document with no lines is rejected before anything is written to Business
                // Central.
                if (xnSegLines.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }

                // Loads the vendor and transaction-type configuration. bPartnerLevel is passed as
                // the third argument of the later GetBoolValue calls.
                GetPartnerLevelConfigSettings(sBuyFromVendorNo, sTmoReqTxnType);
                bool bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);

                

                // This setting is read here, but it only runs after the invoice-conversion branch,
                // so both checks can run on the same number.
                bool bCreditMemoCheck = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_DUPLICATE_CREDIT_MEMO_CHECK, false, bPartnerLevel);

                // The conversion flag is an instance field. It is consumed here and reset after
                // the branch, so it does not carry over to the next document unless the duplicate
                // check throws first.
                bool invcheck = _bTransformInvToCredMemo;
                if (invcheck)
                {
                    bool bDuplicateDocnoCheck = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_DUPLICATE_INVOICE_CHECK, false, bPartnerLevel);

                    if (bDuplicateDocnoCheck)
                    {
                        // The vendor credit memo number is required only when a duplicate check is
                        // on; a missing node fails the document before creation.
                        if (xnSegHeader.SelectSingleNode(XML_PUR_CR_MEMO_NUMBER) != null)
                        {
                            sDupDocNo = GetNodeValue(xnSegHeader, XML_PUR_CR_MEMO_NUMBER);
                        }
                        else
                        {
                            throw new Exception("Field 'Vendor_Cr_Memo_No' is required for duplicate vendor credit memo check.");
                        }

                        CheckDuplicatedPurCrMemo(sDupDocNo, sThisEndpointHeader, sBuyFromVendorNo);
                    }
                    _bTransformInvToCredMemo = false;
                }

                if (bCreditMemoCheck)
                {
                    if (xnSegHeader.SelectSingleNode(XML_PUR_CR_MEMO_NUMBER) != null)
                    {
                        sDupDocNo = GetNodeValue(xnSegHeader, XML_PUR_CR_MEMO_NUMBER);
                    }
                    else
                    {
                        throw new Exception("Field 'Vendor_Cr_Memo_No' is required for duplicate vendor credit memo check.");
                    }

                    CheckDuplicatedPurCrMemo(sDupDocNo, sThisEndpointHeader, sBuyFromVendorNo);
                }

                // CHECK_ITEM_CROSS_REFERENCE
                if (_vPRIVARAExtVersion.Validate(">=", "8.5.0.33"))
                {
                    CheckItemCrossRef(xnSegLines, BSP_FIELD_VENDOR, sBuyFromVendorNo, sDocType);
                }

                // Runs after the cross-reference step, so a line still lacking a No child here
                // fails the whole document before the header is created.
                if (xnSegLines.Where(line => string.IsNullOrEmpty(GetNodeValue(line, "No"))).Count() > 0)
                {
                    throw new Exception(XML_PO_ITEM_CODE_CANNOT_BE_EMPTY);
                }

                // The Business Central items found here are passed to the line validation, which
                // checks header and line fields against the web service.
                Dictionary<string, JArray> dicBCItems = SearchTxnLineItemFromBC(xnSegLines, true);

                // Validate whether header and line level fields are entered incorrectly / not existing in web service
                ValidateLine_860_855_810C_812(xnSegHeader, xnSegLines, dicBCItems, sDocType, bPartnerLevel, bIfNativeBCField: true);

                // Fills both the create and the update request from the header, using the OData
                // header field list read earlier.
                PreparePurCredMemoHeaderJson(xnSegHeader, joCreateCMRequestHeader, joJSONReqUpdateHeader, dicEndpointFields[WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE]);

                string sFormattedResult;
                DateTime dtCurrentDate = DateTime.Now;

                // The parts are not zero-padded, so a single-digit month or day is written with
                // one digit.
                sFormattedResult = dtCurrentDate.Year.ToString() + "-" + dtCurrentDate.Month.ToString() + "-" + dtCurrentDate.Day.ToString();

                // Today's date is used only when the header mapping left the document or posting
                // date empty.
                if (string.IsNullOrEmpty((joCreateCMRequestHeader[XML_DOCUMENT_DATE_NATIVE])?.ToString()))
                {
                    joCreateCMRequestHeader[XML_DOCUMENT_DATE_NATIVE] = sFormattedResult;
                }

                if (string.IsNullOrEmpty((joCreateCMRequestHeader[XML_POSTING_DATE_NATIVE])?.ToString()))
                {
                    joCreateCMRequestHeader[XML_POSTING_DATE_NATIVE] = sFormattedResult;
                }
                // The header is created before any line, because its returned No keys the lines,
                // the address patch and the rollback delete.
                joCreateCMHeaderRes = CreatePurCredMemoDoc(joCreateCMRequestHeader, sThisEndpointHeader);

                // From here on sDocNo is set, so any later exception makes the catch block delete
                // this header.
                sDocNo = joCreateCMHeaderRes["No"].ToString();

                JObject joGetHeaderRes;

                // The created document is read back first to get its ETag, which is passed to
                // UpdateOrder with the key-based URL. A missing record aborts and triggers the
                // rollback.
                if (_bUpdateAddress && _sShipToOption == SHIPTOOPTION_CUSTOM)
                {
                    sUrl = _sBaseUrl + "/PRIVARAPurchaseOrderDoc?$filter = documentType eq 'Credit Memo' and number eq '" + sDocNo + "'";
                    string reqres_HeaderUpdate = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sUrl).Result;

                    CheckResponseAnyException(reqres_HeaderUpdate);

                    joGetHeaderRes = GetResponseJArrayValue(reqres_HeaderUpdate).FirstOrDefault() as JObject;
                    if (joGetHeaderRes != null)
                    {
                        sUrl = "PRIVARAPurchaseOrderDoc(documentType='Credit Memo', number='" + sDocNo + "')";
                        UpdateOrder(joJSONReqUpdateHeader, sUrl, joGetHeaderRes[XML_PO_ODATA_ETAG].ToString());
                    }
                    else
                    {
                        throw new Exception("Cannot find the created purchase credit memo in web service 'PRIVARAPurchaseOrderDoc'.");
                    }
                }

                // End header creation portion

                // Line creation and update
                List<ChildBatchRequest> lstLineCreateReq = new List<ChildBatchRequest>();

                // Keyed by line number, so keys never collide. The values are the same JObjects
                // sent at creation, reused later as patch bodies.
                var dicItemWithLineNo = new Dictionary<string, JObject>();
                foreach (XmlNode xnSegLine in xnSegLines)
                {
                    // declaration
                    JObject joCreateLineRequest = new JObject();

                    // Request for create
                    SetItemType(joCreateLineRequest, xnSegLine, sDocType, sDocNo, !_bIfUseAPI);

                    // SetItemType runs before the field mapping, and the line number is set after
                    // it, so the loop's counter decides Line_No or lineNumber whatever the mapping
                    // wrote.
                    PrepareLineJson(xnSegLine, joCreateLineRequest, sDocType, dicEndpointFields[WEBSERVICE_ODATA_PUR_CRED_MEMO_LINE_NATIVE]);

                    joCreateLineRequest[_bIfUseAPI ? "lineNumber" : "Line_No"] = iLineNo;

                    // Store item codes and line numbers added into a dictionary first, to be updated in the next request
                    if (!string.IsNullOrEmpty((joCreateLineRequest[XML_CROSS_REFERENCE_NUMBER_NATIVE])?.ToString()) ||
                        !string.IsNullOrEmpty((joCreateLineRequest[XML_ITEM_REF_NO_NATIVE])?.ToString()))
                    {
                        dicItemWithLineNo.Add(iLineNo.ToString(), joCreateLineRequest);
                    }

                    // In API mode lines are queued and sent in one batch after the loop. In OData
                    // mode each line is posted immediately, so a failure part way leaves earlier
                    // lines created until the header delete.
                    if (_bIfUseAPI)
                    {
                        // mapping trcediunitcost to directunitcost

                        if (joCreateLineRequest[BSP_FIELD_ITEM_TYPE] == null)
                        {
                            joCreateLineRequest[XML_PRIVARA_EDI_UNIT_COST] = 0;
                        }
                        else
                        {
                            if (joCreateLineRequest[XML_CROSS_REFERENCE_NUMBER] != null ||
                                joCreateLineRequest[XML_ITEM_REF_NO_NATIVE] != null ||
                                joCreateLineRequest[XML_CROSS_REFERENCE_NUMBER_NATIVE] != null)
                            {
                                if (xnSegLine["directUnitCost"] != null)
                                {
                                    // decimal.Parse uses the current culture and throws on
                                    // non-numeric text, which sends control to the catch block and
                                    // the header delete.
                                    joCreateLineRequest[XML_PRIVARA_EDI_UNIT_COST] = decimal.Parse(GetNodeValue(xnSegLine, "directUnitCost").ToString());
                                }
                                else if (xnSegLine["Direct_Unit_Cost"] != null)
                                {
                                    joCreateLineRequest[XML_PRIVARA_EDI_UNIT_COST] = decimal.Parse(GetNodeValue(xnSegLine, "Direct_Unit_Cost").ToString());
                                }
                            }
                            else
                            {
                                joCreateLineRequest[XML_PRIVARA_EDI_UNIT_COST] = 0;
                            }
                        }

                        lstLineCreateReq.Add(new ChildBatchRequest(joCreateLineRequest, "purchaseOrderLines", null, REQUEST_METHOD_POST));
                    }
                    else
                    {
                        // Message Info: Line level is processed
                        CreatePurCredMemoDoc(joCreateLineRequest, WEBSERVICE_ODATA_PUR_CRED_MEMO_LINE_NATIVE);
                    }

                    iLineNo += 10000;
                }

                if (_bIfUseAPI)
                {
                    BatchRequest(lstLineCreateReq, true);
                }

                // Update the item code added after all lines are created
                if (dicItemWithLineNo.Values.Count > 0)
                {
                    // The list is reused for the patch batch, so it is cleared of the create
                    // requests already sent.
                    lstLineCreateReq.Clear();
                    string sUrlToGetRelatedLine = _bIfUseAPI
                                                   ? "purchaseOrderLines?$filter=documentType eq 'Credit Memo' and documentNumber eq '" + sDocNo + "'"
                                                   : "PurchaseCreditMemoSubform?$filter=Document_Type eq 'Credit Memo' and Document_No eq '" + sDocNo + "'";

                    // All lines of the new document are read once. Each queued line is then
                    // matched in memory instead of being queried separately.
                    JArray jArrSourceLine = _bIfUseAPI ? GetReturnJArrayByAPI(sUrlToGetRelatedLine) : GetReturnJArray(string.Empty, sUrlToGetRelatedLine);

                    dicItemWithLineNo.ToList().ForEach(kvPairLineWithLineNo =>
                    {
                        JObject joItemDetailToUpdate = kvPairLineWithLineNo.Value;
                        string sLineNo = kvPairLineWithLineNo.Key;
                        // The item number key follows the mode, "number" for API and "No" for
                        // OData, and must be present in the stored request.
                        string sItemNo = joItemDetailToUpdate[_bIfUseAPI ? "number" : "No"].ToString();

                        // The matched Business Central line supplies the ETag needed to patch that
                        // line.
                        JObject joGetPurReqRes = GetMatchedLine(jArrSourceLine, sItemNo, sLineNo, false, !_bIfUseAPI);

                        // The key URL is built without its closing parenthesis; ")" is appended
                        // where it is used.
                        string sUrlToUpdateLine = _bIfUseAPI
                                                  ? "purchaseOrderLines" + "(documentType='Credit Memo',documentNumber='" + sDocNo + "',lineNumber=" + sLineNo
                                                  : "PurchaseCreditMemoSubform" + "(Document_Type='Credit Memo',Document_No='" + sDocNo + "',Line_No=" + sLineNo;

                        // API mode queues a PATCH for one batch after the loop, while OData mode
                        // patches each line right away.
                        if (_bIfUseAPI)
                        {
                            lstLineCreateReq.Add(new ChildBatchRequest(joItemDetailToUpdate, sUrlToUpdateLine + ")",
                                joGetPurReqRes[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                        }
                        else
                        {
                            UpdateOrder(joItemDetailToUpdate, sUrlToUpdateLine + ")",
                                joGetPurReqRes[XML_PO_ODATA_ETAG].ToString());
                        }
                    });

                    if (_bIfUseAPI)
                    {
                        BatchRequest(lstLineCreateReq, true);
                    }
                }

                // returning warning message
                WriteDocWarningMessage(_WarningMessageList, sDocType, sDocNo.ToString(), sDocNo.ToString());

                // The document number fills both identifying fields of the status entry.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK,
                    TransactionMode.Export, sDocType, sDocNo.ToString(), sDocNo.ToString(), ""));

            }
            catch (Exception ex)
            {
                LogException(ex);
                // The header is deleted only if it was created; failures before creation have
                // nothing to remove.
                if (!String.IsNullOrEmpty(sDocNo))
                {
                    // Delete incomplete headers in Business Central.
                    sUrl = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, sThisEndpointHeader, "Document_Type='Credit Memo', No='" + Str.ToURLString(sDocNo) + "'");
                    // The delete response is not inspected. The original exception is rethrown
                    // next with its stack trace kept.
                    SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sUrl).GetAwaiter().GetResult();
                }
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
            return;
        }

        /// <summary>
        /// Downloads the $metadata document for either the API or the OData endpoint and caches it
        /// in the matching field for GetEndpointField.
        /// </summary>
        private void QueryMetadata(bool bUseApiEndpoint)
        {
            string strMethodName = "QueryMetadata()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            string sServiceData;
            XmlDocument xmlDoc = new XmlDocument();

            // The metadata URL keeps everything in the base URL before the OData marker, matched
            // case-insensitively. If the marker is absent, IndexOf returns -1 and Substring
            // throws.
            int iIndex = _sBaseUrl.ToUpper().IndexOf(REQUEST_URL_ODATAV4.ToUpper());
            string sNewUrl = _sBaseUrl.Substring(0, iIndex) + (bUseApiEndpoint ? "api/AllaDex/PRIVARA/v1.0/$metadata" : "ODataV4/$metadata");

            HttpClient httpClient = bUseApiEndpoint ? _HttpAPIClient : _HttpClient;

            // The client is shared, so the Accept header is switched to XML only for this request
            // and then set back to JSON for later calls.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));

            sServiceData = SendRequest(httpClient, null, REQUEST_METHOD_GET, sNewUrl, true).Result;

            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(REQUEST_HEADER_APPLICATION_JSON));


            // An empty response leaves the cache field null, so GetEndpointField fails on this
            // call and queries again on the next.
            if (!String.IsNullOrEmpty(sServiceData))
            {
                xmlDoc.LoadXml(sServiceData);

                if (bUseApiEndpoint)
                {
                    _xmlApiMetadataDoc = xmlDoc;
                }
                else
                {
                    _xmlODataMetadataDoc = xmlDoc;
                }
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
            return;
        }

        /// <summary>
        /// Get fields from web service.
        /// </summary>
        /// <param name="lstEndpointEntity">Web service name.</param>
        /// <returns>Return list of web service fields.</returns>
        private Dictionary<string, List<FieldInfo>> GetEndpointField(List<string> lstEndpointEntity, bool bUseApiEndpoint = false)
        {
            string strMethodName = "GetEndpointField()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            Dictionary<string, List<FieldInfo>> dicEntityFields = new Dictionary<string, List<FieldInfo>>();

            try
            {
                string sField = string.Empty;

                // Metadata is fetched lazily and only once per endpoint kind; later calls reuse
                // the cached document.
                if (((bUseApiEndpoint && _xmlApiMetadataDoc == null) || (!bUseApiEndpoint && _xmlODataMetadataDoc == null)))
                {
                    QueryMetadata(bUseApiEndpoint);
                }

                XmlDocument xmlDoc = bUseApiEndpoint ? _xmlApiMetadataDoc : _xmlODataMetadataDoc;

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                // The edmx namespace is taken from the node after the document's first node, so a
                // leading node such as the XML declaration is expected before the Edmx root.
                nsmgr.AddNamespace("edmx", xmlDoc.FirstChild.NextSibling.NamespaceURI);

                XmlNode nsMgrPath = xmlDoc.SelectSingleNode("edmx:Edmx/edmx:DataServices", nsmgr);
                // The NAV prefix is bound to the namespace of the first child of DataServices, the
                // Schema element holding the entity types.
                nsmgr.AddNamespace("NAV", nsMgrPath.FirstChild.NamespaceURI);

                foreach (string sEndpointEntityName in lstEndpointEntity)
                {
                    // Each entity's Property elements become FieldInfo entries with the property
                    // name and a type simplified by FormatType. An unknown entity name gives a
                    // null node and throws.
                    List<FieldInfo> lstEntityField = xmlDoc.SelectSingleNode("edmx:Edmx/edmx:DataServices/NAV:Schema/NAV:EntityType[@Name='" + sEndpointEntityName + "']", nsmgr)
                                                    .SelectNodes("NAV:Property", nsmgr).Cast<XmlNode>().ToList()
                                                    .Select(xmlPropNode => new FieldInfo(xmlPropNode.Attributes["Name"].Value, FormatType(xmlPropNode.Attributes[BSP_FIELD_ITEM_TYPE_NATIVE].Value)))
                                                    .ToList();
                    // A repeated entity name in the input list makes Dictionary.Add throw, which
                    // is reported through the wrapper below.
                    dicEntityFields.Add(sEndpointEntityName, lstEntityField);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing entity or missing metadata, is rethrown with
                // only the original message.
                throw new Exception("Fail to get web service fields: " + ex.Message);
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
            return dicEntityFields;
        }

        /// <summary>
        /// Format field type.
        /// </summary>
        /// <param name="strType">Web service field type.</param>
        /// <returns>Return formatted field type.</returns>
        private string FormatType(string strType)
        {
            // Only three EDM types map to their own CLR name. Every other type, for example
            // Edm.Int64 or Edm.Guid, reports "String".
            string strFormattedType = typeof(string).Name;

            switch (strType)
            {
                case "Edm.Boolean":
                    strFormattedType = typeof(Boolean).Name;
                    break;
                case "Edm.Int32":
                    strFormattedType = typeof(Int32).Name;
                    break;
                case "Edm.Decimal":
                    strFormattedType = typeof(Decimal).Name;
                    break;
                case "Edm.String":
                case "Edm.Date":
                default:
                    strFormattedType = typeof(string).Name;
                    break;
            }

            return strFormattedType;
        }

        /// <summary>
        /// Convert the field names from XML into developer defined api xml
        /// by removing all the spaces, underscores and appending the result 
        /// with capital letters (if needed) as existing of /n API Convention
        /// </summary>
        /// <param name="name">OData language attribute name </param>
        /// <param name="lstAPIFields">List of API Fields to compare accross</param>
        /// <param name="customFieldName">Corresponding API Field name</param>
        public bool ConvertODataFieldsToAPI(string name, List<FieldInfo> lstAPIFields, out string customFieldName)
        {
            customFieldName = string.Empty;
            // Underscores are removed and the name is uppercased; the original name decides which
            // rule applies below.
            string strTempFields = name.Replace("_", string.Empty).ToUpper();

            // A name ending in NO, any case, loses those last two letters, which are replaced by
            // the number constant. "Buy_from_Vendor_No" becomes "BUYFROMVENDOR" plus that
            // constant.
            if (name.ToUpper().EndsWith("NO"))
            {
                strTempFields = strTempFields.Substring(0, strTempFields.Length - 2) + XML_PARTNERVALUE_NUMBER;
            }
            else if (name.ToUpper().StartsWith("TRCUDF"))
            {
                // For TRCUDF names, a fixed literal is removed from the uppercased name before
                // matching.
                strTempFields = strTempFields.Replace("PRIVARA", string.Empty);
            }

            // API names are uppercased for comparison and the first match is returned in its
            // original case. With no match FirstOrDefault sets the out value to null and the
            // method returns false.
            customFieldName = lstAPIFields.Where(e => e.Name.ToUpper() == strTempFields).Select(e => e.Name).FirstOrDefault();
            if (!string.IsNullOrEmpty(customFieldName))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Get the extension version of the BC Appl. 
        /// </summary>
        private void GetExtensionVersion()
        {
            string sFilterField, sSelectField;
            JObject joParam = new JObject();

            // Both versions are cached in fields, so once they are found later calls return at
            // once.
            if (_vBCVersion != null && _vPRIVARAExtVersion != null) return;
            try
            {
                // One query asks the extension management service for both the extension entry and
                // the base application entry, with only name and version.
                sFilterField = "?$filter=startswith(Name, 'AllaDex EDI') or startswith(Name, 'Base Application')";
                sSelectField = "&$select=Name,Version";

                JArray jArrGetExtensionList = GetReturnJArray(sFilterField + sSelectField, WEBSERVICE_ODATA_EXTENSION_MGT);

                // An empty result sets nothing and skips the fallback, leaving both versions and
                // the region unchanged.
                if (jArrGetExtensionList.Any())
                {
                    // The first four-part dotted number in each Version text is parsed, so extra
                    // text around it is ignored.
                    string pattern = "\\d+\\.\\d+\\.\\d+\\.\\d+";
                    JObject TCJson = jArrGetExtensionList.Where(jTok => jTok["Name"].ToString().StartsWith(FIELD_ALLADEX)).FirstOrDefault() as JObject;
                    // The region is North America when the extension name contains "NA" and Europe
                    // otherwise. A missing entry gives null here, throws, and moves to the
                    // fallback below.
                    _sBCRegion = TCJson["Name"].ToString().Contains("NA") ? BCRegion.NorthAmerica : BCRegion.Europe;
                    _vPRIVARAExtVersion = Version.Parse(Regex.Match(TCJson[FIELD_VERSION].ToString(), pattern).Value);
                    JObject lastJson = jArrGetExtensionList.Where(jTok => jTok["Name"].ToString().StartsWith("Base Application")).FirstOrDefault() as JObject;
                    _vBCVersion = Version.Parse(Regex.Match(lastJson[FIELD_VERSION].ToString(), pattern).Value);
                }
            }
            catch
            {
                // The fallback runs only when the extension management query throws; it needs the
                // custom extension-info service to be exposed.
                GetODataV4SvcNameList();
                if (_lstODataV4SvcName.Contains(WEBSERVICE_ODATA_PRIVARA_GET_EXTENSION_INFO))
                {
                    bool bVersionFound = false;
                    sFilterField = "?$top=1";
                    JArray jArrGetExtInfo = GetReturnJArray(sFilterField, WEBSERVICE_ODATA_PRIVARA_GET_EXTENSION_INFO);
                    // Both version fields of the first record must be non-empty before either is
                    // parsed; otherwise the POST below is tried.
                    if (jArrGetExtInfo != null && jArrGetExtInfo.HasValues)
                    {
                        if (!string.IsNullOrEmpty(jArrGetExtInfo[0]?[FIELD_BC_APP_VERSION]?.ToString()))
                        {
                            if (!string.IsNullOrEmpty(jArrGetExtInfo[0]?[FIELD_PRIVARA_EXT_VERSION]?.ToString()))
                            {
                                _vBCVersion = Version.Parse(jArrGetExtInfo[0][FIELD_BC_APP_VERSION].ToString());
                                _vPRIVARAExtVersion = Version.Parse(jArrGetExtInfo[0][FIELD_PRIVARA_EXT_VERSION].ToString());
                                bVersionFound = true;
                            }
                        }
                    }

                    if (!bVersionFound)
                    {
                        joParam[FIELD_EXTENSION_NAME] = FIELD_ALLADEX;
                        string reqres_GetExtInfo = SendRequest(_HttpClient, joParam, REQUEST_METHOD_POST, string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, WEBSERVICE_ODATA_PRIVARA_GET_EXTENSION_INFO)).Result;

                        CheckResponseAnyException(reqres_GetExtInfo);

                        JObject joPRIVARAExtInfoResponse = JObject.Parse(reqres_GetExtInfo);

                        if (joPRIVARAExtInfoResponse[FIELD_ERROR] == null)
                        {
                            _iVersionMajor = int.Parse(joPRIVARAExtInfoResponse[FIELD_VERSION_MAJOR].ToString());
                            _iVersionMinor = int.Parse(joPRIVARAExtInfoResponse[FIELD_VERSION_MINOR].ToString());
                            _iVersionBuild = int.Parse(joPRIVARAExtInfoResponse[FIELD_VERSION_BUILD].ToString());
                            _iVersionRevision = int.Parse(joPRIVARAExtInfoResponse[FIELD_VERSION_REVISION].ToString());
                            // The base version is the text after the first "V" in the extension
                            // name, parsed as a float. A name ending "V21" gives 21, which becomes
                            // "21.0" below; a failed parse leaves 0.
                            float.TryParse(joPRIVARAExtInfoResponse[FIELD_EXTENSION_NAME].ToString().Substring(joPRIVARAExtInfoResponse[FIELD_EXTENSION_NAME].ToString().IndexOf("V") + 1),out _fBCVersion);
                            _vBCVersion = Version.Parse((_fBCVersion.ToString().Contains(".")) ? _fBCVersion.ToString() : _fBCVersion.ToString() + ".0");
                            // The extension version is rebuilt from the four integer parts
                            // returned by the POST.
                            _vPRIVARAExtVersion = Version.Parse(string.Format("{0}.{1}.{2}.{3}", _iVersionMajor, _iVersionMinor, _iVersionBuild, _iVersionRevision));

                        }
                    }
                }
                else
                {
                    _vBCVersion = new Version(13, 0, 0, 0);
                    _vPRIVARAExtVersion = new Version(0, 0, 0, 0);
                }
                // The region is looked up separately in the fallback path, since no extension name
                // was read there.
                QueryBCRegion();
            }
            LogTrace(string.Format("PRIVARA Extension v. {0} BC Base App v. {1} {2}", _vPRIVARAExtVersion, _vBCVersion, _sBCRegion));
        }

        /// <summary>
        /// Checking whether to use API. Conditions are met must;
        /// Create(BSP Parameter):
        /// - API is available
        /// - BC Extension to support API (Extension version: >= 8.5.1.154 for PO, >= 8.5.2.51 for sales doc)
        /// </summary>
        /// <param name="sTmoReqTxnType">Tmo_Request_Header/Transaction/@TransactionVersion</param>
        private void CheckIfUseAPI(string sTmoReqTxnType)
        {
            // Purchase orders use one minimum extension version and every other transaction type
            // uses the other. API mode also needs the enable flag.
            if (sTmoReqTxnType == DOCUMENTTYPE_PURCHASE_ORDER)
            {
                _bIfUseAPI = _bIfEnableAPI && _vPRIVARAExtVersion.Validate(">=", "8.5.1.154");
            }
            else
            {
                _bIfUseAPI = _bIfEnableAPI && _vPRIVARAExtVersion.Validate(">=", "8.5.2.51");
            }
        }

        private string GetNodeValue(XmlNode xDoc, string sNodeName)
        {
            string strValue = string.Empty;

            // The XPath is relative to the given node. A missing child returns null, not an empty
            // string, and InnerText joins the text of all descendants.
            strValue = xDoc.SelectSingleNode(sNodeName)?.InnerText;

            return strValue;
        }
    }
}
