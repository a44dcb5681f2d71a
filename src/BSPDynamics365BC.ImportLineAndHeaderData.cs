/*
 * Turns records read from the Business Central web services into the XML elements of an imported
 * transaction. QueryHeaderData takes a header that is already deserialized, sorts its fields into
 * the transaction and its address blocks, and adds values that depend on the transaction type.
 * QueryLineData chooses a filter and an endpoint from the document and transaction types, reads
 * lines page by page, and may merge pack lines onto shipment lines. It then adds item fields from
 * QueryItemData and can add component lines. QueryPackData and GetHeaderUDF gather packages and
 * header user-defined fields in the same JSON-to-XElement way. The import-API flag and the version
 * checks decide whether API or OData endpoints are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Transactions;
using System.Net.Http.Formatting;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Query the package.
        /// </summary>
        /// <param name="sShipNo"></param>
        /// <param name="xPackagesEle"></param>
        /// <param name="lstPackId"></param>
        private void QueryPackData(string sShipNo, ref XElement xPackagesEle, ref List<string> lstPackId)
        {
            string sMethodName = "QueryPackData()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            List<XElement> lstPackage = new List<XElement>();
            string sPackId = string.Empty;
            int iCounter = 0;
            string sFieldValue = string.Empty;
            JArray jQueriedPackage;

            // The API pack-header endpoint is used only when API import is enabled and the
            // Business Central version is at least 17; otherwise the OData pack-header service is
            // queried with the same ship-number filter.
            if (_bIfEnableApiForImport && Extension.Validate(_vBCVersion, ">=", "17"))
            {
                jQueriedPackage = QueryApiObjByFilter(WEBSERVICE_API_PACK_HEADER, new List<string> { sShipNo }, XML_FIELD_SHIPNUMBER);
            }
            else
            {
                jQueriedPackage = QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_PACK_HEADER, new List<string> { sShipNo }, XML_FIELD_SHIPNUMBER);
            }

            // Each package record gets its own wrapper element in lstPackage. iCounter stays equal
            // to the index of that wrapper, so the fields of package n land in lstPackage[n].
            foreach (JToken jPackage in jQueriedPackage)
            {
                // Json.NET turns the package JSON into an XmlDocument whose root is named
                // XML_PACKAGE. Each JSON property becomes a child element, which is then read as
                // an XElement.
                XElement xGetPackage = XElement.Load(new XmlNodeReader(JsonConvert.DeserializeXmlNode(((JObject)jPackage).ToString(), XML_FIELD_PACKAGE)));
                lstPackage.Add(new XElement(XML_FIELD_PACKAGE));
                // Every package record must carry an XML_PACKAGE_ID element; if it is missing,
                // Element returns null and reading Value throws. The id is appended to the
                // caller's list in the same order as the packages.
                sPackId = xGetPackage.Element(XML_FIELD_PACKAGE_ID).Value;
                lstPackId.Add(sPackId);
                foreach (XElement xChildElement in xGetPackage.Elements())
                {
                    // The guard is needed because FirstNode is null on an empty element. For a
                    // non-empty field, setting Value replaces all content with the concatenated
                    // text, so any nested child element is flattened to plain text.
                    if (!string.IsNullOrEmpty(xChildElement.Value))
                    {
                        sFieldValue = xChildElement.Value;
                        xChildElement.FirstNode.Remove();
                        xChildElement.Value = sFieldValue;
                    }
                    // xChildElement is still parented by xGetPackage, so LINQ to XML adds a copy
                    // to the wrapper rather than moving the original.
                    lstPackage[iCounter].Add(xChildElement);
                }
                iCounter++;
            }

            // Adding the list adds every wrapper as a child of the caller's packages element. An
            // empty result leaves that element unchanged.
            xPackagesEle.Add(lstPackage);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Query the transaction line.
        /// </summary>
        /// <param name="sDocNo"></param>
        /// <param name="objTxnHeader"></param>
        /// <param name="txnInfo"></param>
        /// <param name="xLinesEle"></param>
        private void QueryLineData(string sDocNo, TxnHeader objTxnHeader, ImportTxnInfo txnInfo, ref XElement xLinesEle)
        {
            string sMethodName = "QueryLineData()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            List<XElement> lstLineEle = new List<XElement>();
            string sFilter = string.Empty;
            decimal decLineAmount = decimal.Zero;
            string sItemNo = string.Empty;
            int iLineCounter = 0;
            string sFieldValue = string.Empty;
            List<XmlDocument> lstQueriedLineXmlDoc = new List<XmlDocument>();
            JArray jQueriedLine = new JArray();
            string sODataUrlPath = string.Empty;
            string sPurchaseODataUrlPath = string.Empty;

            //Get line filter
            if (string.IsNullOrEmpty(txnInfo.DocumentType) || txnInfo.DocumentType == "Shipment"
                    || txnInfo.DocumentType == "Posted Invoice" || txnInfo.DocumentType == "Posted Credit Memo")
            {
                // Unposted shipments, posted invoices, posted credit memos and an empty document
                // type filter on the document number alone.
                sFilter = string.Format(ODATA_FILTER_1_EQUAL, "documentNumber", sDocNo.ToURLString());
            }
            else if (txnInfo.DocumentType == "Warehouse Order - Shipment" || txnInfo.DocumentType == "Transfer Order - Warehouse Shipment")
            {
                // Warehouse shipment lines are keyed by the warehouse shipment number. The source
                // number narrows them to the lines of this one source document.
                sFilter = string.Format(ODATA_FILTER_2_EQUAL, "documentNumber", txnInfo.WhseShipNo.ToURLString(),
                                        XML_SOURCE_NO, sDocNo.ToURLString());
            }
            else if (txnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && txnInfo.ObjectType == "Warehouse Order - Shipment")
            {
                sFilter = string.Format(ODATA_FILTER_2_EQUAL, "documentNumber", txnInfo.WhseShipNo.ToURLString(),
                                        XML_SOURCE_NO, sDocNo.ToURLString());
            }
            else
            {
                // Any other document type filters on both the document number and the document
                // type. For example, an order's lines are filtered by its number together with
                // that type string.
                sFilter = string.Format(ODATA_FILTER_2_EQUAL, "documentNumber", sDocNo.ToURLString(),
                                        XML_DOCUMENT_TYPE, txnInfo.DocumentType);
            }

            //Set the webservice name
            if (txnInfo.ObjectType == XML_SALESORDER || txnInfo.ObjectType == "Invoice" ||
                txnInfo.ObjectType == XML_CREDITMEMO || txnInfo.ObjectType == DOCTYPE_RETURN_ORDER)
            {
                // Each branch sets an OData path and a matching API path, and both are handed to
                // GetReturnJArrayForRequest, which picks between them. The branches are tested in
                // order, so an object-type match wins over a transaction-type match.
                sODataUrlPath = WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES;
                sPurchaseODataUrlPath = WEBSERVICE_API_SALES_ORDER_LINES;
            }
            else if (txnInfo.ObjectType == "Posted Invoice")
            {
                sODataUrlPath = XML_POSTEDSALESINVOICE_LINE_URL;
                sPurchaseODataUrlPath = WEBSERVICE_API_POSTED_INVOICE_LINE;
            }
            else if (txnInfo.ObjectType == "Posted Credit Memo")
            {
                sODataUrlPath = XML_POSTEDSALESCREDITMEMO_LINE_URL;
                sPurchaseODataUrlPath = WEBSERVICE_API_POSTED_CREDIT_MEMO_LINE;
            }
            else if (txnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOI)
            {
                sODataUrlPath = WEBSERVICE_ODATA_PRIVARA_SHIPMENT_LINE;
                sPurchaseODataUrlPath = WEBSERVICE_API_SALES_SHIPMENT_LINE;
            }
            else if (txnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI || txnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI
                || txnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP || txnInfo.TransactionType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
            {
                // For these Advance Ship Notice types only one path is set, and it becomes the API
                // or OData pack-line path under the same flag and version rule used in
                // QueryPackData.
                sODataUrlPath = _bIfEnableApiForImport && Extension.Validate(_vBCVersion, ">=", "17") ?
                                                    WEBSERVICE_API_PACK_LINE : WEBSERVICE_ODATA_PRIVARA_PACK_LINE;
            }
            else if (txnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER || txnInfo.TransactionType == "Purchase Order Change")
            {
                sODataUrlPath = WEBSERVICE_ODATA_PURCHASE_LINES;
                sPurchaseODataUrlPath = "purchaseOrderLines";
            }
            else if (txnInfo.TransactionType == "Transfer Order" || txnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT)
            {
                // Transfer order lines are narrowed further to the header's transfer-from location
                // when one is set, by appending an extra "and" clause to the filter.
                if (!string.IsNullOrEmpty(objTxnHeader.TransferFromCode))
                    sFilter += string.Format(" and transferfromCode eq '{0}'", objTxnHeader.TransferFromCode.ToURLString());

                sODataUrlPath = WEBSERVICE_TRANSFER_ORDER_LINE;
                sPurchaseODataUrlPath = WEBSERVICE_API_TRANSFER_ORDER_LINE;
            }
            else if (txnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL)
            {
                sODataUrlPath = WEBSERVICE_PO_TRANSFER_ORDER_LINE;
                sPurchaseODataUrlPath = WEBSERVICE_API_PO_TRANSFER_ORDER_LINE;
            }
            else if (txnInfo.TransactionType == "Transfer Shipment")
            {
                sODataUrlPath = WEBSERVICE_TO_TRANSFER_SHIPMENT;
                sPurchaseODataUrlPath = WEBSERVICE_API_TRANSFER_SHIPMENT_LINE;
            }
            else if (txnInfo.ObjectType == "Warehouse Order - Shipment" || txnInfo.ObjectType == "Transfer Order - Warehouse Shipment")
            {
                sODataUrlPath = WEBSERVICE_ODATA_PRIVARA_WHSE_SHIP_LINE;
                sPurchaseODataUrlPath = WEBSERVICE_API_WHSE_SHIP_LINE;
            }
            
            // Paging stops after the first page that returns fewer rows than the page size. For
            // example, with 100 per page and 250 lines, the requests skip 0, 100 and 200, and the
            // third page returns 50, which ends the loop. With exactly 200 lines, a third request
            // returns 0 and ends it.
            int iPageSize = _iPullRecordEachTime;
            int iSkip = 0;
            JArray jQueriedPage = new JArray();

            //Query the lines page by page
            do
            {
                string sBatch = string.Format("&$top={0}&$skip={1}", iPageSize, iSkip);

                // This test uses the same flag and version rule as the path choice above. In that
                // case sODataUrlPath already holds the API pack-line path, so it is called
                // directly through the API.
                if (txnInfo.TransactionType.StartsWith("Advance Ship Notice")
                    && txnInfo.TransactionType != TRANSACTION_ADVANCE_SHIP_NOTICE_SOI && _bIfEnableApiForImport && Extension.Validate(_vBCVersion, ">=", "17"))
                {
                    jQueriedPage = GetReturnJArrayByAPI(sODataUrlPath + sFilter + sBatch);
                }
                else
                {
                    jQueriedPage = GetReturnJArrayForRequest(sFilter + sBatch, sODataUrlPath, sPurchaseODataUrlPath + sFilter + sBatch);
                }

                // With Json.NET's default merge settings, arrays are concatenated, so each page is
                // appended after the lines already collected.
                jQueriedLine.Merge(jQueriedPage);

                iSkip += _iPullRecordEachTime;
            }
            while (jQueriedPage.Count() == _iPullRecordEachTime);

            //merge with shipment line
            if (txnInfo.TransactionType.StartsWith("Advance Ship Notice") && txnInfo.TransactionType != TRANSACTION_ADVANCE_SHIP_NOTICE_SOI)
            {
                //Query shipment line
                iPageSize = _iPullRecordEachTime;
                // For Advance Ship Notices other than SOI, the lines read so far are pack lines.
                // The sales shipment lines under the same filter are now paged in the same way so
                // the two can be joined.
                iSkip = 0;
                JArray jArrShipmentLine = new JArray();
                JArray jCurrentPage = new JArray();

                do
                {
                    string sBatchSizeFilter = string.Format("&$top={0}&$skip={1}", iPageSize, iSkip);
                    jCurrentPage = GetReturnJArrayForRequest(sFilter + sBatchSizeFilter, WEBSERVICE_ODATA_PRIVARA_SHIPMENT_LINE, WEBSERVICE_API_SALES_SHIPMENT_LINE + sFilter + sBatchSizeFilter);

                    jArrShipmentLine.Merge(jCurrentPage);

                    iSkip += _iPullRecordEachTime;
                }
                while (jCurrentPage.Count() == _iPullRecordEachTime);

                JsonMergeSettings objJSonSettings = new JsonMergeSettings();
                JArray jArrFinalQueriedLine = new JArray();

                //Merge each line onto its matching shipment line
                foreach (JObject jLineToMerge in jQueriedLine)
                {
                    // A pack line matches a shipment line when its item id equals the shipment
                    // line's number, the document numbers are equal, and the shipment line's line
                    // number equals the pack line's shipment-line reference. Only the first match
                    // is used.
                    JObject jMatchedShipLine = jArrShipmentLine.Where(jShipmentLine => ((JObject)jShipmentLine)["number"].ToString() == ((JObject)jLineToMerge)[BSP_FIELD_ITEM_ID].ToString()
                                                                     && ((JObject)jShipmentLine)["documentNumber"].ToString() == ((JObject)jLineToMerge)["documentNumber"].ToString()
                                                                     && ((JObject)jShipmentLine)[XML_LINENO].ToString() == ((JObject)jLineToMerge)[XML_ITEM_SHIPMENTLINE].ToString())
                                                            .Select(jShipmentLine => jShipmentLine as JObject).FirstOrDefault();

                    if (jMatchedShipLine != null)
                    {
                        // Merging copies the pack line's properties onto the shipment line,
                        // overwriting values with the same name. Null values in the pack line are
                        // ignored under the default settings.
                        jMatchedShipLine.Merge(jLineToMerge, objJSonSettings);
                        jArrFinalQueriedLine.Add(jMatchedShipLine);
                    }
                }
                // Pack lines that match no shipment line are dropped, so the line list can end up
                // shorter than the number of pack lines read.
                jQueriedLine = jArrFinalQueriedLine;
            }

            List<string> lstFieldName;
            // lstFieldName comes back holding the item fields to copy onto each line, with
            // "number" already removed.
            JArray jArrQueriedItemData = QueryItemData(jQueriedLine, txnInfo.TransactionType, out lstFieldName);

            //transform the line wrapper into xml
            foreach (JObject jLine in jQueriedLine)
            {
                XmlDocument xmlLineNode = JsonConvert.DeserializeXmlNode(((JObject)jLine).ToString(), XML_PO_LINE);
                XElement xLineUDF = new XElement(XML_LINE_UDF);

                XElement xGetLine = XElement.Load(new XmlNodeReader(xmlLineNode));
                // lstLineEle[iLineCounter] must be the wrapper just added. This holds only while
                // iLineCounter equals the list count before each Add, including after components
                // are appended.
                lstLineEle.Add(new XElement(XML_PO_LINE));

                // The quantity is parsed with Float style so exponent forms are accepted, and with
                // the invariant culture, as it is XML text. It becomes the base quantity for
                // component lines when components are included.
                decLineAmount = decimal.Parse(xGetLine.Element("quantity").Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                sItemNo = xGetLine.Element("number").Value;                

                if (!txnInfo.TransactionType.Contains("Advance Ship Notice") && !txnInfo.TransactionType.Contains("Transfer Order")
                    && !txnInfo.TransactionType.Contains(TRANSACTION_PURCHASE_ORDER_WHS_SPL) && !txnInfo.TransactionType.Contains("Transfer Shipment")
                    && txnInfo.TransactionType.Contains(TRANSACTION_WAREHOUSE_SHIPPING_ORDER) && String.IsNullOrEmpty(txnInfo.WhseShipNo))
                {
                    decimal.Parse(xGetLine.Element(FIELD_AMOUNT).Value);  
                }

                foreach (XElement xChildElement in xGetLine.Elements())
                {
                    if (!string.IsNullOrEmpty(xChildElement.Value))
                    {
                        // The item type field is not flattened here. A type holding only
                        // whitespace is rewritten to "Comment", which marks the line as a comment
                        // line.
                        if (!xChildElement.Name.LocalName.Equals(BSP_FIELD_ITEM_TYPE)) //Handle the case for comment line
                        {
                            sFieldValue = xChildElement.Value;
                            xChildElement.FirstNode.Remove();
                            xChildElement.Value = sFieldValue;
                        }
                        else if (xChildElement.Value.Equals(Str.WhiteSpace)) //Comment type equals whitespace, replace with "Comment"
                        {
                            xChildElement.Value = "Comment";
                        }
                    }
                    else if (xChildElement.Name.LocalName.Equals("number")) //No item, replace with "NONumber"
                    {
                        // A line with an empty number gets the value "NONumber". sItemNo was read
                        // earlier, so the item lookup below still uses the empty string.
                        xChildElement.Value = "NONumber";
                    }
                    lstLineEle[iLineCounter].Add(xChildElement);
                }

                // Item data is matched by item number; a line with no match gets no extra item
                // fields. Each selected field of the match is appended as a child element named
                // after that field.
                JToken jMatchedItem = jArrQueriedItemData.Where(jItem => ((JObject)jItem)["number"].ToString() == sItemNo)
                                                        .FirstOrDefault();
                if (jMatchedItem != null)
                {
                    lstFieldName.ForEach(sFieldName =>
                    {
                        lstLineEle[iLineCounter].Add(new XElement(sFieldName, ((JObject)jMatchedItem)[sFieldName].ToString()));
                    });
                }

                iLineCounter++;

                // The counter is passed by reference, so component lines added to lstLineEle move
                // it forward. This keeps the next line's wrapper index in step with the list.
                if (objTxnHeader.IncludeComponents)
                {
                    QueryComponentData(sItemNo, decLineAmount, lstLineEle, ref iLineCounter, xGetLine);
                }
            }

            // All line wrappers, including any component lines, are appended together in query
            // order.
            xLinesEle.Add(lstLineEle);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Query item information
        /// </summary>
        /// <param name="jArrQueriedLine"></param>
        /// <param name="sTxnType"></param>
        /// <param name="lstSelectField"></param>
        private JArray QueryItemData(JArray jArrQueriedLine, string sTxnType, out List<string> lstSelectField)
        {
            string sMethodName = "QueryItemData()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // "number" is selected so the returned items can be matched to lines. It is removed
            // again before returning, so only the other fields are copied onto lines.
            lstSelectField = new List<string> { "number", FIELD_GTIN_UPPERCASE };
            string sSelect = string.Empty;
            JArray jArrItemDetail = new JArray();

            // When there are no lines, or none of them has an item number, no item request is made
            // and an empty array is returned. The out list still holds the default fields in that
            // case.
            if (jArrQueriedLine == null || jArrQueriedLine.Count() == 0 || jArrQueriedLine.Where(jLine => string.IsNullOrEmpty(((JObject)jLine)["number"]?.ToString())).Count() == jArrQueriedLine.Count())
            {
                return new JArray();
            }
            // Warehouse shipping orders also need the shelf number and the inventory of each item.
            if (sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER)
            {
                lstSelectField.Add(FIELD_SHELF_NUMBER);
                lstSelectField.Add("Inventory");
            }
            sSelect = "&$select=" + string.Join(",", lstSelectField);

            List<string> lstFilter = new List<string>();
            // FormUpRequestFilter fills lstFilter from the lines' item numbers, with the filter
            // length limit passed in. Each resulting filter is sent as its own request, and the
            // results are appended into one array.
            FormUpRequestFilter(jArrQueriedLine, "number", "eq", "number", false, _iFilterLengthLimit, lstFilter);
            lstFilter.ForEach(sItemNoFilter =>
            {
                string sODataFilter = "?$filter=" + sItemNoFilter;
                jArrItemDetail.Merge(GetReturnJArrayForRequest(sODataFilter + sSelect, WEBSERVICE_ODATA_PRIVARA_ITEM_DETAIL, "items" + sODataFilter + sSelect));
            });
            lstSelectField.Remove("number");

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jArrItemDetail;
        }

        /// <summary>
        /// Query header information
        /// </summary>
        /// <param name="lstTxnId"></param>
        /// <param name="xTransactionEle"></param>
        /// <param name="xmlTxnNode"></param>
        /// <param name="txnInfo"></param>
        private void QueryHeaderData(List<string> lstTxnId, ref XElement xTransactionEle, XmlDocument xmlTxnNode, ImportTxnInfo txnInfo)
        {
            string sMethodName = "QueryHeaderData()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sFieldValue = string.Empty;
            string sShipTo = "shipTo";
            string sBillTo = "billTo";
            string sSellTo = "sellTo";
            string sPayTo = "payTo";
            string sBuyFrom = "buyFrom";
            string sTransferFrom = "transferfrom";
            string sTransferTo = "transferto";


            // With no transaction ids, nothing is built and xTransactionEle keeps whatever the
            // caller passed in.
            if (lstTxnId.Any())
            {
                xTransactionEle = new XElement(XML_TRANSACTION);
                XElement xShipToAddress = new XElement("ShipToAddress");
                XElement xBillToAddress = new XElement(BSP_FIELD_BILLTOADDRESS);
                XElement xSellToAddress = new XElement(XML_PO_SELL_TO_ADDRESS);
                XElement xPayToAddress = new XElement("PayToAddress");
                XElement xBuyFromAddress = new XElement(XML_PO_BUY_FROM_ADDRESS);
                // The transfer-order address blocks reuse the pay-to and ship-to element names,
                // because transfer-from fields are renamed to PayTo and transfer-to fields to
                // ShipTo below.
                XElement xOrderAddress = new XElement("PayToAddress");
                XElement xOrderHeader = new XElement("ShipToAddress");

                XElement xHeader = XElement.Load(new XmlNodeReader(xmlTxnNode));

                //get header info
                foreach (XElement xChildElement in xHeader.Elements())
                {                    
                    // Only plain fields and fields with a single nested child are copied. Fields
                    // with two or more child elements are skipped.
                    if (xChildElement.Elements().Count() <= 1)
                    {
                        if (!string.IsNullOrEmpty(xChildElement.Value))
                        {
                            sFieldValue = xChildElement.Value;
                            xChildElement.FirstNode.Remove();
                            xChildElement.Value = sFieldValue;
                        }
                        // The minimum date value stands for an unset date, so any field whose name
                        // starts with "Date" and holds it is emptied.
                        if (xChildElement.Name.LocalName.StartsWith("Date") && xChildElement.Value == "0001-01-01")
                        {
                            xChildElement.Value = string.Empty;
                        }
                        // Fields are routed by name prefix and checked in this order, so a name
                        // matching two prefixes goes to the first branch.
                        if (xChildElement.Name.LocalName.StartsWith(sShipTo))
                        {
                            xShipToAddress.Add(xChildElement);
                        }
                        else if (xChildElement.Name.LocalName.StartsWith(sBillTo))
                        {
                            xBillToAddress.Add(xChildElement);
                        }
                        else if (xChildElement.Name.LocalName.StartsWith(sSellTo))
                        {
                            xSellToAddress.Add(xChildElement);
                            // Adding an element that already has a parent adds a copy, so sell-to
                            // fields appear both in the sell-to block and directly on the
                            // transaction.
                            xTransactionEle.Add(xChildElement);
                        }
                        else if (xChildElement.Name.LocalName.StartsWith(sPayTo))
                        {
                            xPayToAddress.Add(xChildElement);
                            if (xChildElement.Name.LocalName.StartsWith("payToContactNo"))
                            {
                                // Once the contact number field is seen, AddContactInfo receives
                                // the pay-to block and that contact number. The buy-from branch
                                // does the same for its own block.
                                AddContactInfo(xPayToAddress, xChildElement.Value, sPayTo);
                            }
                        }
                        else if (xChildElement.Name.LocalName.StartsWith(sBuyFrom))
                        {
                            xBuyFromAddress.Add(xChildElement);
                            if(xChildElement.Name.LocalName.StartsWith("buyFromContactNo"))
                            {
                                AddContactInfo(xBuyFromAddress, xChildElement.Value, sBuyFrom);
                            }
                        }
                        else if (xChildElement.Name.LocalName.StartsWith(sTransferFrom))//Transfer Order
                        {
                            // The transaction receives a copy under the original transfer-from
                            // name. The field is then renamed, so the copy placed in the order
                            // address carries the PayTo name instead.
                            xTransactionEle.Add(xChildElement);
                            xChildElement.Name = xChildElement.Name.LocalName.Replace(sTransferFrom, "PayTo");

                            xOrderAddress.Add(xChildElement);
                        }
                        else if (xChildElement.Name.LocalName.StartsWith(sTransferTo))//Transfer Order
                        {
                            xTransactionEle.Add(xChildElement);
                            xChildElement.Name = xChildElement.Name.LocalName.Replace(sTransferTo, "ShipTo");
                            xOrderHeader.Add(xChildElement);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(txnInfo.WhseShipNo) && xChildElement.Name.LocalName.StartsWith("Date") && xChildElement.Value == "0001-01-01")
                            {
                                xChildElement.Value = string.Empty;
                            }
                            xTransactionEle.Add(xChildElement);
                        }
                    }
                }

                //local set some value
                if (txnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER || txnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL || txnInfo.TransactionType == "Purchase Order Change")
                {
                    XElement xTotalTax = new XElement(XML_PO_TOTAL_TAX);
                    XElement xInvoiceDiscPercent = new XElement(XML_PO_INVOICE_DISCOUNT_PERCENT);
                    string sPoNumber = xTransactionEle.Element("number").Value;
                    // The purchase line amounts come from the API when API import is enabled and
                    // the extension version is at least 8.10.0.134. Otherwise they come from the
                    // OData purchase document lines; both filter on the PO number.
                    JArray jQueriedPurchaseLine =  _bIfEnableApiForImport && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.10.0.134")? GetReturnJArrayByAPI("purchaseOrderLines?$filter=documentNumber eq '" + sPoNumber.ToURLString() + "'&$select=lineAmount,type") :
                                                                                                                                        GetReturnJArray(string.Empty, string.Format("PRIVARAPurchaseOrderDocLines?$filter=documentNumber eq '{0}'&$select=lineAmount,type", sPoNumber.ToURLString()));

                    decimal decCalcAmount = 0;

                    // Only lines of type "Item" count toward the base for the discount percentage.
                    foreach (JToken jLine in jQueriedPurchaseLine)
                    {
                        if (((JObject)jLine)[BSP_FIELD_ITEM_TYPE].ToString() == "Item")
                        {
                            decCalcAmount += decimal.Parse(((JObject)jLine)[FIELD_LINE_AMOUNT].ToString());
                        }
                    }

                    decimal decAmtIncludeVat = decimal.Parse(xHeader.Element(FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE).Value);
                    decimal decAmt = decimal.Parse(xHeader.Element(FIELD_AMOUNT).Value);
                    decimal decInvDiscAmt = decimal.Parse(xHeader.Element(XML_PO_INVOICE_DISCOUNT_AMOUNT).Value);

                    // Total tax is the amount including VAT minus the amount. For example, 118 −
                    // 100 gives 18.
                    decimal decTotalTax = decAmtIncludeVat - decAmt;
                    xTotalTax.Value = decTotalTax.ToString();

                    // The discount percent is the invoice discount amount × 100 divided by the sum
                    // of item line amounts, rounded to 2 places. For example, 15 × 100 / 300 =
                    // 5.00. A zero item total gives 0 rather than a division by zero.
                    decimal decDisRound = decCalcAmount == decimal.Zero ? decimal.Zero : Math.Round(((decInvDiscAmt) * 100) / decCalcAmount, 2);

                    xInvoiceDiscPercent.Value = decDisRound.ToString();

                    xTransactionEle.Add(xTotalTax);
                    xTransactionEle.Add(xInvoiceDiscPercent);
                    xTransactionEle.Add(xShipToAddress);
                    xTransactionEle.Add(xBuyFromAddress);
                    xTransactionEle.Add(xPayToAddress);

                }
                else if (txnInfo.TransactionType == "Transfer Order" || txnInfo.TransactionType == "Transfer Shipment" || txnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT)
                {
                    xTransactionEle.Add(xOrderHeader);
                    xTransactionEle.Add(xOrderAddress);
                }
                else
                {
                    if (txnInfo.TransactionType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER || txnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING)
                    {
                        if (!string.IsNullOrEmpty(txnInfo.WhseShipNo))
                        {
                            string sODataFilter = string.Format(ODATA_FILTER_1_EQUAL, "number", txnInfo.WhseShipNo.ToURLString());
                            // The first warehouse shipment record with this number is loaded under
                            // a "Shipment" root and added whole as a nested element of the
                            // transaction.
                            XElement xqueryWhseSh = XElement.Load(new XmlNodeReader(JsonConvert.DeserializeXmlNode(((JObject)GetReturnJArray(sODataFilter, WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT).FirstOrDefault()).ToString(), "Shipment")));
                            XElement xWhseShipNo = new XElement(XML_WHSE_SHIPMENT_NUMBER);
                            xWhseShipNo.Value = txnInfo.WhseShipNo;

                            xTransactionEle.Add(xqueryWhseSh);
                            xTransactionEle.Add(xShipToAddress);
                            xTransactionEle.Add(xBillToAddress);
                            xTransactionEle.Add(xSellToAddress);
                            xTransactionEle.Add(xWhseShipNo);
                            // For transport bookings, the transaction's shipping agent field is
                            // overwritten with the agent code from the warehouse shipment. That
                            // field must already be present on the transaction.
                            if(txnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING)
                                xTransactionEle.Element(FIELD_SHIPPING_AGENT_CODE).Value = xqueryWhseSh.Element(FIELD_SHIPMENT_AGENT_CODE).Value;
                        }
                        else
                        {
                            xTransactionEle.Add(xShipToAddress);
                            xTransactionEle.Add(xBillToAddress);
                            xTransactionEle.Add(xSellToAddress);
                        }
                    }
                    else
                    {
                        xTransactionEle.Add(xShipToAddress);
                        xTransactionEle.Add(xBillToAddress);
                        xTransactionEle.Add(xSellToAddress);
                    }
                }


                // Company information is added only when both the Business Central version and the
                // extension version meet these minimums, and only for the listed transaction
                // types.
                if (Extension.Validate(_vBCVersion, ">=", "16") && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.51"))
                {
                    //for new pickup date function. get company info.
                    if (txnInfo.TransactionType == "Purchase Order Acknowledgement" || txnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER
                        || txnInfo.TransactionType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER || txnInfo.TransactionType == "Invoice"
                        || txnInfo.TransactionType == "Credit Memo" || txnInfo.TransactionType == "Posted Invoice"
                        || txnInfo.TransactionType == "Posted Credit Memo"
                        || txnInfo.TransactionType == "Purchase Order Change")
                    {
                        string sODataFilter = string.Empty;
                        // With an empty filter, every company information record is read. Each
                        // non-metadata property is added as a flat element on the transaction.
                        JArray jQueriedData = GetReturnJArray(sODataFilter, WEBSERVICE_COMPANY_INFO);

                        foreach (JToken jQueriedLine in jQueriedData)
                        {
                            foreach (KeyValuePair<string, JToken> jQueriedHeader in (JObject)jQueriedLine)
                            {
                                // 过滤掉由 OData 返回的元数据属性，如 @odata.etag
                                if (!jQueriedHeader.Key.Contains("@"))
                                {
                                    XElement xResult = new XElement(jQueriedHeader.Key);
                                    xResult.Value = jQueriedHeader.Value.ToString();
                                    xTransactionEle.Add(xResult);
                                }
                            }
                        }
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Query UDF in header level
        /// </summary>
        /// <param name="xHeaderUDF"></param>
        /// <param name="webServiceName"></param>
        /// <param name="id"></param>
        private void GetHeaderUDF(XElement xHeaderUDF, string webServiceName, string id)
        {
            string sMethodName = "GetHeaderUDF()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sODataFilter = string.Empty;
            string sFieldValue = string.Empty;
            JObject jQueryJson = new JObject();

            // User-defined header values are looked up by the document id in the "No" field, with
            // the id URL-encoded.
            sODataFilter = string.Format("?$filter=No eq '{0}'", Str.ToURLString(id));


            // 组装 HTTP 请求
            var queryUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, webServiceName + "UDF", sODataFilter);
            // The request is sent synchronously by blocking on the task's Result. Any error in the
            // response is then raised by CheckResponseAnyException before the array is read.
            var responses = SendRequest(_HttpClient, jQueryJson, REQUEST_METHOD_GET, queryUrl, false).Result;
            CheckResponseAnyException(responses);
            var jQueriedData = GetResponseJArrayValue(responses);

            foreach (JToken jQueriedLine in jQueriedData)
            {
                string jQueryJsonStr = ((JObject)jQueriedLine).ToString();
                JObject jQueriedHeader = JObject.Parse(jQueryJsonStr);
                XElement xGetHeader = XElement.Load(new XmlNodeReader(JsonConvert.DeserializeXmlNode(jQueryJsonStr, XML_HEADER)));
                foreach (XElement xChildElement in xGetHeader.Elements())
                {
                    // As in the header, only plain fields and fields with a single nested child
                    // are kept. They are flattened to text and copied into the caller's UDF
                    // element.
                    if (xChildElement.Elements().Count() <= 1)
                    {
                        if (!string.IsNullOrEmpty(xChildElement.Value))
                        {
                            sFieldValue = xChildElement.Value;
                            xChildElement.FirstNode.Remove();
                            xChildElement.Value = sFieldValue;
                        }
                        xHeaderUDF.Add(xChildElement);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
    }
}
