/*
 * Turns incoming XML into Business Central records through OData calls on the shared HTTP client:
 * customers, customer default dimensions and sales documents with their lines and comments.
 * CreateSalesOrder is the main path. It reads the header and lines, loads partner-level settings
 * and picks order, quote or invoice. It then creates the header, each line and its comments, the
 * document comments, and optionally releases and posts the document, recording warnings and status
 * entries. CreateOrUpdateCustomer merges customer, address and contact values through
 * PrepareCustomerJson and stores the new number in _sCustomerNum and _sCustomerCreationOrNot,
 * which the failure path of CreateSalesOrder reads to delete that customer again.
 * CheckCustomerExist resolves a customer number either directly or through a contact's company
 * name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using static Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin;


namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    /// Provides Export and Import functionality to/from Dynamics 365 Business Central.
    /// </summary>
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Builds one POST request per dimension node and sends them all in a single BatchRequest
        /// call; an empty node list still reaches BatchRequest, with no requests in it.
        /// </summary>
        private void AssignCustomerDefaultDimension(string sCustomerNo, List<XmlNode> lstDimensionNode)
        {
            string sSource = "AssignDimensionForCustomer()";
            LogMethodStarted(_sCLASS_NAME, sSource);

            var lstReq = new List<ChildBatchRequest>();
            lstDimensionNode.ForEach(xmlDimensionNode =>
            {
                var obj = PrepareDefaultDimensionJson(xmlDimensionNode);
                // The table-id field is fixed to 18 and No is set to the customer number after the
                // node is converted, so these overwrite any same-named values read from the XML.
                obj[FIELD_TABLE_ID] = 18;
                obj["No"] = sCustomerNo;
                lstReq.Add(new ChildBatchRequest(obj, WEBSERVICE_ODATA_PRIVARA_DEFAULT_DIMENSION, null, REQUEST_METHOD_POST));
            });
            BatchRequest(lstReq, false);

            LogMethodEnded(_sCLASS_NAME, sSource);
        }

        /// <summary>
        /// Each child element becomes a JSON property named after the element, with its text
        /// converted by GetValueByType to the type that DefaultDimension.FindType reports for that
        /// name. A later element with the same name overwrites an earlier one, and empty values are
        /// kept rather than skipped.
        /// </summary>
        public JObject PrepareDefaultDimensionJson(XmlNode xmlDimensionNode)
        {
            JObject jDimension = new JObject();
            DefaultDimension oDimensionDet = new DefaultDimension();
            foreach (XmlNode xmlChildNode in xmlDimensionNode)
            {
                var typeValue = GetValueByType(oDimensionDet.FindType(xmlChildNode.Name), xmlChildNode.InnerText);
                jDimension[xmlChildNode.Name] = typeValue;
            }

            return jDimension;
        }

        private string CreateOrUpdateCustomer(string sCustomerCriteria, XmlNode xmlCustomerNode, string sCustomerName)
        {
            const string sSource = "CreateOrUpdateCustomer()";
            LogMethodStarted(_sCLASS_NAME, sSource);

            // Both paths start with "//", so they search the whole owning document rather than
            // only below xmlCustomerNode, and they return the first Customer contact and address
            // found there.
            XmlNode xmlNodeCustomerContact = xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", XML_CUSTOMER_CONTACT));
            XmlNode xmlBuyFromAddress = xmlCustomerNode.SelectSingleNode(string.Format("//{0}/{1}", "Customer", "CustomerAddress"));

            // Precondition: the posting group child must exist and have text; a missing element
            // gives null through ?. and is rejected the same way as an empty one.
            if (string.IsNullOrEmpty(xmlCustomerNode[XML_CUSTOMER_POSTING_GROUP]?.InnerText))
            {
                throw new Exception(string.Format("{0} cannot be empty!", XML_CUSTOMER_POSTING_GROUP));
            }

            JObject jCustomer = new JObject();
            // Merge order is customer node, then address, then contact, so a property present in
            // more than one node takes the value from the last one merged.
            jCustomer = PrepareCustomerJson(xmlCustomerNode, jCustomer);
            if (xmlBuyFromAddress != null)
            {
                jCustomer = PrepareCustomerJson(xmlBuyFromAddress, jCustomer);
            }

            if (xmlNodeCustomerContact != null)
            {
                jCustomer = PrepareCustomerJson(xmlNodeCustomerContact, jCustomer);
            }

            // Set last, so the caller's name always wins; PrepareCustomerJson never writes "name"
            // itself because it redirects that element to the contact field.
            jCustomer["name"] = sCustomerName;

            var jCustomerBC = CreateOrder(jCustomer, WEBSERVICE_CUSTOMER_DETAIL, null, false);
            // The creation response must carry "number"; if it is absent the indexer yields null
            // and ToString throws.
            string sCustomerNum1 = jCustomerBC["number"].ToString();

            _WarningMessageList.Add(string.Format(MSG_WARNING_CUSTOMER_CREATED, sCustomerNum1));
            // These two fields let the catch block of CreateSalesOrder find and delete this
            // customer if the order created afterwards fails.
            _sCustomerCreationOrNot = "Yes";
            _sCustomerNum = jCustomerBC["number"].ToString();

            LogMethodEnded(_sCLASS_NAME, sSource);
            return sCustomerNum1;
        }

        /// <summary>
        /// Only leaf elements whose single child is a text node are copied. For example, an address
        /// element holding nested line elements has one child, but that child is not "#text", so it
        /// is skipped, and an empty element has no children at all. First- and last-name elements
        /// are always left out.
        /// </summary>
        private JObject PrepareCustomerJson(XmlNode xmlDataNode, JObject jCustomer)
        {
            foreach (XmlNode xmlChildNode in xmlDataNode)
            {
                if (xmlChildNode.ChildNodes.Count == 1 && xmlChildNode.FirstChild.Name == "#text" && xmlChildNode.Name != XML_FIRST_NAME && xmlChildNode.Name != XML_LAST_NAME)
                {
                    // A "name" element is written to the contact field, not to "name", which
                    // CreateOrUpdateCustomer sets from its own argument.
                    if (xmlChildNode.Name == "name")
                    {
                        var nameValue = GetValueByType("string", xmlChildNode.InnerText);
                        if (nameValue != string.Empty)
                        {
                            jCustomer[BSP_FIELD_CONTACT] = nameValue;
                        }
                    }
                    else
                    {
                        CustomerDetail oCustomerDetail = new CustomerDetail();
                        var typeValue = GetValueByType(oCustomerDetail.FindType(xmlChildNode.Name), xmlChildNode.InnerText);
                        // Values that convert to an empty string are not written, so a blank
                        // element does not clear a value set by a node merged earlier.
                        if (typeValue != string.Empty)
                        {
                            jCustomer[xmlChildNode.Name] = typeValue;
                        }
                    }
                }
            }

            return jCustomer;
        }

        /// <summary>
        /// Returns the number of the first matching customer, or null when nothing matches. Values
        /// pass through Str.ToURLString before they are placed in the filter. A request format
        /// other than the three handled cases leaves the filter empty, so the query runs without
        /// one.
        /// </summary>
        private string CheckCustomerExist(string sRequestFormat, string sFieldName, string sFiledValue, string sFieldName2, string sFiledValue2, string sType)
        {
            const string sSource = "CheckCustomerExist()";
            LogMethodStarted(_sCLASS_NAME, sSource);

            string sFilterString = string.Empty;

            switch (sRequestFormat)
            {
                case ODATA_FILTER_1_EQUAL:
                    // The single-equality format takes only the first field and value; the two
                    // other formats also take the second pair.
                    sFilterString = string.Format(sRequestFormat, sFieldName, Str.ToURLString(sFiledValue));
                    break;
                case ODATA_FILTER_2_EQUAL:
                    sFilterString = string.Format(sRequestFormat, sFieldName, Str.ToURLString(sFiledValue), sFieldName2, Str.ToURLString(sFiledValue2));
                    break;
                case ODATA_FILTER_1_EQUAL_AND_1_ENDSWITH:
                    sFilterString = string.Format(sRequestFormat, sFieldName, Str.ToURLString(sFiledValue), sFieldName2, Str.ToURLString(sFiledValue2));
                    break;
            }

            if (sType == "Customer")
            {
                var urlCus = string.Format(REQUEST_URL_COMMON, _sBaseUrl, XML_PARTNER_WORKFLOWCUSTOMERS, sFilterString);
                // The call blocks on Result, and the response goes through
                // CheckResponseAnyException before it is parsed.
                var returnStringCus = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, urlCus).Result;
                CheckResponseAnyException(returnStringCus);

                var jArrayCus = GetResponseJArrayValue(returnStringCus);
                if (jArrayCus.Count > 0)
                {
                    return jArrayCus[0]["number"].ToString();
                }
            }
            else
            {
                // For any type other than "Customer", contacts are matched first and then each
                // contact's company name is looked up as a customer name.
                var urlSeller = string.Format(REQUEST_URL_COMMON, _sBaseUrl, XML_PARTNER_CONTACTLIST, sFilterString);
                var returnStringSeller = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, urlSeller).Result;
                CheckResponseAnyException(returnStringSeller);

                var jArraySeller = GetResponseJArrayValue(returnStringSeller);
                if (jArraySeller.Count > 0)
                {
                    foreach (JToken jsArraySeller in jArraySeller)
                    {
                        // The company name is placed inside single quotes in a name-equality
                        // filter, so only customers whose name equals it exactly are found.
                        urlSeller = string.Format(REQUEST_URL_COMMON, _sBaseUrl, XML_PARTNER_WORKFLOWCUSTOMERS, string.Format("?$filter=name eq '{0}'", Str.ToURLString(jsArraySeller["companyName"].ToString())));
                        returnStringSeller = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, urlSeller).Result;
                        CheckResponseAnyException(returnStringSeller);

                        // Reassigning jArraySeller does not change the loop: foreach read the
                        // contact array once, so iteration continues over the contacts until one
                        // of them yields a customer.
                        jArraySeller = GetResponseJArrayValue(returnStringSeller);
                        if (jArraySeller.Count > 0)
                        {
                            return jArraySeller[0]["number"].ToString();
                        }
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sSource);
            return null;
        }

        /// <summary>
        /// Creates a sales order, quote or invoice from the request. The header is created first,
        /// because every line and comment needs its number. If any step throws, the catch block
        /// deletes the created header and, when allowed, the customer created in this run, then
        /// rethrows.
        /// </summary>
        private void CreateSalesOrder(XmlNode xmlRequest)
        {
            const string sSource = "CreateSalesOrder()";
            LogMethodStarted(_sCLASS_NAME, sSource);
            // Default line numbers run 10000, 20000, 30000 and so on, one step per XML line. A
            // line whose JSON already has lineNumber keeps it, but the counter still advances.
            int intLineNum = 10000;
            string sDocType = XML_SALES_ORDER_SUFFIX;
            string sSourceTemplateDoc = "Order";
            string sSourceTemplateAPIDocType = TRANSACTION_SALESORDER;
            // Read before the try block, so a request without a Transaction element or
            // TransactionType attribute throws here with nothing to clean up.
            string sTransactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            string bc_Serial_Num = string.Empty;
            string sASNType = string.Empty;
            bool bPostPosted = false;
            string sPostedInvNum = string.Empty;
            Dictionary<string, JArray> djBCLinesCodeUnitNo = new Dictionary<string, JArray>();
            JObject jBCResponse = new JObject();
            JObject jCommentResponse = new JObject();

            try
            {
                XmlNode xmlSalesOrder = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_SALESORDER));
                List<XmlNode> xmlOrderDetailsList = xmlRequest.SelectNodes(string.Format("//{0}/{1}", XML_SALESORDERLINES, XML_SO_DETAILS)).Cast<XmlNode>().ToList();
                XmlNodeList xmlNodeListCommentHeader = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_HEADER_SALES_COMMENTS));
                List<XmlNode> xmlListCommentHeader = xmlNodeListCommentHeader?.Cast<XmlNode>().ToList();

                // Nothing is created in BC before these checks, so failing them leaves nothing
                // behind.
                if (xmlOrderDetailsList.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }

                string sSellToCustomerNo = xmlSalesOrder["sellToCustomerNumber"]?.InnerText;

                if (string.IsNullOrEmpty(sSellToCustomerNo))
                {
                    throw new Exception(MESSAGE_ERROR_SELLTOCUSTOMER_IS_EMPTY);
                }

                // Spaces are removed and the text is upper-cased before comparing, so "sales
                // invoice" and "Sales Invoice" give the same result.
                if (sTransactionType.Replace(Str.WhiteSpace, string.Empty).ToUpper() == DOCUMENTTYPE_SALES_INVOICE)
                {
                    bPostPosted = true;
                }

                // Must run before the settings below are read, since each read passes
                // bPartnerLevel to choose partner-level values.
                GetPartnerLevelConfigSettings(sSellToCustomerNo, sTransactionType);
                bool bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                bool bCreatePoas = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_CREATEPOAS, false, bPartnerLevel);
                string sPriceVerification = _oConfigSettings.GetValue(FRAMEWORK_PARAM_PRICE_VERIFICATION, null, bPartnerLevel);
                string sJustfoodSalesWebService = _oConfigSettings.GetValue(FRAMEWORK_PARAM_JUSTFOOD_SALES_LINE_WEB_SERVC, null, bPartnerLevel);
                bool bRelSalesOrder = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_RELEASE_SALES_ORDER_ON_EXPORT, false, bPartnerLevel);
                bool bTriggerOnAfterInsert = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_TRIGGER_ON_AFTER_INSERT_PRIVARA_SALES_ORDER, false, bPartnerLevel);
                _bAddBillToAddressOnSalesHeaderAsCustomAddress = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ADD_BILL_TO_ADDRESS_FOR_SALES_HEADER, false, bPartnerLevel);
                bool bReleaseSatesInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_RELEASE_SALES_INVOICE_ON_EXPORT, false, bPartnerLevel);
                bool bPostSatesInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_POST_SALES_INVOICE_ON_EXPORT, false, bPartnerLevel);

                // The invoice check runs after the quote check, so a sales-invoice transaction
                // becomes an invoice even when quote creation is configured.
                if (bCreatePoas)
                {
                    sDocType = XML_SALES_QUOTE_SUFFIX;
                    sSourceTemplateDoc = XML_SALES_QUOTE_TYPE;
                    sSourceTemplateAPIDocType = XML_SALES_QUOTE_NAME;
                }

                if (bPostPosted)
                {
                    sDocType = XML_SALES_INVOICE_SUFFIX;
                    sSourceTemplateDoc = "Invoice";
                    sSourceTemplateAPIDocType = "Sales Invoice";
                }

                int intCSParseStatus = 0;
                if (!bPostPosted)
                {
                    // The duplicate purchase-order check is skipped for invoices.
                    CheckDuplicatePONum(xmlSalesOrder, bPartnerLevel);
                }

                if (intCSParseStatus == 0)
                {
                    // The ASN type is put on the header JSON before PrepareHeaderJson adds the
                    // other header fields.
                    sASNType = CheckASNType(xmlSalesOrder);
                    jBCResponse["ASNType"] = sASNType;
                }

                // The cross-reference check runs only when the recorded extension version meets
                // the minimum given here.
                if (_vPRIVARAExtVersion.Validate(">=", "8.5.0.33"))
                {
                    CheckItemCrossRef(xmlOrderDetailsList, "Customer", sSellToCustomerNo, sTransactionType, null);
                }

                PrepareHeaderJson(xmlSalesOrder, jBCResponse, sDocType, bPartnerLevel, sSourceTemplateDoc);
                // Once this number is set, the catch block knows a header exists and deletes it on
                // failure.
                bc_Serial_Num = CreateOrder(jBCResponse, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT, null, false)["number"].ToString();
                
                // Items are looked up and checked once for all lines before any line is posted, so
                // a missing item fails before any line exists.
                djBCLinesCodeUnitNo = SearchTxnLineItemFromBC(xmlOrderDetailsList, false);
                CheckAllItemsExist(xmlOrderDetailsList, djBCLinesCodeUnitNo, sPriceVerification);

                foreach (XmlNode xmlNodeLine in xmlOrderDetailsList)
                {
                    JObject jBCOrderItem = new JObject();
                    var type = GetNodeValue(xmlNodeLine, BSP_FIELD_ITEM_TYPE);

                    if (!string.IsNullOrEmpty(type))
                    {
                        if (type == XML_ITEM_TYPE_GLACCOUNT || type == XML_ITEM_TYPE_CHARGE_ITEM || type == "Item" || type == "Comment" || type == XML_ITEM_TYPE_RESOURCE || type == XML_ITEM_TYPE_FIXED_ASSET)
                        {
                            // If the lookup dictionary has no entry for this type, the indexer
                            // throws and the catch block removes the header.
                            PrepareLineJsonFor850(xmlNodeLine, jBCOrderItem, bPartnerLevel, djBCLinesCodeUnitNo[type]);
                            if (type == "Comment")
                            {
                                jBCOrderItem.Remove(BSP_FIELD_ITEM_TYPE);
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("Error:\u00A0Item type {0} does not exist in Dynamics 365 BC.", type));
                        }
                    }
                    else
                    {
                        // A line without a type is prepared as an Item line.
                        PrepareLineJsonFor850(xmlNodeLine, jBCOrderItem, bPartnerLevel, djBCLinesCodeUnitNo["Item"]);
                    }

                    jBCOrderItem["documentNumber"] = bc_Serial_Num;
                    jBCOrderItem[XML_DOCUMENT_TYPE] = sSourceTemplateDoc;

                    // With price verification configured, Item, Resource and untyped lines are
                    // posted without a unit price. G/L account, charge, comment and fixed-asset
                    // lines keep theirs.
                    if (!string.IsNullOrEmpty(sPriceVerification) && jBCOrderItem["unitPrice"] != null)
                    {
                        if (string.IsNullOrEmpty(type) || type == "Item" || type == XML_ITEM_TYPE_RESOURCE)
                        {
                            jBCOrderItem.Remove("unitPrice");
                        }
                    }

                    // The requested quantity and delivery date fields are removed before the line
                    // is posted. UpdateJustFoodUDF later receives the XML lines for non-invoice
                    // documents.
                    if (jBCOrderItem[XML_LINE_JF_REQUESTED_ORDER_QTY] != null)
                    {
                        jBCOrderItem.Remove(XML_LINE_JF_REQUESTED_ORDER_QTY);
                    }

                    if (jBCOrderItem[XML_LINE_JF_REQUESTED_DELIVERY_DATE] != null)
                    {
                        jBCOrderItem.Remove(XML_LINE_JF_REQUESTED_DELIVERY_DATE);
                    }

                    if (jBCOrderItem["lineNumber"] == null)
                    {
                        jBCOrderItem["lineNumber"] = intLineNum;
                    }

                    CreateOrder(jBCOrderItem, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES, xmlNodeLine, bPartnerLevel);

                    //Process item line level comment
                    XmlNodeList xmlNodelineComment = xmlNodeLine.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_COMMENTS));
                    // Line comments are posted after the line itself, using that line's final
                    // lineNumber.
                    List<XmlNode> xmlListdComment = xmlNodelineComment?.Cast<XmlNode>().ToList();
                    if (xmlListdComment != null && xmlListdComment.Count > 0)
                    {
                        CreateSalesComment(xmlListdComment, bc_Serial_Num, sSourceTemplateDoc, jBCOrderItem["lineNumber"].ToString());
                    }

                    intLineNum += 10000;
                }

                if (bTriggerOnAfterInsert)
                {
                    if (_vPRIVARAExtVersion.Validate(">=", "8.6.0.69"))
                    {
                        //Trigger oninsert for complete creation if header part is created earlier
                        JObject jTriggerOninsert = new JObject();
                        jTriggerOninsert["No"] = bc_Serial_Num;
                        jTriggerOninsert[XML_DOCUMENT_TYPE_NATIVE] = sSourceTemplateDoc;
                        CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_SALES, WEBSERVICE_ODATA_PROCEDURE_COMPLETE_CREATION, jTriggerOninsert);
                    }
                }

                //JF EXTENSION
                if (!bPostPosted)
                {
                    // Skipped for invoices, like the duplicate check.
                    UpdateJustFoodUDF(xmlOrderDetailsList, sJustfoodSalesWebService, sSourceTemplateDoc, bc_Serial_Num);
                }

                //Process document level comments
                if (xmlListCommentHeader != null && xmlListCommentHeader.Count > 0)
                {
                    // Document-level comments pass no line number and are posted after all lines.
                    CreateSalesComment(xmlListCommentHeader, bc_Serial_Num, sSourceTemplateDoc, null);
                }

                // The same release endpoint is used whether the order or the invoice flag is set.
                // A failed release does not throw; the response text is matched against known
                // failure shapes and each match adds a warning.
                if (bRelSalesOrder || bReleaseSatesInvoice)
                {
                    var content = new JObject { ["SODocNo"] = bc_Serial_Num };
                    var sReqUriSalesOrder = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, WEBSERVICE_ODATA_RELEASE_SALES_ORDER);
                    var sRespString = SendRequest(_HttpClient, content, REQUEST_METHOD_POST, sReqUriSalesOrder).Result;
                    if (sRespString.Contains("{\"error\":{\"code\":"))
                    {
                        // An OData error body is parsed only to take its message text.
                        var jsonResponse = JObject.Parse(sRespString);
                        _WarningMessageList.Add(string.Format("Failed to release salesorder {0} : {1}", bc_Serial_Num, jsonResponse[FIELD_ERROR]["message"].ToString()));
                    }
                    if (sRespString.Contains("System.Net.Http.HttpRequestException") || sRespString.Contains("System.Net.WebException"))
                    {
                        _WarningMessageList.Add(string.Format("Failed to release salesorder {0} : {1}", bc_Serial_Num, sRespString));
                    }
                    if (sRespString == "Unauthorized")
                    {
                        _WarningMessageList.Add(string.Format("Failed to release salesorder {0} : {1}", bc_Serial_Num, "Unauthorized, Please check the credential."));
                    }
                    if (sRespString.Contains("An invalid request URI was provided"))
                    {
                        _WarningMessageList.Add(string.Format("Failed to release salesorder {0} : {1}", bc_Serial_Num, sRespString));
                    }
                }

                if (bPostSatesInvoice)
                {
                    // The document is posted through a bound action keyed by document type and
                    // number. The posted invoice is then found by its pre-assigned number, taking
                    // the newest by creation time, and limited to one row.
                    string sFilter = string.Format("documentType='Invoice',number='{0}'", bc_Serial_Num);
                    CallODataV4BoundAction(WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT, sFilter, WEBSVC_ODATA_ACTION_POSTTOINV);

                    string sFilter1 = "?$filter=preAssigneNumber eq '" + bc_Serial_Num + "'";
                    string sFields = "&$select=number,preAssigneNumber";
                    string sFilter3 = "&$orderby=SystemCreatedAt desc";
                    string sFilter4 = "&$top=1";
                    // FirstOrDefault and ?. leave sPostedInvNum null when nothing is found, so no
                    // posted-invoice status is added below.
                    sPostedInvNum = GetReturnJArray(sFilter1 + sFields + sFilter3 + sFilter4, WEBSERVICE_POSTEDINVOICE).FirstOrDefault()?["number"]?.ToString();
                }

                // One warning block and one OK status are recorded for the created document, with
                // its number used as both identifiers.
                WriteDocWarningMessage(_WarningMessageList, sSourceTemplateAPIDocType, bc_Serial_Num.ToString(), bc_Serial_Num.ToString());
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sSourceTemplateAPIDocType, bc_Serial_Num.ToString(), bc_Serial_Num.ToString(), ""));

                if (!string.IsNullOrEmpty(sPostedInvNum))
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_PO_POSTED_SALES_INVOICE, sPostedInvNum, sPostedInvNum, ""));
                }
            }
            catch (Exception ex)
            {
                // bc_Serial_Num is empty when the failure happened before the header was created,
                // so only a header that actually exists is deleted.
                LogException(ex);
                if (!string.IsNullOrEmpty(bc_Serial_Num))
                {
                    // The header is addressed by the pair of document type and number, using the
                    // document type chosen before the failure.
                    var urlSalesQuoteDel = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT, "documentType='" + sSourceTemplateDoc + "', number='" + Str.ToURLString(bc_Serial_Num) + "'");
                    SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, urlSalesQuoteDel).GetAwaiter().GetResult();
                }

                // Settings are read again here because the flags read inside the try block are out
                // of scope.
                bool bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                bool bEnableCreation = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ENABLECUSTOMERCREATION, false, bPartnerLevel);
                // A customer is deleted only when this run created one and customer creation is
                // enabled in the settings.
                if (_sCustomerCreationOrNot == "Yes" & bEnableCreation == true)
                {
                    var urlCusDel = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_CUSTOMER_DETAIL, "number='" + Str.ToURLString(_sCustomerNum) + "'");
                    SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, urlCusDel).GetAwaiter().GetResult();
                }
                // throw; rethrows the original exception with its stack trace after cleanup.
                throw;
            }

            // Reached only on success, because the catch block always rethrows.
            LogMethodEnded(_sCLASS_NAME, sSource);
        }
    }
}
