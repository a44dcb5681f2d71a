/*
 * Posts a warehouse shipment from an inbound shipment request and adjusts the related orders in
 * the ERP web services. CreatePostedWarehouseShipment is the main path: it reads the Shipment,
 * Order, Item, Lot and Pack nodes from the request, merges and checks the item lines, updates the
 * shipment header, order headers, shipment lines, sales order lines and lot/serial assignments,
 * then posts and records response statuses. The other methods add request lines missing from a
 * sales order, reset the processed flag on inventory lines, and delete the newest lot/serial
 * assignments of an order line. The shared field _bIfUseAPI chooses between requests queued into
 * one batch (API) and requests sent one at a time (OData); CreatePostedWarehouseShipment sets it
 * to true for everything it calls.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;
using Obdalia.Int.Pub.Log;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Adds each request line that has a quantity and a number but no matching line on the
        /// sales order, when it is not an Item or is an Item whose catalog type is not Inventory.
        /// New lines are numbered upward from the order's highest line number. They are created at
        /// once in OData mode, or queued and sent as one batch in API mode. The new line numbers
        /// and whether any line was added go back through the ref parameters.
        /// </summary>
        private void ProcessAdditionalNonItemLineIn945(List<XmlNode> lstLineNode, string sOrderNum, string sTMORequestTxnType, ref List<int> lstBackupDeleteLineNum, ref bool bHasAdditionalLine)
        {
            string RequestMethodName = "ProcessAdditionalNonItemLineIn945()";

            LogMethodStarted(_sCLASS_NAME, RequestMethodName);

            // Collected locally and copied to the ref output only at the end, or in the catch in
            // OData mode, so a failed API batch leaves the caller's list unchanged.
            List<int> lstTempBackupDeleteLineNum = new List<int>();
            bool bAddingNewLine = false;

            try
            {
                CheckEmptyQtyShipmentLine(lstLineNode);

                // The existing order lines serve twice: as the base for new line numbers and as
                // the set that request lines are matched against.
                JArray jArrSourceLine = _bIfUseAPI
                    ? GetReturnJArrayByAPI("salesOrderLines?$filter=documentNumber eq '" + Str.ToURLString(sOrderNum) + "' and documentType eq 'Order'")
                    : GetReturnJArray(string.Format("?$filter=documentNumber eq '{0}' and documentType eq 'Order'", Str.ToURLString(sOrderNum)), WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);

                int iMaxLineNum = GetMaxLineNo(jArrSourceLine);

                // Lines without an item type default to "Item". This must run before the item
                // filter is built, so these lines also get the inventory-type check below.
                lstLineNode.Where(line => string.IsNullOrEmpty(GetNodeValue(line, BSP_FIELD_ITEM_TYPE)))
                           .ToList()
                           .ForEach(line => CreateChildNode(line, BSP_FIELD_ITEM_TYPE, "Item"));

                // Builds one OR clause over the distinct item numbers, e.g. numbers A and B give
                // "number eq 'A' or number eq 'B'"; the clause is empty when no Item line has a
                // number.
                string sItemFilter = string.Join(" or ", lstLineNode.Where(line => GetNodeValue(line, BSP_FIELD_ITEM_TYPE).Equals("Item") && !string.IsNullOrEmpty(GetNodeValue(line, "number")))
                                                                    .Select(line => GetNodeValue(line, "number"))
                                                                    .Distinct()
                                                                    .Select(number => "number eq '" + Str.ToURLString(number) + "'"));

                // With an empty clause no $filter part is added to the item query.
                string sFilter = string.IsNullOrEmpty(sItemFilter) ? string.Empty : "&$filter=(" + sItemFilter + ")";

                List<JToken> lstJInventoryItem = GetReturnJArray("?$select=number,type" + sFilter, WEBSERVICE_ODATA_PRIVARA_ITEM_DETAIL).ToList();

                List<ChildBatchRequest> lstLineCreationBatchRequest = new List<ChildBatchRequest>();

                // A line is a candidate only with both a quantity to ship and a number, and only
                // when GetMatchedLine finds no existing order line for its number and line number.
                lstLineNode.Where(line => !string.IsNullOrEmpty(GetNodeValue(line, FIELD_QTY_TO_SHIP)) && !string.IsNullOrEmpty(GetNodeValue(line, "number")))
                           .Where(line => GetMatchedLine(jArrSourceLine, GetNodeValue(line, "number"), GetNodeValue(line, "lineNumber"), false, false) == null)
                           .Where(line => !GetNodeValue(line, BSP_FIELD_ITEM_TYPE).Equals("Item")
                                          || GetNodeValue(line, BSP_FIELD_ITEM_TYPE).Equals("Item")
                                             && lstJInventoryItem.FirstOrDefault(item => item["number"].ToString().Equals(GetNodeValue(line, "number"))
                                                                                         && item[BSP_FIELD_ITEM_TYPE].ToString().Equals("Inventory")) == null)
                           .ToList()
                           .ForEach(line =>
                           {
                               // Set inside the loop, so it stays false when no line qualifies.
                               bAddingNewLine = true;

                               JObject jLine = new JObject();

                               // SelectSingleNode returns null for a missing child, so the node is
                               // created first for the InnerText assignment below.
                               if (line.SelectSingleNode("lineNumber") == null)
                               {
                                   CreateChildNode(line, "lineNumber", string.Empty);
                               }

                               CreateChildNode(line, "isNewAdded", true.ToString());

                               // Each new line takes the next step of 10000. With a highest
                               // existing number of 30000, two new lines get 40000 and 50000, and
                               // the XML line gets the same number as its JSON.
                               iMaxLineNum += 10000;
                               line.SelectSingleNode("lineNumber").InnerText = iMaxLineNum.ToString();

                               // The key assignments below run after these two calls, so they
                               // decide the number, type, quantity and document values sent for
                               // the line.
                               SetItemType(jLine, line, sTMORequestTxnType, sOrderNum, false, false);
                               PrepareLineJson(line, jLine, sTMORequestTxnType, null);

                               jLine["lineNumber"] = iMaxLineNum;
                               jLine[XML_DOCUMENT_TYPE] = "Order";
                               jLine["documentNumber"] = sOrderNum;
                               // decimal.Parse throws on a non-numeric quantity, which falls into
                               // the catch below.
                               jLine["quantity"] = decimal.Parse(GetNodeValue(line, FIELD_QTY_TO_SHIP));
                               jLine["number"] = GetNodeValue(line, "number");

                               if (_bIfUseAPI)
                               {
                                   lstLineCreationBatchRequest.Add(new ChildBatchRequest(jLine, WEBSERVICE_API_SALES_ORDER_LINES, null, REQUEST_METHOD_POST, null));
                               }
                               else
                               {
                                   CreateOrder(jLine, WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES, null, false);
                               }

                               // These numbers are handed back to the caller so it can delete the
                               // lines added here: a line is counted once it is created or queued.
                               lstTempBackupDeleteLineNum.Add(iMaxLineNum);
                           });

                // Every queued line goes out in a single batch after the loop, so in API mode no
                // line is created until this call.
                if (_bIfUseAPI)
                {
                    BatchRequest(lstLineCreationBatchRequest, true);
                }

                // Reached only on success; both ref outputs are replaced, not appended to.
                lstBackupDeleteLineNum = lstTempBackupDeleteLineNum;
                bHasAdditionalLine = bAddingNewLine;
            }
            catch (Exception)
            {
                // In OData mode each line exists once it is created, so when a later line fails
                // the lines already created still reach the caller, which deletes them.
                if (!_bIfUseAPI)
                {
                    lstBackupDeleteLineNum = lstTempBackupDeleteLineNum;
                }
                throw;
            }

            // Not reached when an exception is rethrown.
            LogMethodEnded(_sCLASS_NAME, RequestMethodName);
        }

        /// <summary>
        /// Sets the processed flag to false on every order line of type Item whose inventory type
        /// is present and is not non-inventory, and that carries the processed field. Lines without
        /// the processed field are skipped. Each update carries the line's etag, queued into one
        /// batch in API mode or sent at once in OData mode.
        /// </summary>
        private void MarkItemToUnProcess(string sOrderNumber)
        {
            string RequestMethodName = "MarkItemToUnProcess()";

            LogMethodStarted(_sCLASS_NAME, RequestMethodName);

            List<ChildBatchRequest> lstBatchRequest = new List<ChildBatchRequest>();

            JArray jaLines = _bIfUseAPI
                ? GetReturnJArrayByAPI("salesOrderLines?$filter=documentNumber eq '" + Str.ToURLString(sOrderNumber) + "' and documentType eq 'Order'")
                : GetReturnJArray(string.Format("?$filter=documentNumber eq '{0}' and documentType eq 'Order'", Str.ToURLString(sOrderNumber)), WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);

            foreach (JObject jLine in jaLines)
            {
                if (jLine[XML_LINE_LEVEL_INVENTORY_TYPE] != null
                    && jLine[BSP_FIELD_ITEM_TYPE].ToString() == "Item"
                    && jLine[XML_LINE_LEVEL_INVENTORY_TYPE].ToString() != XML_LINE_INVENTORY_TYPE_NON_INVENTORY
                    && jLine[XML_LINE_PRIVARA_LINE_PROCESSED] != null)
                {
                    JObject jUpdateValues = new JObject();
                    jUpdateValues[XML_LINE_PRIVARA_LINE_PROCESSED] = false;

                    // Both forms address a single line by order number and line number; the OData
                    // form uses the composite key syntax with documentType fixed to 'Order'.
                    string sRequestUrl = _bIfUseAPI
                        ? string.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, Str.ToURLString(sOrderNumber), jLine["lineNumber"].Value<string>())
                        : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES + string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})?$select=documentNumber,lineNumber,number," + XML_LINE_PRIVARA_LINE_PROCESSED, Str.ToURLString(sOrderNumber), jLine["lineNumber"].Value<string>());

                    if (_bIfUseAPI)
                    {
                        lstBatchRequest.Add(new ChildBatchRequest(jUpdateValues, sRequestUrl, jLine[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH, null));
                    }
                    else
                    {
                        UpdateOrder(jUpdateValues, sRequestUrl, jLine[XML_PO_ODATA_ETAG].ToString());
                    }
                }
            }

            // An empty list is still passed to BatchRequest when no line qualifies.
            if (_bIfUseAPI)
            {
                BatchRequest(lstBatchRequest, true);
            }

            LogMethodEnded(_sCLASS_NAME, RequestMethodName);
        }

        /// <summary>
        /// Deletes the last count lot/serial assignment entries recorded for one order line, in the
        /// order the service returns them. With five entries and a count of 2, the entries at
        /// positions 3 and 4 are deleted; a count of 0 deletes nothing. sLineNumber must parse as
        /// an int.
        /// </summary>
        private void RollBackLotSerialForItem(string salesOrderNum, string sLineNumber, int count)
        {
            string RequestMethodName = "RollBackLotSerialForItem()";

            LogMethodStarted(_sCLASS_NAME, RequestMethodName);

            // The line number is parsed and written back unquoted because sourceRefNo is compared
            // as a number; "010000" becomes 10000.
            string sRequestUri = string.Format("?$filter=sourceID eq '{0}' and sourceRefNo eq {1}&$select=entryNo,positive,sourceRefNo", Str.ToURLString(salesOrderNum), int.Parse(sLineNumber));

            JArray jaLotSerial = GetReturnJArray(sRequestUri, WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);

            if (jaLotSerial != null)
            {
                for (int iIndex = jaLotSerial.Count - count; iIndex < jaLotSerial.Count; iIndex++)
                {
                    // Each entry is keyed by entryNo and positive; the boolean is lowercased so it
                    // reads as an OData literal such as true.
                    string sDeleteUrl = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM,
                                                      _sBaseUrl,
                                                      WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL,
                                                      string.Format("entryNo={0},positive={1}",
                                                                    Str.ToURLString(jaLotSerial[iIndex][XML_ENTRYNO].ToString()),
                                                                    jaLotSerial[iIndex][XML_POSITIVE].ToString().ToLower()));

                    // .Result blocks until the response arrives, so deletes run one after another.
                    string sResponse = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sDeleteUrl, false).Result;

                    // A failed delete throws here and stops the loop; entries deleted before it
                    // stay deleted.
                    CheckResponseAnyException(sResponse);
                }
            }

            LogMethodEnded(_sCLASS_NAME, RequestMethodName);
        }

        /// <summary>
        /// Only for the four SOIP/SOITP transaction types, each item's quantity must equal the sum
        /// of its Pack descendants' quantities. An item of 10 with packs of 4 and 6 passes, while 4
        /// and 5 throws. An item with no packs sums to 0, and a missing item quantity reads as 0
        /// through Convert.ToDecimal.
        /// </summary>
        private void ValidatePackQty(string shipmentType, List<XmlNode> itemList, string sQtyField = "qtyToShip")
        {
            string RequestMethodName = "ValidatePackQty()";

            LogMethodStarted(_sCLASS_NAME, RequestMethodName);

            if (shipmentType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOIP)
                || shipmentType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOITP)
                || shipmentType.Equals(TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP)
                || shipmentType.Equals(TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP))
            {
                foreach (XmlNode itemNode in itemList)
                {
                    decimal dItemQty = Convert.ToDecimal(itemNode[sQtyField]?.InnerText);
                    decimal dPackQty = default(decimal);

                    // descendant:: collects packs at any depth below the item, nested packs
                    // included.
                    foreach (XmlNode packNode in itemNode.SelectNodes("descendant::Pack"))
                    {
                        if (packNode[sQtyField] == null)
                        {
                            throw new Exception("Package quantity for SOIP/SOITP should not be empty.");
                        }

                        dPackQty += decimal.Parse(packNode[sQtyField].InnerText);
                    }

                    if (dItemQty != dPackQty)
                    {
                        throw new Exception("Package Quantity mismatched with Item Quantity.");
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, RequestMethodName);
        }

        /// <summary>
        /// Runs the whole posting of a warehouse shipment request. It requires a shipment number
        /// and an existing shipment with at least one item line, and it branches on whether the
        /// source document is a transfer order. Posting is optional per configuration: when it is
        /// skipped the shipment is only updated, and an OK status is recorded for the shipment.
        /// </summary>
        private void CreatePostedWarehouseShipment(XmlNode xmlRequest)
        {
            string RequestMethodName = "CreatePostedWarehouseShipment()";

            LogMethodStarted(_sCLASS_NAME, RequestMethodName);

            string sPostedWhseShipment = "Posted Warehouse Shipment";
            string sTxnType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            List<string> lstPostedShipmentNo = new List<string>();
            List<string> lstPostedInvoiceNo = new List<string>();
            List<string> lstSalesOrderNo = new List<string>();
            Dictionary<string, string> dicOrderNoWithShipNo = new Dictionary<string, string>();
            string sPostedWhseShipNo = string.Empty;
            // Set elsewhere; it chooses between the transfer-order and sales-order paths
            // throughout this method.
            bool bBasedOnTransferOrder = _s945SourceDoc == "Transfer Order";

            try
            {
                // Lots and packs are read once from the whole request. Later lot and package steps
                // therefore use these original nodes, while the item lines are replaced by the
                // merged list.
                XmlNode xmlShipmentNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, "Shipment"));
                List<XmlNode> lstOrderNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Order")).Cast<XmlNode>().ToList();
                List<XmlNode> lstLineNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
                List<XmlNode> lstLotNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();
                List<XmlNode> lstPackNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_PACK)).Cast<XmlNode>().ToList();

                if (string.IsNullOrEmpty(xmlShipmentNode.SelectSingleNode(XML_WHSE_SHIPMENT_NUMBER)?.InnerText))
                {
                    throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_NUMBER);
                }

                string sWhseShipNo = xmlShipmentNode.SelectSingleNode(XML_WHSE_SHIPMENT_NUMBER).InnerText;

                // Defaults when unset: lot override off, export as invoice off, posting of
                // transfer-based shipments off, posting of sales-based shipments on.
                bool bLotOverride = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_LOTOVERRIDE, false);
                bool bExportAsInvoice = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_EXPORTASINOIVE, false);
                bool bPostTransferOrderToShipment = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_POST_TRANSFER_ORDER_TO_SHIPMENT, false);
                bool bPostWarehouseShipment = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_POST_WAREHOUSE_SHIPMENT, true);

                // Every helper called below therefore uses the API form, and the field stays true
                // after this method returns.
                _bIfUseAPI = true;

                // The company ID is looked up only while no base API URL is known.
                if (_bIfUseAPI && string.IsNullOrEmpty(_sBaseAPIURL))
                {
                    GetCompanyIDForAPI();
                }

                if (CheckWarehouseShipmentExisting(sWhseShipNo))
                {
                    if (lstLineNode == null || lstLineNode.Count() == 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_CANNOT_SENT_0_ITEM_LINES);
                    }

                    // Later steps, pack validation included, work on the list this call returns
                    // rather than on the request's own Item nodes.
                    lstLineNode = Sum945OrASNLineByKey(lstLineNode, true, false);

                    // Packs are checked after the lines are merged, so pack sums are compared with
                    // the merged quantities, and before anything is written, so a mismatch leaves
                    // the shipment and its orders as they were.
                    ValidatePackQty(sTxnType, lstLineNode, FIELD_QTY_TO_SHIP);

                    // The header update of user-defined fields runs only when the extension
                    // version is at least 8.9.0.14.
                    if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))
                    {
                        UpdateWhseShipmentHeader(xmlShipmentNode, sWhseShipNo);
                    }

                    if (!bBasedOnTransferOrder)
                    {
                        UpdateSalesHeaderRelatedToWhse945(lstOrderNode, sTxnType);
                    }
                    else if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.7.0.32"))
                    {
                        UpdateTransferHeaderRelatedToWhse945(lstOrderNode);
                    }

                    // Shipment lines are updated on both paths, after the headers.
                    UpdateWarehouseShipmentLine(lstLineNode, sWhseShipNo);

                    if (!bBasedOnTransferOrder)
                    {
                        // Fills lstSalesOrderNo through ref; that list decides below whether
                        // non-item lines are posted.
                        UpdateSalesOrderLineRelatedToWhse945(lstLineNode.Select(line => GetNodeValue(line, "documentNumber")).Distinct().ToList(), ref lstSalesOrderNo);
                    }

                    // Lot/serial data is written only when lot override is enabled and the request
                    // holds lots.
                    if (bLotOverride && lstLotNode != null && lstLotNode.Any())
                    {
                        List<string> lstDocNo = lstLineNode.Select(line => line["documentNumber"]?.InnerText.Trim())
                                                           .Where(sDocNo => !string.IsNullOrEmpty(sDocNo))
                                                           .Distinct()
                                                           .ToList();

                        // Lots are assigned to documents by their source ID, so a single lot
                        // without one stops the run before any lot is written.
                        if (lstLotNode.Exists(xmlLotNode => string.IsNullOrEmpty(xmlLotNode[FIELD_SOURCEID]?.InnerText)))
                        {
                            throw new Exception(MSG_ERROR_SOURCEID_IS_REQUIRED_BUT_EMPTY);
                        }

                        SetWhseShipLineSubLotQtyPerUom(lstLineNode);

                        // Lines and lots are grouped per document number, and a document is
                        // skipped unless it has both; each sales document gets a fresh lot-to-line
                        // dictionary.
                        lstDocNo.ForEach(sDocNo =>
                        {
                            Dictionary<string, int> dicLotLine = new Dictionary<string, int>();

                            List<XmlNode> lstDocLineNode = lstLineNode.Where(node => node["documentNumber"]?.InnerText == sDocNo)?.ToList();
                            List<XmlNode> lstDocLotNode = lstLotNode.Where(node => node[FIELD_SOURCEID]?.InnerText == sDocNo)?.ToList();

                            if (lstDocLineNode != null && lstDocLineNode.Any() && lstDocLotNode != null && lstDocLotNode.Any())
                            {
                                if (!bBasedOnTransferOrder)
                                {
                                    ProcessLotSerial(lstDocLotNode, sDocNo, lstDocLineNode, dicLotLine, false, null);
                                }
                                else
                                {
                                    ProcessLotSerial944_945TO(lstDocLotNode, sDocNo, lstDocLineNode, true);
                                }
                            }
                        });
                    }

                    // Non-item lines of the affected sales orders are posted before the warehouse
                    // shipment, filling the same shipment and invoice number lists.
                    if (lstSalesOrderNo.Count() > 0)
                    {
                        PostRelatedSalesOrderNonItemLine(lstSalesOrderNo, bExportAsInvoice, ref lstPostedShipmentNo, ref lstPostedInvoiceNo);
                    }

                    // Transfer-based shipments post only with the transfer setting on, and
                    // sales-based ones only with the warehouse shipment setting on.
                    if ((bBasedOnTransferOrder && bPostTransferOrderToShipment) || (!bBasedOnTransferOrder && bPostWarehouseShipment))
                    {
                        // Returns the posted warehouse shipment number used for the package lookup
                        // and the status entries below.
                        PostWarehouseShipment(sWhseShipNo, bExportAsInvoice, ref lstPostedShipmentNo, ref lstPostedInvoiceNo, ref sPostedWhseShipNo);

                        if (!bBasedOnTransferOrder && lstPackNode != null && lstPackNode.Count() > 0)
                        {
                            // The posted lines link each source order to its posted shipment
                            // number, which packages are recorded against.
                            JArray jaPostedWhseLines = GetReturnJArray(string.Format("?$filter=No eq '{0}'&$select=sourceNo,sourceLineNo,description,postedSourceNo,invoiceNo", Str.ToURLString(sPostedWhseShipNo)), WEBSERVICE_ODATA_POSTED_WHSE_SHIP_LINE);

                            List<JToken> lstJPostedWhseLine = jaPostedWhseLines?.ToList();

                            lstJPostedWhseLine.ForEach(line =>
                            {
                                // Only the first posted line of each source order is kept, so each
                                // order maps to one posted shipment number.
                                if (!dicOrderNoWithShipNo.ContainsKey(line[XML_SOURCE_NO].Value<string>()))
                                {
                                    dicOrderNoWithShipNo.Add(line[XML_SOURCE_NO].Value<string>(), line["postedSourceNo"].Value<string>());
                                }
                            });

                            dicOrderNoWithShipNo.ToList().ForEach(pair =>
                            {
                                // Keyed by "LN|" plus the source line number, e.g. "LN|10000", and
                                // passed with the order's packages.
                                Dictionary<string, string> dicItemDescription = new Dictionary<string, string>();

                                lstJPostedWhseLine.Where(line => line[XML_SOURCE_NO].Value<string>().Equals(pair.Key))
                                                  .ToList()
                                                  .ForEach(line => dicItemDescription.Add("LN|" + line[XML_SOURCE_LINE_NO].Value<string>(), line["description"].Value<string>()));

                                // Both conditions are (type && match) joined by ||. SOIP/SOITP
                                // packs sit inside an Item, so the enclosing Item's document
                                // number is checked. SOPI/SOTPI items sit inside a Pack, so the
                                // first Item below the pack is checked. Packs of other transaction
                                // types match neither condition.
                                ProcessPackage(lstPackNode.Where(pack => (sTxnType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOIP) || sTxnType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOITP))
                                                                         && pack.SelectSingleNode("ancestor::Item").SelectSingleNode("documentNumber").InnerText.Equals(pair.Key)
                                                                         || (sTxnType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOPI) || sTxnType.Equals(TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOTPI))
                                                                         && pack.SelectSingleNode("descendant::Item").SelectSingleNode("documentNumber").InnerText.Equals(pair.Key))
                                                          .ToList(),
                                               pair.Value, sTxnType, dicItemDescription, pair.Key, FIELD_QTY_TO_SHIP);
                            });

                            dicOrderNoWithShipNo.Clear();
                        }

                        // One OK status per posted shipment; posted invoices are reported only
                        // when export as invoice is on.
                        lstPostedShipmentNo.ForEach(number =>
                        {
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Shipment", number, number, ""));
                        });

                        if (bExportAsInvoice)
                        {
                            lstPostedInvoiceNo.ForEach(number =>
                            {
                                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Posted Invoice", number, number, ""));
                            });
                        }

                        // The partial-shipment warning is added before the final OK status for the
                        // posted warehouse shipment.
                        if (CheckIfWhseShipPartiallyShipped(sWhseShipNo))
                        {
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Warning: A partial shipment was created for Warehouse Shipment {0}.", sWhseShipNo), TransactionMode.Export, sPostedWhseShipment, sPostedWhseShipNo, sPostedWhseShipNo, ""));
                        }

                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sPostedWhseShipment, sPostedWhseShipNo, sPostedWhseShipNo, ""));
                    }
                    else
                    {
                        // Only transfer-based shipments get the warning that the shipment was
                        // updated without posting.
                        if (bBasedOnTransferOrder)
                        {
                            _WarningMessageList.Add(string.Format(MSG_WARNING_WS_UPDATED, sWhseShipNo));
                            WriteDocWarningMessage(_WarningMessageList, "Warehouse Shipment", sWhseShipNo, sWhseShipNo);
                        }

                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, "Warehouse Shipment", sWhseShipNo, sWhseShipNo, ""));
                    }
                }
                else
                {
                    throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_NOT_EXISTING, sWhseShipNo));
                }
            }
            catch (Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, RequestMethodName);
        }

        /// <summary>
        /// Copies the shipment node's direct child elements whose names start with "UDF" into one
        /// header update, e.g. &lt;UDF1&gt;abc&lt;/UDF1&gt; becomes {"UDF1":"abc"}. It sends the
        /// update only when at least one such field exists. The shipment is looked up first for its
        /// etag, and that lookup runs even when no field is sent.
        /// </summary>
        private void UpdateWhseShipmentHeader(XmlNode xmlShipNode, string sWhseShipNo)
        {
            string RequestMethodName = "UpdateWhseShipmentHeader()";

            LogMethodStarted(_sCLASS_NAME, RequestMethodName);

            string sRequestUri = "?$select=number";
            JArray jaWhseShipment = null;

            try
            {
                sRequestUri += string.Format("&$filter=(number eq '{0}')", Str.ToURLString(sWhseShipNo));
                jaWhseShipment = GetReturnJArray(sRequestUri, WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST);
            }
            catch (Exception)
            {
                throw;
            }

            JObject jUpdateValues = new JObject();

            if (xmlShipNode.HasChildNodes)
            {
                jUpdateValues.Add(Extension.ToXElement(xmlShipNode).Elements()
                                           .Where(element => element.Name.ToString().StartsWith("UDF"))
                                           .Select(element => new JProperty(element.Name.ToString(), element.Value)));
            }

            if (jUpdateValues.Count > 0)
            {
                // Uses the etag of the first shipment returned for the number; the caller has
                // already confirmed that the shipment exists.
                JToken jWhseShipment = jaWhseShipment[0];
                string sRequestUrl = string.Format(WEBSERVICE_UPDATE_WHSE_SHIPMENT_HEADER, sWhseShipNo);

                UpdateOrder(jUpdateValues, sRequestUrl, jWhseShipment[XML_PO_ODATA_ETAG].ToString());
            }

            LogMethodEnded(_sCLASS_NAME, RequestMethodName);
        }
    }
}
