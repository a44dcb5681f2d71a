/*
 * Turns an inbound XML order request into a sales order, sales quote, sales invoice or transfer
 * order in Business Central through its web API, and wraps calls to OData V4 bound and unbound
 * actions. CreateSalesOrderAPI reads partner-level settings and posts one header JSON with its
 * lines and comment lines nested. It may then delete and re-post the document to reconcile prices,
 * then patch the header, run a completion action, update line fields, release and post.
 * CreateConsignment850AsTransferOrder posts a transfer order, then patches extra header fields in
 * a batch and deletes the order if that patch fails. Both methods add to the shared
 * _WarningMessageList and _ResponseStatusList, log and rethrow failures, and need
 * GetCompanyIDForAPI to have set the API client and base URL first.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Xml;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Obdalia.Int.Pub.Log;
    using Obdalia.Int.Platform.BSPPlugin;
    using Obdalia.Int.Platform.PropertyMgr;
    using static Obdalia.Int.Platform.BSPDynamics365BC.Constants;
    using System.Web;
    using System.Transactions;
    using System.Net.Http.Headers;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using Microsoft.CSharp;

    /// <summary>
    /// Dynamics365 BC plugin
    /// </summary>
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        //-----------Start~850~PO----------------//
        /*---------CreateSalesOrderAPI----2022-08-05----Start--------------*/
        private void CreateSalesOrderAPI(XmlNode xmlRequest)
        {
            // The method name is used for start and end logging; LogMethodEnded is only reached on
            // success, because the catch block below rethrows.
            string sCurrentMethod = "CreateSalesOrderAPI()";
            LogMethodStarted(_sCLASS_NAME, sCurrentMethod);
            #region :: Local Variables :

            // Default line numbers start at 10000 and step by 10000 per XML line, so the first
            // three lines get 10000, 20000 and 30000 unless a line already carries its own
            // lineNumber.
            int iSONoSequence = 10000;
            // These three values describe a plain sales order; the quote and invoice branches
            // further down overwrite them before any JSON is built.
            string sDocumentNoSuffix = XML_SALES_ORDER_SUFFIX;
            string sDocumentType = "Order";
            string sDocumentTypeName = TRANSACTION_SALESORDER;
            // This is read before the try block, so a request without the transaction node or its
            // TransactionType attribute fails without going through the logging and customer
            // cleanup in the catch.
            string sXCBCTransactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            string sDocumentNo = string.Empty;
            bool isSalesInvoice = false;
            string sPostedInvoiceNum = string.Empty;

            // Filled by SearchTxnLineItemFromBC and keyed by item type ("Item", "Comment", G/L
            // account and so on); each line looks up the array for its own type.
            Dictionary<string, JArray> lineItemsInBC = new Dictionary<string, JArray>();
            JObject jCreateSalesOrder = new JObject();
            JArray jaSOLines = new JArray();
            // Header comments and every line's comments are collected into this one array and sent
            // with the header.
            JArray jCreateSalesCommentLine = new JArray();
            #endregion
            try
            {
                // The company ID and base API URL are resolved lazily, only when no base URL is
                // set yet.
                if (string.IsNullOrEmpty(_sBaseAPIURL))
                {
                    GetCompanyIDForAPI();
                }
                /* Get Header Node */
                XmlNode xmlHeaderNode = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_SALESORDER));
                // Only detail nodes under the sales-order-lines element count as lines; comment
                // nodes are gathered separately for the header.
                List<XmlNode> xmlLineNodes = xmlRequest.SelectNodes(string.Format("//{0}/{1}", XML_SALESORDERLINES, XML_SO_DETAILS)).Cast<XmlNode>().ToList();
                XmlNodeList xmlCommentNodes = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_HEADER_SALES_COMMENTS));
                List<XmlNode> xmlHeadCommentNodes = xmlCommentNodes?.Cast<XmlNode>().ToList();

                // An empty line list is rejected before any configuration lookup or web call takes
                // place.
                if (xmlLineNodes.Count == 0)
                {
                    throw new Exception(MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO);
                }
                // The sell-to customer number is the key used to load the partner-level
                // configuration below.
                string sCustomerNum = xmlHeaderNode["sellToCustomerNumber"].InnerText;//Instead of XML_CUSTOMER here we sending sell to customer

                // Spaces are stripped and the text is upper-cased before the comparison, so the
                // spacing and case of the attribute do not matter.
                if (sXCBCTransactionType.Replace(Str.WhiteSpace, string.Empty).ToUpper() == DOCUMENTTYPE_SALES_INVOICE)
                {
                    isSalesInvoice = true;
                }

                // Loads the partner's settings into _oConfigSettings; every read that passes
                // bIsPartnerLevelExist afterwards uses those partner values.
                GetPartnerLevelConfigSettings(sCustomerNum, sXCBCTransactionType);

                bool bIsPartnerLevelExist = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);

                bool bCreateSalesQuote = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_CREATEPOAS, false, bIsPartnerLevelExist);

                string sPriceVerification = _oConfigSettings.GetValue(FRAMEWORK_PARAM_PRICE_VERIFICATION, null, bIsPartnerLevelExist);

                string sJustFoodParameters = _oConfigSettings.GetValue(FRAMEWORK_PARAM_JUSTFOOD_SALES_LINE_WEB_SERVC, null, bIsPartnerLevelExist);

                bool bReleaseIfExport = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_RELEASE_SALES_ORDER_ON_EXPORT, false, bIsPartnerLevelExist);

                bool bTriggerCodeUnit = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_TRIGGER_ON_AFTER_INSERT_PRIVARA_SALES_ORDER, false, bIsPartnerLevelExist);

                // This is an instance field rather than a local, so it stays set for whichever
                // shared helper reads it while the header is built.
                _bAddBillToAddressOnSalesHeaderAsCustomAddress = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ADD_BILL_TO_ADDRESS_FOR_SALES_HEADER, false, bIsPartnerLevelExist);

                bool bReleaseIfSIExport = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_RELEASE_SALES_INVOICE_ON_EXPORT, false, bIsPartnerLevelExist);

                bool bPostSIExport = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_POST_SALES_INVOICE_ON_EXPORT, false, bIsPartnerLevelExist);

                if (bCreateSalesQuote)
                {
                    sDocumentNoSuffix = XML_SALES_QUOTE_SUFFIX;
                    sDocumentType = XML_SALES_QUOTE_TYPE;
                    sDocumentTypeName = XML_SALES_QUOTE_NAME;
                }
                // This check runs after the quote check, so an invoice transaction wins even when
                // quote creation is switched on.
                if (isSalesInvoice)
                {
                    sDocumentNoSuffix = XML_SALES_INVOICE_SUFFIX;
                    sDocumentType = "Invoice";
                    sDocumentTypeName = "Sales Invoice";
                }
                /* Check the duplicate PO number */

                bool isDuplicate = false;

                // Invoices skip the duplicate check, so isDuplicate stays false and an invoice
                // always gets an ASNType.
                if(!isSalesInvoice)
                {
                    isDuplicate=CheckDuplicatePONum(xmlHeaderNode, bIsPartnerLevelExist);
                }
                

                // The duplicate result only decides whether ASNType is added to the header JSON.
                if (!isDuplicate)
                {
                    string sASNType = CheckASNType(xmlHeaderNode);
                    jCreateSalesOrder["ASNType"] = sASNType;
                }

                // The item cross-reference check only runs when the extension version in
                // _vPRIVARAExtVersion is at least 8.5.0.33.
                if (_vPRIVARAExtVersion.Validate(">=", "8.5.0.33"))
                {
                    CheckItemCrossRef(xmlLineNodes, "Customer", sCustomerNum, sXCBCTransactionType);
                }

                PrepareHeaderJson(xmlHeaderNode, jCreateSalesOrder, sDocumentNoSuffix, bIsPartnerLevelExist, sDocumentType);
                if (xmlHeadCommentNodes != null && xmlHeadCommentNodes.Count > 0)
                {
                    PrepareSalesCommentJson(jCreateSalesCommentLine, xmlHeadCommentNodes, sDocumentType);
                }
                //Check the Item Number is missing or not
                if (xmlRequest.SelectNodes(String.Format("//{0}/{1}/{2}", XML_SALESORDERLINES, XML_SO_DETAILS, "number")).Cast<XmlNode>().ToList().Count == 0)
                {
                    throw new Exception("Item Code was missing.");
                }

                /* Item type  wise Batch call and search */
                lineItemsInBC = SearchTxnLineItemFromBC(xmlLineNodes);
                // Checks every XML line against the items found in BC; sPriceVerification is
                // passed along so the check can take the configured price option into account.
                CheckAllItemsExist(xmlLineNodes, lineItemsInBC, sPriceVerification);
                /* Build Create Order Line JSON object */
                foreach (XmlNode xmlLine in xmlLineNodes)
                {
                    JObject jCreateSOLine = new JObject();
                    jCreateSOLine[XML_DOCUMENT_TYPE] = sDocumentType;
                    string sItemType = GetNodeValue(xmlLine, BSP_FIELD_ITEM_TYPE);
                    if (!string.IsNullOrEmpty(sItemType))
                    {
                        // Only these six item types are accepted; any other non-empty type stops
                        // the whole document with an error.
                        if (sItemType == XML_ITEM_TYPE_GLACCOUNT || sItemType == XML_ITEM_TYPE_CHARGE_ITEM || sItemType == "Item" || sItemType == "Comment" || sItemType == XML_ITEM_TYPE_RESOURCE || sItemType == XML_ITEM_TYPE_FIXED_ASSET)
                        {
                            PrepareLineJsonFor850(xmlLine, jCreateSOLine, bIsPartnerLevelExist, lineItemsInBC[sItemType]);
                            if (sItemType == "Comment")
                            {
                                // Comment lines are built like other lines, but the item type
                                // field is then removed from their JSON.
                                jCreateSOLine.Remove(BSP_FIELD_ITEM_TYPE);
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("Error:\u00A0Item type {0} does not exist in Dynamics 365 BC.", sItemType));
                        }
                    }
                    else
                        PrepareLineJsonFor850(xmlLine, jCreateSOLine, bIsPartnerLevelExist, lineItemsInBC["Item"]);

                    // When a price verification option is set, the incoming unitPrice is dropped
                    // from Item, Resource and untyped lines, so the created line carries the price
                    // BC assigns; the incoming price is compared after creation.
                    if (!string.IsNullOrEmpty(sPriceVerification) && jCreateSOLine["unitPrice"] != null)
                    {
                        if (string.IsNullOrEmpty(sItemType) || sItemType == "Item" || sItemType == XML_ITEM_TYPE_RESOURCE)
                        {
                            jCreateSOLine.Remove("unitPrice");
                        }
                    }

                    if (_vPRIVARAExtVersion.Validate(">=", "8.5.1.196") && string.IsNullOrEmpty(sPriceVerification))
                    {
                        if (jCreateSOLine[XML_CROSS_REFERENCE_NUMBER] != null || jCreateSOLine[XML_ITEM_REF_NO_NATIVE] != null || jCreateSOLine[XML_LINE_UNIT_OF_MEASURE_CODE] != null)
                        {
                            if (string.IsNullOrEmpty(sItemType) || sItemType == "Item")
                            {
                                // decimal.Parse throws if the XML unitPrice is empty or not a
                                // number, which stops the whole document.
                                jCreateSOLine[XML_LINE_PRIVARA_EDI_PRICE] = decimal.Parse(GetNodeValue(xmlLine, "unitPrice").ToString());
                            }
                            else
                            {
                                jCreateSOLine[XML_LINE_PRIVARA_EDI_PRICE] = 0;
                            }
                        }
                        else
                        {
                            jCreateSOLine[XML_LINE_PRIVARA_EDI_PRICE] = 0;
                        }
                    }
                    /* Remove JF fileds from Sales Line, user Sales Line web service will be used if any of JF filed used */
                    if (jCreateSOLine[XML_LINE_JF_REQUESTED_ORDER_QTY] != null)
                    {
                        jCreateSOLine.Remove(XML_LINE_JF_REQUESTED_ORDER_QTY);
                    }
                    if (jCreateSOLine[XML_LINE_JF_REQUESTED_DELIVERY_DATE] != null)
                    {
                        jCreateSOLine.Remove(XML_LINE_JF_REQUESTED_DELIVERY_DATE);
                    }
                    // The default number is written to both the JSON line and the XML line, so
                    // that after creation each XML line can be matched back to its created line by
                    // lineNumber and number. For example, a third line without a number gets 30000
                    // in both.
                    if (jCreateSOLine["lineNumber"] == null)
                    {
                        jCreateSOLine["lineNumber"] = iSONoSequence;
                    }
                    if (string.IsNullOrEmpty(GetNodeValue(xmlLine, "lineNumber")))
                    {
                        CreateChildNode(xmlLine, "lineNumber", iSONoSequence.ToString());
                    }
                    jaSOLines.Add(jCreateSOLine);
                    XmlNodeList xmlLineCommentNodes = xmlLine.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_COMMENTS));
                    List<XmlNode> xmlLineCommentsNode = xmlLineCommentNodes?.Cast<XmlNode>().ToList();
                    if (xmlLineCommentsNode != null && xmlLineCommentsNode.Count > 0)
                    {
                        // Line comments are tied to their sales line through that line's final
                        // lineNumber, which may be the default number set just above.
                        PrepareSalesCommentJson(jCreateSalesCommentLine, xmlLineCommentsNode, sDocumentType, jCreateSOLine["lineNumber"].ToString());
                    }
                    // The counter advances for every line, even one that brought its own number,
                    // so default numbers stay tied to position.
                    iSONoSequence = iSONoSequence + 10000;
                }
                jCreateSalesOrder[WEBSERVICE_API_SALES_ORDER_LINES] = jaSOLines;
                if (jCreateSalesCommentLine != null && jCreateSalesCommentLine.Count() > 0)
                {
                    jCreateSalesOrder[WEBSERVICE_API_SALES_COMMENT_LINES] = jCreateSalesCommentLine;
                }
                // One POST creates the header, lines and comments; the $expand makes the response
                // include the created lines with the prices BC assigned to them.
                string sResultIn = SendRequest(_HttpAPIClient, jCreateSalesOrder, REQUEST_METHOD_POST, _sBaseAPIURL + "salesOrders?$expand=salesOrderLines").Result;
                CheckResponseAnyException(sResultIn);
                JObject jCreateSalesOrderRetVal = JObject.Parse(sResultIn);

                // Every follow-up step that updates this document runs only when the response
                // returns a document number.
                if (jCreateSalesOrderRetVal["number"] != null)
                {
                    sDocumentNo = jCreateSalesOrderRetVal["number"].ToString();
                    string sDocId = jCreateSalesOrderRetVal["id"].ToString();
                    string sFilter = string.Empty;
                    JToken jOData = null;
                    // For any price verification option other than assigning the BC price, the
                    // document is created once to learn BC's prices, deleted, and created again
                    // with the reconciled line values.
                    if (!string.IsNullOrEmpty(sPriceVerification) && sPriceVerification != PRICE_OPTION_ASSIGN_D365BC_PRICE)
                    {
                        string sServicURL = bCreateSalesQuote ? WEBSERVICE_API_SALES_QUOTE_ENTITY : WEBSERVICE_API_SALES_ORDER_ENTITY;
                        if (isSalesInvoice)
                        {
                            sServicURL = WEBSERVICE_API_SALES_INVOICE_ENTITY;
                        }
                        // The entity set name is built from the document kind, and the document id
                        // goes in parentheses; the given path segment is removed from the base URL
                        // first.
                        string sDeleteSORetValue = _sBaseAPIURL.Replace("/AllaDex/PRIVARA", string.Empty) + sServicURL + "s(" + sDocId + ")"; ;
                        CheckResponseAnyException(SendRequest(_HttpAPIClient, null, REQUEST_METHOD_DELETE, sDeleteSORetValue).Result);
                        foreach (XmlNode xmlLineNode in xmlLineNodes)
                        {
                            // The created and outgoing lines are matched on item number and on
                            // lineNumber normalised through int.Parse, so an XML value such as
                            // "010000" still matches "10000".
                            JObject jCreatedOrderLine = ((JArray)jCreateSalesOrderRetVal[WEBSERVICE_API_SALES_ORDER_LINES]).Where(line => ((string)line["lineNumber"]) == int.Parse(GetNodeValue(xmlLineNode, "lineNumber")).ToString() && ((string)line["number"]) == GetNodeValue(xmlLineNode, "number")).FirstOrDefault() as JObject;
                            JObject jFinalOrderLine = ((JArray)jCreateSalesOrder[WEBSERVICE_API_SALES_ORDER_LINES]).Where(line => ((string)line["lineNumber"]) == int.Parse(GetNodeValue(xmlLineNode, "lineNumber")).ToString() && ((string)line["number"]) == GetNodeValue(xmlLineNode, "number")).FirstOrDefault() as JObject;
                           

                            if (_vPRIVARAExtVersion.Validate(">=", "8.5.1.196"))
                            {
                                // A line without an item type gets EDI price 0 and skips the price
                                // check.
                                if (jFinalOrderLine[BSP_FIELD_ITEM_TYPE] == null)  // Just Food and PRIVARA version compatibility - Just Food CS sent Item Type as Blank by default for each line
                                {
                                    jFinalOrderLine[XML_LINE_PRIVARA_EDI_PRICE] = 0;
                                }
                                else
                                {
                                    if (jFinalOrderLine[BSP_FIELD_ITEM_TYPE].ToString() == "Item" || jFinalOrderLine[BSP_FIELD_ITEM_TYPE].ToString() == XML_ITEM_TYPE_RESOURCE)
                                    {
                                        // CheckUnitPrice receives the created line holding BC's
                                        // price, the XML line and the outgoing line it may adjust
                                        // before the second POST.
                                        CheckUnitPrice(jCreatedOrderLine, xmlLineNode, bIsPartnerLevelExist, jFinalOrderLine);
                                        if (jFinalOrderLine[XML_CROSS_REFERENCE_NUMBER] != null || jFinalOrderLine[XML_ITEM_REF_NO_NATIVE] != null || jFinalOrderLine[XML_LINE_UNIT_OF_MEASURE_CODE] != null)
                                        {
                                            jFinalOrderLine[XML_LINE_PRIVARA_EDI_PRICE] = decimal.Parse(GetNodeValue(xmlLineNode, "unitPrice").ToString());
                                        }
                                        else
                                        {
                                            jFinalOrderLine[XML_LINE_PRIVARA_EDI_PRICE] = 0;
                                        }
                                    }
                                    else
                                    {
                                        if (jFinalOrderLine[XML_CROSS_REFERENCE_NUMBER] != null || jFinalOrderLine[XML_ITEM_REF_NO_NATIVE] != null || jFinalOrderLine[XML_LINE_UNIT_OF_MEASURE_CODE] != null)
                                        {
                                            jFinalOrderLine[XML_LINE_PRIVARA_EDI_PRICE] = decimal.Parse(GetNodeValue(xmlLineNode, "unitPrice").ToString());
                                        }
                                        else
                                        {
                                            jFinalOrderLine[XML_LINE_PRIVARA_EDI_PRICE] = 0;
                                        }
                                    }
                                    // With the warn option, the EDI price is always reset to 0,
                                    // whatever the branches above set.
                                    if (sPriceVerification == PRICE_OPTION_ASSIGN_D365BC_PRICE_WITH_WARN)
                                    {
                                        jFinalOrderLine[XML_LINE_PRIVARA_EDI_PRICE] = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Below that version no EDI price is set; only Item and Resource
                                // lines go through CheckUnitPrice.
                                if (jFinalOrderLine[BSP_FIELD_ITEM_TYPE] != null)
                                {
                                    if (jFinalOrderLine[BSP_FIELD_ITEM_TYPE].ToString() == "Item" || jFinalOrderLine[BSP_FIELD_ITEM_TYPE].ToString() == XML_ITEM_TYPE_RESOURCE)
                                    {
                                        CheckUnitPrice(jCreatedOrderLine, xmlLineNode, bIsPartnerLevelExist, jFinalOrderLine);

                                    }
                                }
                            }
                        }
                        // The number from the first creation is reused, so the re-created document
                        // keeps the same number.
                        if (jCreateSalesOrder["number"] == null)
                        {
                            jCreateSalesOrder["number"] = sDocumentNo;
                        }
                        // The second POST sends the same header and comments with the reconciled
                        // lines and updates sDocumentNo from its response.
                        sResultIn = SendRequest(_HttpAPIClient, jCreateSalesOrder, REQUEST_METHOD_POST, _sBaseAPIURL + "salesOrders?$expand=salesOrderLines").Result;
                        CheckResponseAnyException(sResultIn);
                        jCreateSalesOrderRetVal = JObject.Parse(sResultIn);
                        if (jCreateSalesOrderRetVal["number"] != null)
                        {
                            sDocumentNo = jCreateSalesOrderRetVal["number"].ToString();
                        }
                    }

                    // The document type is re-derived from the suffix, so the quote, order or
                    // invoice choice made earlier is what the header lookup and update use.
                    switch (sDocumentNoSuffix)
                    {
                        case XML_SALES_QUOTE_SUFFIX:
                            sDocumentType = XML_SALES_QUOTE_TYPE;
                            break;

                        case XML_SALES_ORDER_SUFFIX:
                            sDocumentType = "Order";
                            break;

                        case XML_SALES_INVOICE_SUFFIX:
                            sDocumentType = "Invoice";
                            break;
                    }
                    /* Get Salesorder and update Json */
                    sFilter = "PRIVARASalesDocument?$filter=documentType eq '" + sDocumentType + "' and number eq '" + Str.ToURLString(sDocumentNo) + "'";
                    jOData = GetReturnJTokenByEntry(null, sFilter);
                    string sUpdateSalesHeaderURL = string.Format(WEBSERVICE_UPDATE_SALES_HEADER_FOR_860, sDocumentType, Str.ToURLString(sDocumentNo));
                    // Lines and comments are removed, so the update sends only the header fields,
                    // guarded by the ETag read just above.
                    jCreateSalesOrder.Remove(WEBSERVICE_API_SALES_ORDER_LINES);
                    jCreateSalesOrder.Remove(WEBSERVICE_API_SALES_COMMENT_LINES);
                    UpdateOrder(jCreateSalesOrder, sUpdateSalesHeaderURL, jOData[XML_PO_ODATA_ETAG].ToString());
                }
                if (bTriggerCodeUnit && _vPRIVARAExtVersion.Validate(">=", "8.6.0.69"))
                {
                    JObject jPrimaryMapRulesParamObj = new JObject();
                    
                        jPrimaryMapRulesParamObj["No"] = sDocumentNo;
                        jPrimaryMapRulesParamObj[XML_DOCUMENT_TYPE_NATIVE] = sDocumentType;
                        CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_SALES, WEBSERVICE_ODATA_PROCEDURE_COMPLETE_CREATION, jPrimaryMapRulesParamObj, null);
                }

                /* JustFood: Start */
                /* Regular SO - No or SQ - No */
                if (!isSalesInvoice)
                {
                    // Invoices skip the line field update; orders and quotes pass their lines, the
                    // configured field list, the type and the number.
                    UpdateJustFoodUDF(xmlLineNodes, sJustFoodParameters, sDocumentType, sDocumentNo);

                }
                /* JustFood: End */
                if (bReleaseIfExport || bReleaseIfSIExport)
                {
                    JObject jOrderRelease = new JObject();
                    jOrderRelease["SODocNo"] = sDocumentNo;
                    string url = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, WEBSERVICE_ODATA_RELEASE_SALES_ORDER);
                    string retValue = SendRequest(_HttpClient, jOrderRelease, REQUEST_METHOD_POST, url).Result;
                    if (retValue.Contains("{\"error\":{\"code\":"))
                    {
                        JObject joODataResult = JObject.Parse(retValue);
                        _WarningMessageList.Add(String.Format("Failed to release salesorder {0} : {1}", sDocumentNo, joODataResult[FIELD_ERROR]["message"].ToString()));
                    }
                    if (retValue.Contains("System.Net.Http.HttpRequestException") || retValue.Contains("System.Net.WebException"))
                    {
                        _WarningMessageList.Add(String.Format("Failed to release salesorder {0} : {1}", sDocumentNo, retValue));
                    }
                    if (retValue == "Unauthorized")
                    {
                        _WarningMessageList.Add(String.Format("Failed to release salesorder {0} : {1}", sDocumentNo, "Unauthorized, Please check the credential."));
                    }
                    if (retValue.Contains("An invalid request URI was provided"))
                    {
                        _WarningMessageList.Add(String.Format("Failed to release salesorder {0} : {1}", sDocumentNo, retValue));
                    }
                }
                if (bPostSIExport)
                {
                    // The posting action is bound to the invoice by its type and number key;
                    // afterwards the newest posted invoice whose preAssigneNumber equals the draft
                    // number is fetched to report the posted number.
                    string sAdditionalParam = string.Format("documentType='Invoice',number='{0}'", sDocumentNo);
                    string sActionURL = WEBSVC_ODATA_ACTION_POSTTOINV;
                    CallODataV4BoundAction("PRIVARASalesDocument", sAdditionalParam, sActionURL);
                    string sFilterPostedInv = "?$filter=preAssigneNumber eq '" + sDocumentNo + "'";
                    string sPostedSelect = "&$select=number,preAssigneNumber";
                    string sOrderBy = "&$orderby=SystemCreatedAt desc";
                    string sTop = "&$top=1";
                    sPostedInvoiceNum = GetReturnJArray(sFilterPostedInv + sPostedSelect + sOrderBy + sTop, WEBSERVICE_POSTEDINVOICE).FirstOrDefault()["number"]?.ToString();
                }

                // Collected warnings are written against the document before the OK status is
                // recorded; a posted invoice number adds a second OK status.
                WriteDocWarningMessage(_WarningMessageList, sDocumentTypeName, sDocumentNo.ToString(), sDocumentNo.ToString());
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sDocumentTypeName, sDocumentNo.ToString(), sDocumentNo.ToString(), ""));
                if (!string.IsNullOrEmpty(sPostedInvoiceNum))
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, XML_PO_POSTED_SALES_INVOICE, sPostedInvoiceNum.ToString(), sPostedInvoiceNum.ToString(), ""));
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Settings are read again because the try block's locals are out of scope here.
                bool bIsPartnerLevelExist = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                bool bCreateCustomer = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ENABLECUSTOMERCREATION, false, bIsPartnerLevelExist);
                // If a customer was created during this request and creation is enabled, that
                // customer is deleted before the exception is rethrown; the sales document itself
                // is not removed here.
                if (_sCustomerCreationOrNot == "Yes" & bCreateCustomer)
                {
                    string sPURLRetVal = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_CUSTOMER_DETAIL, "number='" + Str.ToURLString(_sCustomerNum) + "'");
                    SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sPURLRetVal).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sCurrentMethod);

        }


        /*---------CreateSalesOrderAPI----2022-08-05----End--------------*/

        /*---------Create PO Service 940  to Transfer Order API----2022-08-06----Start---*/
        private void CreateConsignment850AsTransferOrder(XmlNode xmlRequest)
        {
            string sCurrentMethod = "CreateConsignment850AsTransferOrder()";
            LogMethodStarted(_sCLASS_NAME, sCurrentMethod);
            #region :: Local Variables :
            // Like the sales path, this is read before the try block and outside its catch.
            string sXCBCTransactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            string sDocumentType = "Transfer Order";
            string sDocumentNo = string.Empty;
            JObject jCreateTransferOrder = new JObject();
            JArray jCreatingLine = new JArray();
            #endregion
            try
            {
                // Here the company lookup is triggered by a missing API client rather than a
                // missing base URL.
                if (_HttpAPIClient == null)
                {
                    GetCompanyIDForAPI();
                }
                XmlNode xmlHeaderNode = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_HEADER));
                List<XmlNode> xmlLineNodes = xmlRequest.SelectNodes(string.Format("//{0}/{1}", XML_PURCHASE_ORDER_LINES, XML_PO_LINE)).Cast<XmlNode>().ToList();

                // The null-conditional read lets a request without a sell-to customer skip the
                // partner settings, so the global values are used.
                string sCustomerNum = xmlHeaderNode["sellToCustomerNumber"]?.InnerText;
                if (!string.IsNullOrEmpty(sCustomerNum))
                {
                    GetPartnerLevelConfigSettings(sCustomerNum, sXCBCTransactionType);
                }
                bool bIsPartnerLevelExist = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                bool bReleaseIfExport = _oConfigSettings.GetBoolValue(FRAMEWORK_PARM_RELEASE_SALES_ORDER_ON_EXPORT, false, bIsPartnerLevelExist);
                // The header is built under the transfer order transaction name with an empty
                // document type.
                PrepareHeaderJson(xmlHeaderNode, jCreateTransferOrder, TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER, bIsPartnerLevelExist, "");

                // Lines are optional unless release on export is configured; in that case an order
                // without lines is rejected before anything is posted.
                if (xmlLineNodes != null && xmlLineNodes.Any())
                {
                    // Unlike the sales path, the cross-reference check here has no version gate.
                    CheckItemCrossRef(xmlLineNodes, "Customer", sCustomerNum, TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER);
                    xmlLineNodes.ForEach(xmlLineNode =>
                    {
                        JObject jCreateSOLine = new JObject();
                        PrepareLineJson(xmlLineNode, jCreateSOLine, TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER);
                        jCreatingLine.Add(jCreateSOLine);
                    });
                    jCreateTransferOrder[WEBSERVICE_API_TRANSFER_ORDER_LINE] = jCreatingLine;
                }
                else if (bReleaseIfExport)
                {
                    throw new Exception(MSG_ERROR_LINE_REQUIRED_FOR_TRANSFER_ORDER_RELEASE);
                }

                // The $expand returns the created lines, and the response also supplies the number
                // and ETag used by the follow-up patch.
                string sResult = SendRequest(_HttpAPIClient, jCreateTransferOrder, REQUEST_METHOD_POST, _sBaseAPIURL + "transferOrders?$expand=transferOrderLines").Result;
                CheckResponseAnyException(sResult);
                JObject jCreateTransferOrderRetVal = JObject.Parse(sResult);
                if (jCreateTransferOrderRetVal["number"] != null)
                {
                    sDocumentNo = jCreateTransferOrderRetVal["number"].ToString();
                }
                if (_vPRIVARAExtVersion.Validate(">=", "8.11.0.26"))
                {
                    if (!string.IsNullOrEmpty(sDocumentNo))
                    {
                        if (jCreateTransferOrder["shipment_Date"] != null || jCreateTransferOrder["receipt_Date"] != null || jCreateTransferOrder["department_Code"] != null || jCreateTransferOrder["customer_Group_Code"] != null)
                        {
                            List<ChildBatchRequest> lPatch = new List<ChildBatchRequest>();
                            JObject jPatchRequest = new JObject();
                            string sODataPatchURL = "transferOrders(number = '{0}')";
                            if (jCreateTransferOrder["shipment_Date"] != null)
                            {
                                jPatchRequest[FIELD_SHIPMENT_DATE] = jCreateTransferOrder["shipment_Date"].ToString();
                            }
                            if (jCreateTransferOrder["receipt_Date"] != null)
                            {
                                jPatchRequest["receiptDate"] = jCreateTransferOrder["receipt_Date"].ToString();
                            }
                            if (jCreateTransferOrder["department_Code"] != null)
                            {
                                jPatchRequest["shortcutDimension1Code"] = jCreateTransferOrder["department_Code"].ToString();
                            }
                            if (jCreateTransferOrder["customer_Group_Code"] != null)
                            {
                                jPatchRequest["shortcutDimension2Code"] = jCreateTransferOrder["customer_Group_Code"].ToString();
                            }
                            // The patch targets the order by its number and carries the ETag from
                            // the create response.
                            lPatch.Add(new ChildBatchRequest(jPatchRequest, string.Format(sODataPatchURL, sDocumentNo), jCreateTransferOrderRetVal[XML_PO_ODATA_ETAG].Value<string>(), REQUEST_METHOD_PATCH));
                            try
                            {
                                BatchRequest(lPatch, true);
                            }
                            catch (Exception ex)
                            {
                                // If the patch fails, the just-created transfer order is deleted
                                // by the same key and the error is rethrown, so no half-updated
                                // order is left.
                                List<ChildBatchRequest> lDelete = new List<ChildBatchRequest>();
                                lDelete.Add(new ChildBatchRequest(null, string.Format(sODataPatchURL, sDocumentNo), null, REQUEST_METHOD_DELETE));
                                BatchRequest(lDelete, true);
                                throw ex;
                            }
                        }
                    }
                }
                // A release failure is logged as a warning and written against the document, but
                // the method still goes on to report success.
                if (bReleaseIfExport)
                {
                    JObject jOrderRelease = new JObject();
                    jOrderRelease["No"] = sDocumentNo;
                    try
                    {
                        CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_TRANSFER, WEBSERVICE_ODATA_PROCEDURE_RELEASE, jOrderRelease);
                    }
                    catch (Exception ex)
                    {
                        _WarningMessageList.Add(String.Format("Failed to release Transfer Order No. {0}: {1}", sDocumentNo, ex.Message));
                        WriteDocWarningMessage(_WarningMessageList, sDocumentType, sDocumentNo.ToString(), sDocumentNo.ToString());
                    }
                }
                // The OK status is added even when release failed, because that failure is only a
                // warning.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sDocumentType, sDocumentNo, sDocumentNo, ""));
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sCurrentMethod);
        }

        /*---------Create PO Service 940  to Transfer Order API----2022-08-06----End--------*/

        //-----------End~850~PO----------------//

        //------------5-Aug-2022---Start---------//

        /*--------CallODataV4UnboundAction----2022-08-05----Start----*/
        private JObject CallODataV4UnboundAction(string sCodeUnitSvc, string sProcedureAction, JObject jReq = null, JArray jArrReq = null)
        {
            // Input can be given as an object or as an array; when jReq is set, jArrReq is
            // ignored.
            string sCurrentMethod = "CallODataV4UnboundAction()";
            LogMethodStarted(_sCLASS_NAME, sCurrentMethod);
            JObject jRetValue;
            JObject jActionInput = new JObject();
            // The payload is sent as a serialized JSON string inside an "input" property, not as
            // nested JSON.
            jActionInput["input"] = ((jReq != null) ? jReq.ToString() : jArrReq.ToString());
            try
            {
                // _bIfUseAPI decides whether the API client or the standard OData client sends the
                // call.
                HttpClient oHttpClient = _bIfUseAPI ? _HttpAPIClient : _HttpClient;
                // The URL is built from the OData V4 base, the codeunit service, the procedure
                // name and the URL-encoded company name.
                string sActionUrl = string.Format(REQUEST_CALL_UNBOUND_ACTION, _sBaseODataV4Url, sCodeUnitSvc, sProcedureAction, Str.ToURLString(_sBCCompanyName));
                string sActionResult = SendRequest(oHttpClient, jActionInput, REQUEST_METHOD_POST, sActionUrl).GetAwaiter().GetResult();
                CheckResponseAnyException(sActionResult);
                jRetValue = JObject.Parse(sActionResult);
                // When the "value" token has children, it is parsed again as a JSON object and
                // returned in place of the wrapper; otherwise the whole response object is
                // returned.
                if (jRetValue["value"].Any())
                {
                    jRetValue = JObject.Parse(jRetValue["value"].ToString()); // This response is sent by code unit function, it adds the extra value tag which needs to remove.
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sCurrentMethod);
            return jRetValue;

        }
        /*---------CallODataV4UnboundAction----2022-08-05----End--------------*/

        /*---------CallODataV4BoundAction----2022-08-06----Start--------*/
        private void CallODataV4BoundAction(string sPageSvc, string sODataKey, string sProcedureAction)
        {
            string sCurrentMethod = "CallODataV4BoundAction()";
            LogMethodStarted(_sCLASS_NAME, sCurrentMethod);
            try
            {
                // The URL is built from the base URL, the page service, the key string (such as
                // documentType='Invoice',number='...') and the action name.
                string sActionUrl = string.Format(REQUEST_CALL_BOUND_ACTION, _sBaseUrl, sPageSvc, sODataKey, sProcedureAction);
                // The action is posted with an empty JSON body; the response is only checked for
                // errors and nothing is returned.
                string sActionResult = SendRequest(_HttpClient, new JObject(), REQUEST_METHOD_POST, sActionUrl).GetAwaiter().GetResult();
                CheckResponseAnyException(sActionResult);
            }
            catch
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sCurrentMethod);
        }
        /*---------CallODataV4BoundAction----2022-08-06----End--------------*/

        //-------------5-Aug-2022---End---------//
    }

}
