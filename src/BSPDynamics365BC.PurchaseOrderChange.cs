/*
 * Replaces the lines of an existing sales document when a purchase order change (860) arrives,
 * turns XML line elements into JSON for the web service, and finds the sales order header an 860
 * refers to. ReplaceLineFor860 first has ClearLineFor860 delete every stored line of the document,
 * then builds each new line with SetItemType and PrepareLineJson and posts it. PrepareLineJson
 * picks a field-type lookup by transaction type and converts each chosen XML field through
 * GetValueByType. CheckOrderExistFor860 queries orders and quotes by PO number, matches them in
 * memory, and throws when nothing matches. The shared _bIfUseAPI flag decides whether requests are
 * collected into one batch or sent one at a time through OData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Xml;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPPlugin.BSPBasePlugin
    {
        #region Replace Line
        // for txn of 860, the lines in web service are all new, so delete old data in web service firstly in this function
        void ReplaceLineFor860(List<XmlNode> lstLineNode, string sDocumentNo, string sDocumentType, string sTxnType)
        {
            const string c_sACTION = "ReplaceLineFor860()";
            LogMethodStarted(_sCLASS_NAME, c_sACTION);

            // Old lines are removed before any new line is built. In API mode the delete batch is
            // sent inside this call, so it goes out before the post batch below, and an exception
            // here stops any new line from being posted.
            ClearLineFor860(sDocumentNo, sDocumentType);

            // Fallback numbering starts at 10000 and advances by 10000 only for lines that arrive
            // without a lineNumber. Three unnumbered lines get 10000, 20000 and 30000. A line that
            // brings its own number does not move the counter, so its number can equal a generated
            // one.
            int lineNumber = 10000;

            List<ChildBatchRequest> lstChildBatchRequest860 = new List<ChildBatchRequest>();

            foreach (XmlNode xmlLineNode in lstLineNode)
            {
                JObject jLine = new JObject();

                // SetItemType runs first, so PrepareLineJson can overwrite any key it set if the
                // XML line has a field of the same name.
                SetItemType(jLine, xmlLineNode, sTxnType, sDocumentNo, false, false);
                PrepareLineJson(xmlLineNode, jLine, sTxnType);

                // The document type is assigned after field mapping, so it overrides any value of
                // that name taken from the XML.
                jLine[XML_DOCUMENT_TYPE] = sDocumentType;

                // A line whose item type is "Comment" is sent without the item type key at all.
                if (jLine[BSP_FIELD_ITEM_TYPE] != null && jLine[BSP_FIELD_ITEM_TYPE].ToString() == "Comment")
                {
                    jLine.Remove(BSP_FIELD_ITEM_TYPE);
                }

                // Covers both a missing key and one that is present but empty.
                if (jLine["lineNumber"] == null || string.IsNullOrEmpty(jLine["lineNumber"]?.ToString()))
                {
                    jLine["lineNumber"] = lineNumber;
                    lineNumber = lineNumber + 10000;
                }

                // In API mode each line is queued and all of them are posted in one batch after
                // the loop; otherwise each line is created immediately through the OData lines
                // endpoint.
                if (_bIfUseAPI)
                {
                    lstChildBatchRequest860.Add(new ChildBatchRequest(jLine, WEBSERVICE_API_SALES_ORDER_LINES, null, REQUEST_METHOD_POST));
                }
                else
                {
                    CreateOrder(jLine, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES, null, false);
                }
            }

            if (_bIfUseAPI)
            {
                BatchRequest(lstChildBatchRequest860);
            }

            LogMethodEnded(_sCLASS_NAME, c_sACTION);
        }
        #endregion

        #region Prepare Line
        /// <summary>
        /// lstFieldInfo is read only in the purchase credit memo branch, where Where is called on
        /// it, so callers using that transaction type must pass a non-null list. For a transaction
        /// type that matches no branch, jLine is left unchanged.
        /// </summary>
        void PrepareLineJson(XmlNode xmlLineNode, JObject jLine, string sTxnType, List<FieldInfo> lstFieldInfo = null)
        {
            const string c_sACTION = "PrepareLineJson()";
            LogMethodStarted(_sCLASS_NAME, c_sACTION);

            TxnPurchaseLine txnPurLine = new TxnPurchaseLine();
            TxnSalesLine txnSalesLine = new TxnSalesLine();

            // The Advance Ship Notice test matches on a prefix, so any type name that starts with
            // it takes this branch; every other test needs an exact match.
            if (sTxnType == XML_POSTED_PURCHASE_INVOICE || sTxnType == XML_PURCHASE_INVOICE || sTxnType == "Purchase Order Acknowledgement" || sTxnType.StartsWith("Advance Ship Notice") || sTxnType == XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE)
            {
                foreach (XmlNode xmlFieldNode in xmlLineNode)
                {
                    // Only elements with at most one child node are mapped, which covers plain
                    // text values and empty elements; elements with more nested content are
                    // skipped.
                    if (xmlFieldNode.ChildNodes.Count <= 1)
                    {
                        if (xmlFieldNode.Name == XML_PO_LINE_PRIVARA_QTY_STATUS)
                        {
                            // The value is parsed as a decimal and cast to int, which truncates:
                            // "2.0" becomes 2 and "2.7" becomes 2. Text that is not numeric
                            // throws.
                            int iTRCQtyStatus = (int)decimal.Parse(xmlFieldNode.InnerText);
                            jLine[xmlFieldNode.Name] = iTRCQtyStatus;
                        }
                        else
                        {
                            // For advance ship notices, quantity and tare are never copied from
                            // the XML into the line.
                            if (sTxnType.StartsWith("Advance Ship Notice"))
                            {
                                //jLine["quantity"] should be received from PO. or AOS should set <line.quantity> tags here.
                                if (!xmlFieldNode.Name.Equals("quantity") && !xmlFieldNode.Name.Equals(XML_FIELD_TARE))
                                {
                                    string fieldType = txnPurLine.FindFieldType(xmlFieldNode.Name);
                                    dynamic txnFieldValue = GetValueByType(fieldType, xmlFieldNode.InnerText);
                                    jLine[xmlFieldNode.Name] = txnFieldValue;
                                }
                            }
                            else
                            {
                                string fieldType = txnPurLine.FindFieldType(xmlFieldNode.Name);
                                dynamic txnFieldValue = GetValueByType(fieldType, xmlFieldNode.InnerText);
                                jLine[xmlFieldNode.Name] = txnFieldValue;
                            }

                            // The item type is written first and then removed when it equals
                            // "Comment", so comment lines carry no item type.
                            if (xmlFieldNode.Name == BSP_FIELD_ITEM_TYPE && !string.IsNullOrEmpty(xmlFieldNode.InnerText) && xmlFieldNode.InnerText == "Comment")
                            {
                                jLine.Remove(xmlFieldNode.Name);
                            }
                        }
                    }
                }
            }
            else if (sTxnType == "Purchase Order Change")
            {
                foreach (XmlNode xmlFieldNode in xmlLineNode)
                {
                    if (xmlFieldNode.ChildNodes.Count <= 1)
                    {
                        string sFieldType = txnSalesLine.FindTypeByName(xmlFieldNode.Name);
                        dynamic txnFieldValue = GetValueByType(sFieldType, xmlFieldNode.InnerText);
                        jLine[xmlFieldNode.Name] = txnFieldValue;
                    }
                }
            }
            else if (sTxnType == TXN_POST_TRANSFER_ORDER_TO_RECEIPT || sTxnType == TXN_POST_TRANSFER_ORDER_TO_SHIPMENT)
            {
                TxnTransferLine txnTransLine = new TxnTransferLine();
                foreach (XmlNode xmlFieldNode in xmlLineNode)
                {
                    if (xmlFieldNode.ChildNodes.Count <= 1)
                    {
                        //Post Transfer Order to Receipt - AOS sends qtyToShip, but Receipt Quantity is not filled
                        if (xmlFieldNode.LocalName == "quantity" || xmlFieldNode.LocalName == FIELD_QTY_TO_SHIP)
                        {
                            continue;
                        }
                        string sFieldType = txnTransLine.FindType(xmlFieldNode.Name);
                        dynamic txnFieldValue = GetValueByType(sFieldType, xmlFieldNode.InnerText);
                        jLine[xmlFieldNode.Name] = txnFieldValue;
                    }
                }
            }
            else if (sTxnType == XML_PURCHASE_CREDIT_MEMO)
            {
                TxnPurCredMemoLine txnPurCredMemoLine = new TxnPurCredMemoLine();
                foreach (XmlNode xmlFieldNode in xmlLineNode)
                {
                    if (xmlFieldNode.ChildNodes.Count <= 1)
                    {
                        if (xmlFieldNode.Name == XML_PO_LINE_PRIVARA_QTY_STATUS)
                        {
                            int iTRCQtyStatus = (int)decimal.Parse(xmlFieldNode.InnerText);
                            jLine[xmlFieldNode.Name] = iTRCQtyStatus;
                        }
                        else if (xmlFieldNode.Name == BSP_FIELD_ITEM_TYPE_NATIVE)
                        {
                            // Only a "Comment" item type is written, as whitespace, under the
                            // native name for OData or the API field name in API mode. Any other
                            // item type value is dropped.
                            if (xmlFieldNode.InnerText == "Comment")
                            {
                                jLine[!_bIfUseAPI ? xmlFieldNode.Name : BSP_FIELD_ITEM_TYPE] = Str.WhiteSpace;
                            }
                        }
                        else
                        {
                            // The caller's field list supplies the types; an XML field whose name
                            // is not in the list is left out of the JSON.
                            FieldInfo gotFieldInfo = lstFieldInfo.Where(fieldInfo => fieldInfo.Name == xmlFieldNode.Name).FirstOrDefault();
                            if (gotFieldInfo != null)
                            {
                                string fieldType = gotFieldInfo.Type;
                                dynamic txnFieldValue = GetValueByType(fieldType, xmlFieldNode.InnerText);
                                if (_bIfUseAPI)
                                {
                                    string sFieldNameViaAPI = string.Empty;
                                    // In API mode a field is sent only if it has an API name
                                    // mapping; unmapped fields are dropped.
                                    if (txnPurLine.FindFieldFromODataToAPI(xmlFieldNode.Name, out sFieldNameViaAPI))
                                    {
                                        jLine[sFieldNameViaAPI] = txnFieldValue;
                                    }
                                }
                                else
                                {
                                    // Under OData, unit cost is written under its LCY field name;
                                    // every other field keeps its XML name.
                                    string sFieldNameViaOData = xmlFieldNode.Name == XML_PO_LINE_UNIT_COST_NATIVE ? XML_PO_LINE_UNIT_COST_LCY_NATIVE : xmlFieldNode.Name;
                                    jLine[sFieldNameViaOData] = txnFieldValue;
                                }
                            }
                        }
                    }
                }
            }
            else if (sTxnType == DOCUMENTTYPE_SALES_RETURN_RECEIPT)
            {
                foreach (XmlNode xmlFieldNode in xmlLineNode)
                {
                    if (xmlFieldNode.ChildNodes.Count <= 1)
                    {
                        string sFieldType = txnSalesLine.FindTypeByName(xmlFieldNode.Name);
                        dynamic txnFieldValue = GetValueByType(sFieldType, xmlFieldNode.InnerText);
                        jLine[xmlFieldNode.Name] = txnFieldValue;
                    }
                }
            }
            else if (sTxnType == TXN_ITEM_JOURNAL || sTxnType == TXN_ITEM_RECLASSIFICATION)
            {
                TxnItemJournalLine txnItemJournalLine = new TxnItemJournalLine();
                foreach (XmlNode xmlFieldNode in xmlLineNode)
                {
                    // Unlike the other branches there is no leaf-node check here: every child
                    // except the lot element is converted.
                    if (xmlFieldNode.Name != XML_PO_LOT)
                    {
                        string sFieldType = txnItemJournalLine.FindTypeByName(xmlFieldNode.Name);
                        dynamic txnFieldValue = GetValueByType(sFieldType, xmlFieldNode.InnerText);
                        jLine[xmlFieldNode.Name] = txnFieldValue;
                    }
                }
            }
            else if (sTxnType == TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER)
            {
                //add new node TRCItemRefNo to <Line>
                if (xmlLineNode[XML_ITEM_REF_NO_NATIVE] != null)
                {
                    // The new node is added to the caller's XML line itself, before serialization
                    // below, so it is picked up only if the endpoint field list contains that
                    // name.
                    CreateChildNode(xmlLineNode, "TRCItemRefNo", xmlLineNode[XML_ITEM_REF_NO_NATIVE].InnerText);
                }

                List<string> lstEndPoints = new List<string>() { WEBSVC_API_TRANSFER_ORDER_LINE_ENTITY };
                // The transfer order line field list is fetched from the endpoint on every call to
                // this branch.
                Dictionary<string, List<FieldInfo>> dicFieldEndpoint = GetEndpointField(lstEndPoints);
                List<FieldInfo> lstField = dicFieldEndpoint[WEBSVC_API_TRANSFER_ORDER_LINE_ENTITY];

                // SerializeXmlNode wraps the line under its element name, so indexing by
                // XML_PO_LINE reaches the line's fields. Only properties whose names appear in the
                // endpoint field list are kept.
                List<JProperty> lstJProperty = JObject.Parse(JsonConvert.SerializeXmlNode(xmlLineNode))[XML_PO_LINE].ToList()
                                                    .Cast<JProperty>() // ".Cast<t>" can convert list .
                                                    .Where(jProp => lstField
                                                            .Select(fld => fld.Name)
                                                            .Contains(jProp.Name))
                                                    .ToList();

                lstJProperty?.ForEach(jProp =>
                {
                    // The type comes from the first field entry with a matching name. Values are
                    // converted from their JSON text, so a nested element arrives as serialized
                    // JSON rather than plain text.
                    jLine[jProp.Name] = GetValueByType(lstField
                                            .Where(fld => fld.Name == jProp.Name).First().Type, // usually contains just one element.
                                                        jProp.Value.ToString());
                });
            }

            LogMethodEnded(_sCLASS_NAME, c_sACTION);
        }
        #endregion

        #region 860 Replace Po Line
        void ClearLineFor860(string sDocumentNo, string sDocumentType)
        {
            const string c_sACTION = "ClearLineFor860()";
            LogMethodStarted(_sCLASS_NAME, c_sACTION);

            // Only lineNumber and documentNumber are selected, since those are enough to address
            // each line for deletion.
            string sODataQuery = string.Format("?$filter=documentNumber eq '{0}' and documentType eq '{1}'&$select=lineNumber, documentNumber", Str.ToURLString(sDocumentNo), sDocumentType);
            JArray jaLines = GetReturnJArray(sODataQuery, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);
            
            // A null result means no deletes are sent at all.
            if (jaLines != null)
            {
                List<ChildBatchRequest> lstChildBatchRequest860 = new List<ChildBatchRequest>(); //for api

                foreach (JToken jaLine in jaLines)
                {
                    // Each line is keyed by documentType, documentNumber and lineNumber. The API
                    // URL is relative to the endpoint name, while the OData URL is built as an
                    // absolute address from _sBaseUrl.
                    string sURL = _bIfUseAPI
                                ? WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES
                                    + string.Format("(documentType='{0}', documentNumber='{1}', lineNumber={2})",
                                                        sDocumentType,
                                                        Str.ToURLString(sDocumentNo),
                                                        jaLine["lineNumber"].ToString())
                                : string.Format("{0}/{1}({2})", 
                                                    _sBaseUrl,
                                                    WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES,
                                                    string.Format("documentType='{0}', documentNumber='{1}', lineNumber={2}",
                                                                        sDocumentType,
                                                                        Str.ToURLString(sDocumentNo),
                                                                        jaLine["lineNumber"].ToString())
                                                );

                    if (_bIfUseAPI)
                    {
                        lstChildBatchRequest860.Add(new ChildBatchRequest(null, sURL, null, REQUEST_METHOD_DELETE));
                    }
                    else
                    {
                        // In OData mode each delete blocks on .Result and is checked before the
                        // next one is sent, so an error response stops the remaining deletes.
                        CheckResponseAnyException(SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sURL).Result);
                    }
                }
            
                if (_bIfUseAPI)
                {
                    // In API mode all collected deletes go out in one batch after every URL has
                    // been built.
                    BatchRequest(lstChildBatchRequest860, false);
                }
            }

            LogMethodEnded(_sCLASS_NAME, c_sACTION);
        }
        #endregion

        #region 860 Check Exsit
        /// <summary>
        /// jExistedHeader is assigned only when a match is found; in every other case the method
        /// throws, so callers never continue with an unset header.
        /// </summary>
        void CheckOrderExistFor860(string sTRCPONumber, string sTRCStoreCode, string sMatchBasedOn, ref JToken jExistedHeader)
        {
            const string c_sACTION = "CheckOrderExistFor860()";
            LogMethodStarted(_sCLASS_NAME, c_sACTION);

            string sURL = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT);
            // Str.ToURLString doubles the PO number's single quotes so it stays inside the quoted
            // OData literal; the store code is not part of the query and is matched in memory below.
            string sODataQuery = "?$filter=(documentType eq 'Order' or documentType eq 'Quote') and TRCPONumber eq '" + Str.ToURLString(sTRCPONumber) + "'" +
                                 "&$select=" + 
                                 "number," +
                                 "documentType," +
                                 "status," +
                                 "TRCPONumber," +
                                 "TRCStoreCode," +
                                 "sellToCustomerNumber";

            // The request blocks on .Result, and the response is checked for errors before its
            // value array is read.
            string sOrderApiResponse = SendRequest(_HttpClient, null, REQUEST_METHOD_GET, sURL + sODataQuery).Result;
            CheckResponseAnyException(sOrderApiResponse);
            JArray jaResOrders = GetResponseJArrayValue(sOrderApiResponse);

            bool bFind = false;

            // Any match mode other than PO number alone falls through to matching on both PO
            // number and store code.
            switch(sMatchBasedOn)
            {
                case XML_SO_MATCH_BY_TRCPONUMBER:

                    foreach (JToken joRes in jaResOrders)
                    {
                        // The server filter has already restricted results to this PO number, but
                        // the exact string comparison is repeated here. The first matching order
                        // or quote in response order wins.
                        if (joRes["TRCPONumber"].ToString() == sTRCPONumber)
                        {
                            bFind = true;
                            jExistedHeader = joRes;
                            break;
                        }
                    }

                    if (!bFind)
                    {
                        throw new Exception(string.Format(MESSAGE_SALES_ORDER_NOT_FOUND_FOR_860_BY_TRCPONUMBER, sTRCPONumber));
                    }
                    break;

                case XML_SO_MATCH_BY_TRCPONUMBER_AND_TRCSTORECODE:
                default:
                    
                    foreach(JToken joRes in jaResOrders)
                    {
                        // Both values must match exactly, e.g. PO "123" with store "A" does not
                        // match a record with PO "123" and store "B".
                        if(joRes["TRCPONumber"].ToString() == sTRCPONumber && joRes["TRCStoreCode"].ToString() == sTRCStoreCode)
                        {
                            bFind = true;
                            jExistedHeader = joRes;
                            break;
                        }
                    }

                    if (!bFind)
                    {
                        throw new Exception(string.Format(MESSAGE_SALES_ORDER_NOT_FOUND_FOR_860_BY_TRCPONUMBER_AND_TRCSOTRECODE, sTRCPONumber, sTRCStoreCode));
                    }
                    break;
            }

            LogMethodEnded(_sCLASS_NAME, c_sACTION);
        }

        #endregion
    }
}
