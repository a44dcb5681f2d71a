/*
 * Prepares and posts warehouse shipments against a remote OData/API service, using XML order nodes
 * and JSON returned by the service. Sales order and transfer order headers are read by number,
 * merged with values mapped from the matching XML node, and sent back as PATCH requests carrying
 * each record's etag. Open non-item and non-inventory sales lines get their qtyToShip set to the
 * full quantity, and warehouse shipment lines can be reset to zero. Posting calls return shipment
 * and invoice numbers, which are appended to lists the caller owns. Smaller helpers write location
 * and unit-of-measure values into the XML, check for missing quantities, queue warnings in
 * _ResponseStatusList and load partner configuration into _oConfigSettings under PartnerLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using System.Web;

using System.Data;
using System.Data.SqlTypes;
using System.Transactions;
using System.Timers;
using System.Configuration;


using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

using System.Net.Http ;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using Microsoft.CSharp;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Common/Shared Functions
        /// <summary>
        /// Updates open sales order headers that match the incoming order nodes. It fetches the
        /// matching orders in one GET, maps each one from its XML node, then corrects the fields
        /// with CorrectFieldFor945 and sends every header PATCH in a single batch.
        /// </summary>
        private void UpdateSalesHeaderRelatedToWhse945(List<XmlNode> lstOrderNode, string sTMORequestTxnType)//NOSONAR
        {
            string sFunctionName = "UpdateSalesHeaderRelatedToWhse945()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            // This comma list is split into names and handed to CorrectFieldFor945 with every
            // header.
            string sInvalidUDFNames = "TRCStoreCode,TRCDistributionCenterCode,TRCDepartmentNumber,TRCPONumber,TRC3PL,ShipToType,TRCBillofLading,TRCCarrierPro,TRCTrailerNumber,workDescr";
            List<string> lstUDFFieldName = sInvalidUDFNames.Split(',').ToList();
            try
            {
                // With an empty list no request is made and the method only logs its start and
                // end.
                if (lstOrderNode.Count() > 0)
                {
                    // If any node has a missing or empty number, the whole update stops before
                    // anything is sent.
                    if (lstOrderNode.Where(order => string.IsNullOrEmpty(GetNodeValue(order, FIELD_NUMBER))).Count() > 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ORDER_DOCUMENT_NUMBER);
                    }

                    // Duplicate numbers are dropped before building the OR filter. For example,
                    // nodes numbered S1, S1 and S2 give "number eq 'S1' or number eq 'S2'", with
                    // each number first passed through ToURLString.
                    string sNumber = String.Join(" or ", lstOrderNode.Select(p => p.SelectSingleNode(FIELD_NUMBER).InnerText).Distinct()
                                                                     .Select(number => ("number eq '" + number.ToURLString() + "'")));

                    // Only headers of type Order that are not completely shipped come back, so
                    // fully shipped orders are never patched.
                    string sFilterUpSalesHeader = "salesOrders?$filter=(documentType eq 'Order') and (" + sNumber + ") and (completelyShipped eq false)" + "&$select=number,documentType,id,completelyShipped";

                    JArray jArrSourceHeader = GetReturnJArrayByAPI(sFilterUpSalesHeader);
                    // If no open order matched, no PATCH batch is built or sent.
                    if (jArrSourceHeader.Count() > 0)
                    {
                        List<ChildBatchRequest> lstHeaderUpdateBatchRequest = new List<ChildBatchRequest>();
                        jArrSourceHeader.ToList().ForEach(jSourceHeader =>
                        {
            
                            JObject jHeader = new JObject();
                            // When several XML nodes share a number, only the first one supplies
                            // the mapped values.
                            XmlNode xmlHeader = lstOrderNode.Where((header) => (header.SelectSingleNode(FIELD_NUMBER).InnerText == jSourceHeader[FIELD_NUMBER].ToString())).FirstOrDefault();
                            PreparePurchaseHeaderJson(xmlHeader, jHeader, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT);
                            CorrectFieldFor945(jSourceHeader as JObject, ref jHeader, lstUDFFieldName);
                            // Each PATCH is keyed by the fetched number and carries the etag from
                            // the record just read, so it targets the version returned by the GET
                            // above.
                            lstHeaderUpdateBatchRequest.Add(new ChildBatchRequest
                                (
                                    jHeader,
                                    string.Format(WEBSERVICE_API_SALES_ORDER_HEADERS_UPDATE, jSourceHeader[FIELD_NUMBER].ToString().ToURLString()),
                                    jSourceHeader[XML_PO_ODATA_ETAG].ToString(),
                                    REQUEST_METHOD_PATCH
                                ));
                        });                        
                        // All header updates go out in one BatchRequest call rather than one call
                        // per order.
                        BatchRequest(lstHeaderUpdateBatchRequest, true);

                    }
                }
            }
            catch (Exception)
            {
                // Exceptions propagate unchanged, so LogMethodEnded below runs only when the
                // update succeeds.
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Sets qtyToShip to the full quantity on two groups of open sales lines. The first group
        /// is non-item lines with a non-blank type and a positive quantity. The second is item
        /// lines whose InventoryType is not Inventory. The distinct document numbers of the touched
        /// lines are returned through lstPostingSalesOrderNo.
        /// </summary>
        private void UpdateSalesOrderLineRelatedToWhse945(List<string> lstSalesOrderNo, ref List<string> lstPostingSalesOrderNo)//NOSONAR
        {
            string sFunctionName = "UpdateNonItemLineRelatedToWhse945()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            // Results are gathered here and copied to the ref list only after the PATCH batch is
            // sent. When no lines are found, the caller's list is left as it was.
            List<string> lstPostingSalesOrderNoTemp = new List<string>();
            try
            {
                if (lstSalesOrderNo.Count() > 0)
                {
                    // Numbers are not de-duplicated here, so a repeated order number repeats its
                    // OR term without changing the result set.
                    string sDocumentNumber = String.Join(" or ", lstSalesOrderNo.Select(number => ("documentNumber eq '" + number.ToURLString() + "'")));

                    // Non-item lines with a blank type or zero quantity are excluded, as are lines
                    // already completely shipped.
                    string sLineFilterUp = "salesOrderLines?$filter=(documentType eq 'Order') and ("
                                            + sDocumentNumber
                                            + ") and (type ne 'Item') and (type ne ' ') and (quantity gt 0) and (completelyShipped eq false)"
                                            + "&$select=documentType,documentNumber,lineNumber,qtyToShip,quantity,completelyShipped,type,InventoryType";

                    // Item lines are selected only when their InventoryType is not Inventory, and
                    // quantity is not filtered for this group.
                    string sItemFilterUp = "salesOrderLines?$filter=(documentType eq 'Order') and ("
                                            + sDocumentNumber
                                            + ") and (type eq 'Item') and (InventoryType ne 'Inventory') and (completelyShipped eq false)"
                                            + "&$select=documentType,documentNumber,lineNumber,qtyToShip,quantity,completelyShipped,type,InventoryType";

                    // Prepare batch request
                    List<ChildBatchRequest> lstBatchRequest = new List<ChildBatchRequest>()
                    {
                        new ChildBatchRequest(null, sLineFilterUp, null, REQUEST_METHOD_GET),
                        new ChildBatchRequest(null, sItemFilterUp, null, REQUEST_METHOD_GET)
                    };

                    // Both GET queries travel in one batch and each response is handled in the
                    // loop below.
                    List<JToken> lstSourceLineResponse = BatchRequest(lstBatchRequest, true);
                    JArray jArrSourceLine = new JArray();
                    lstSourceLineResponse.ForEach((JToken response) =>
                    {
                        // Adding the selected tokens appends each line on its own, so lines from
                        // both queries end up side by side in one flat array.
                        jArrSourceLine.Add(GetResponseJArrayValue(response.ToString()).Select(sourceLine => sourceLine));
                    });

                    if (jArrSourceLine.Count() > 0)
                    {
                        List<ChildBatchRequest> lstLineUpdateBatchRequest = new List<ChildBatchRequest>();
                        jArrSourceLine.ToList().ForEach(line =>
                        {
                            // Each document number is recorded once, in the order it is first
                            // seen.
                            if (!lstPostingSalesOrderNoTemp.Contains(line[XML_DOCUMENT_NUMBER].Value<string>()))
                            {
                                lstPostingSalesOrderNoTemp.Add(line[XML_DOCUMENT_NUMBER].Value<string>());
                            }
                            
                            JObject jSourceLine = new JObject();
                            // The quantity text is parsed as a decimal and copied to qtyToShip, so
                            // a line with quantity 5 gets qtyToShip 5. Non-numeric text makes
                            // decimal.Parse throw.
                            jSourceLine[FIELD_QTY_TO_SHIP] = decimal.Parse(line[XML_ITEM_QUANTITY].Value<string>());
                            lstLineUpdateBatchRequest.Add(new ChildBatchRequest
                            (
                                jSourceLine,
                                String.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, line["documentNumber"].Value<string>(), line[XML_ITEM_LINENUMBER].Value<string>()),
                                line[XML_PO_ODATA_ETAG].Value<string>(),
                                REQUEST_METHOD_PATCH
                            ));
                        });
                        BatchRequest(lstLineUpdateBatchRequest, true);
                        // The caller's list is replaced here, not appended to.
                        lstPostingSalesOrderNo = lstPostingSalesOrderNoTemp;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Same flow as the sales header update, but for transfer orders. The GET filter comes from
        /// FormUpRequestFilter, no shipped-state condition is applied, and fields are corrected by
        /// CorrectFieldFor945TO with no field-name list.
        /// </summary>
        private void UpdateTransferHeaderRelatedToWhse945(List<XmlNode> lstOrderNode)
        {
            string sFunctionName = "UpdateTransferHeaderRelatedToWhse945()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            try
            {
                if (lstOrderNode.Count() > 0)
                {
                    if (lstOrderNode.Where(order => string.IsNullOrEmpty(GetNodeValue(order, FIELD_NUMBER))).Count() > 0)
                    {
                        throw new Exception(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ORDER_DOCUMENT_NUMBER);
                    }

                    // Get request Filter
                    string sHeaderUpRequestFilter = "?" + FormUpRequestFilter(lstOrderNode, FIELD_NUMBER, "eq", "", true);
                    // The filter is prefixed with "?" so it can be appended directly to the
                    // transfer order header endpoint.
                    JArray jArrTransferHeader = GetReturnJArrayByAPI(WEBSERVICE_API_TRANSFER_ORDER_HEADER + sHeaderUpRequestFilter);

                    // Update Transfer Order
                    if (jArrTransferHeader.Count() > 0)
                    {
                        List<ChildBatchRequest> lstHeaderUpdateReq = new List<ChildBatchRequest>();
                        jArrTransferHeader.ToList().ForEach(jSourceHeader =>
                        {
                            JObject jDestinationHeader = new JObject();
                            // Mapping
                            XmlNode xmlOrderNode = lstOrderNode.Where(xmlHeader => xmlHeader[FIELD_NUMBER].InnerText == jSourceHeader[FIELD_NUMBER].ToString()).FirstOrDefault();
                            // The node is matched through its child element indexer, and the first
                            // match wins. The mapping uses the transfer-order-to-shipment
                            // transaction type.
                            PreparePurchaseHeaderJson(xmlOrderNode, jDestinationHeader, TXN_POST_TRANSFER_ORDER_TO_SHIPMENT);
                            CorrectFieldFor945TO(jSourceHeader as JObject, ref jDestinationHeader);
                            lstHeaderUpdateReq.Add(new ChildBatchRequest(jDestinationHeader, string.Format(WEBSERVICE_API_TRANSFER_ORDER_HEADER_UPDATE, jSourceHeader[FIELD_NUMBER].ToString()
                                                                                                          ), jSourceHeader[XML_PO_ODATA_ETAG].ToString(), REQUEST_METHOD_PATCH));
                        });
                        BatchRequest(lstHeaderUpdateReq, true);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Reads every line of one warehouse shipment and PATCHes qtyToShip to 0 on each line that
        /// passes the check below, sending all of them in one batch.
        /// </summary>
        private void RevertWarehouseShipLine(string sWhseShipNo)
        {
            string sFunctionName = "RevertWarehouseShipLine()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            try
            {
                // Lines are selected only by the shipment's documentNumber. The select list also
                // brings back source order and line numbers.
                string sLineUpRequestFilter = "whseShipLines?$filter=documentNumber eq '" + sWhseShipNo.ToURLString() + "'&$select=" + XML_DOCUMENT_NUMBER + "," + XML_ITEM_LINENUMBER + "," + FIELD_NUMBER + "," + XML_ITEM_QUANTITY + "," + FIELD_QTY_TO_SHIP + ",sourceNo,sourceLineNo";

                // Update WHSE Ship Line
                JArray jArrSourceLine = GetReturnJArrayByAPI(sLineUpRequestFilter);
                // A null or empty result sends nothing.
                if (jArrSourceLine != null && jArrSourceLine.Count() > 0)
                {
                    List<ChildBatchRequest> lstLineUpdateBatchRequest = new List<ChildBatchRequest>();
                    jArrSourceLine.ToList().ForEach(line =>
                    {
                        // Only lines with a readable, non-negative qtyToShip are reset; a missing
                        // or empty value skips the line, and a fractional value is read as a
                        // decimal.
                        if (!string.IsNullOrEmpty(line[FIELD_QTY_TO_SHIP]?.Value<string>()) && decimal.Parse(line[FIELD_QTY_TO_SHIP].Value<string>()) >= 0)
                        {
                            string sLineNo = line[XML_ITEM_LINENUMBER].Value<string>();
                            // The key segment looks like "(documentNumber='<encoded number>',
                            // lineNumber=10000)" and is appended to the warehouse shipment line
                            // endpoint.
                            string sFilterToUpdate = string.Format("(documentNumber='{0}', lineNumber={1})", sWhseShipNo.ToURLString(), sLineNo);

                            JObject jSourceLine = new JObject();
                            // Zero clears the quantity to ship on that line.
                            jSourceLine[FIELD_QTY_TO_SHIP] = 0;
                            lstLineUpdateBatchRequest.Add(new ChildBatchRequest
                            (
                                jSourceLine,
                                WEBSERVICE_API_WHSE_SHIP_LINE + sFilterToUpdate,
                                line[XML_PO_ODATA_ETAG].Value<string>(),
                                REQUEST_METHOD_PATCH
                            ));
                        }
                    });
                    // The lines kept by the check are sent together, each with the etag it was
                    // read with.
                    BatchRequest(lstLineUpdateBatchRequest, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Posts one warehouse shipment through an OData action, passing its number and the
        /// create-invoice flag. The posted warehouse shipment number is returned through
        /// sPostedWhseShipNo. Posted sales shipment and invoice numbers are appended to the
        /// caller's lists.
        /// </summary>
        private void PostWarehouseShipment(string sWhseShipNo, bool bIfCreateInvoice, ref List<string> lstPostedSalesShipNum, ref List<string> lstPostedSalesInvoiceNum,ref string sPostedWhseShipNo)
        {
            string sFunctionName = "PostWarehouseShipment()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            try
            {

                JObject jInput = new JObject();
                jInput["WhseShipmentNo"] = sWhseShipNo;
                jInput["CreateInvoice"] = bIfCreateInvoice;
                JObject jMessage = CreateOrder(jInput, WEBSERVICE_ODATA_POST_WHSE_SHIP);
                // A missing or empty PostedWhseShipmentNo counts as failure and raises an error
                // naming the input shipment.
                if (jMessage["PostedWhseShipmentNo"] != null && !(String.IsNullOrEmpty(jMessage["PostedWhseShipmentNo"].Value<string>())))
                {
                    sPostedWhseShipNo = jMessage["PostedWhseShipmentNo"].Value<string>();
                    // The value is split on semicolons. "SS1;SS2" adds two entries, and a trailing
                    // ";" adds an empty string.
                    lstPostedSalesShipNum.AddRange(jMessage["PostedSalesShipmentNo"].Value<string>().Split(';').ToList());
                    // Invoice numbers are appended only when the response holds a non-empty value.
                    if (jMessage["PostedSalesInvoiceNo"] != null && !(String.IsNullOrEmpty(jMessage["PostedSalesInvoiceNo"].Value<string>())))
                        lstPostedSalesInvoiceNum.AddRange(jMessage["PostedSalesInvoiceNo"].Value<string>().Split(';').ToList());
                }
                else
                {
                    throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_FAILED_WITHOUT_POSTED_WHSE_SHIP_NUMBER, sWhseShipNo));
                }

            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Posts each given sales order through one batch of POST calls to PRIVARACreateShipment,
        /// each carrying the order number and invoice flag. Returned shipment and invoice numbers
        /// are collected.
        /// </summary>
        private void PostRelatedSalesOrderNonItemLine(List<string> lstSalesOrderNum, bool bIfCreateInvoice, ref List<string> lstPostedSalesShipNum, ref List<string> lstPostedSalesInvoiceNum)
        {
            string sFunctionName = "PostRelatedSalesOrderNonItemLine()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            // Results are gathered in these temporary lists first, so an exception while reading
            // responses leaves the caller's lists unchanged.
            List<string> lstTempPostedSalesShipNum = new List<string>();
            List<string> lstTempPostedSalesInvoiceNum = new List<string>();

            try
            {
                // An empty order list sends no batch and adds nothing.
                if (lstSalesOrderNum.Count() > 0)
                {
                    // Construct batch request
                    List<ChildBatchRequest> lstShipCreationBatchRequest = new List<ChildBatchRequest>();
                    lstSalesOrderNum.ForEach(number =>
                    {
                        JObject jInput = new JObject();
                        jInput[BSP_FIELD_SONUM] = number;
                        jInput[BSP_FIELD_CREATEINVOICE] = bIfCreateInvoice;
                        lstShipCreationBatchRequest.Add(new ChildBatchRequest(jInput, "PRIVARACreateShipment", null, REQUEST_METHOD_POST));
                    });

                    // Send out batch request to post sales order, ifCreateInvoice
                    List<JToken> lstShipPostResponse = BatchRequest(lstShipCreationBatchRequest, false);
                    // Each response from the batch, which is sent with false as its second
                    // argument, yields one shipment number and at most one invoice number.
                    lstShipPostResponse.ForEach(response =>
                    {
                        // The value stored under BSP_FIELD_SONUM in each response is what gets
                        // recorded as the posted shipment number.
                        lstTempPostedSalesShipNum.Add(response[BSP_FIELD_SONUM].ToString());
                        if (response[BSP_FIELD_INVOICENUMBER] != null && (!String.IsNullOrEmpty(response[BSP_FIELD_INVOICENUMBER].ToString())))
                            lstTempPostedSalesInvoiceNum.Add(response[BSP_FIELD_INVOICENUMBER].ToString());
                    });

                    // The caller's lists are extended only after every response has been read.
                    lstPostedSalesShipNum.AddRange(lstTempPostedSalesShipNum);
                    lstPostedSalesInvoiceNum.AddRange(lstTempPostedSalesInvoiceNum);
                }
            }
            catch (Exception)
            {
                throw;

            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Builds the line's POST JSON and writes lineNumber and documentNumber into it, replacing
        /// any properties already using those names.
        /// </summary>
        private JToken CreateShipmentLineBackup(ShipmentLine shipmentLine)
        {
            JObject backupShipLine = shipmentLine.ConvertToPOSTJObject();
            backupShipLine["lineNumber"] = shipmentLine.lineNumber;
            backupShipLine["documentNumber"] = shipmentLine.documentNumber;
            return backupShipLine;
        }

        /// <summary>
        /// Builds the keyed URI of one sales order line. With _bIfUseAPI set, the PATCH is queued
        /// in the caller's batch list along with its XML node. Otherwise UpdateOrder sends it at
        /// once. The XML lot data for the line is then updated.
        /// </summary>
        private void UpdateSalesOrderLine(ShipmentLine shipLine, XmlNode xmlShipLine, ref List<ChildBatchRequest> lstLineUpdateBatchRequest)
        {
            string sFunctionName = "UpdateSalesOrderLine()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            string sRequestFilter = string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})?$select={2},{3},{4},{5},{6}",
                                                    shipLine.documentNumber.ToURLString(), shipLine.lineNumber, XML_DOCUMENT_NUMBER, XML_ITEM_LINENUMBER, FIELD_NUMBER, XML_LINE_PRIVARA_LINE_PROCESSED, FIELD_QTY_TO_SHIP);
            // The endpoint depends on _bIfUseAPI, but the key segment and select list are the same
            // for both.
            string sURI = (_bIfUseAPI ? WEBSERVICE_API_SALES_ORDER_LINES : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES) + sRequestFilter;

            JObject jShipLine = shipLine.ConvertToPOSTJObject();
            // The processed flag is sent only when the incoming XML line carries that element.
            // Otherwise the property is dropped from the payload.
            if (xmlShipLine.SelectSingleNode(XML_LINE_PRIVARA_LINE_PROCESSED) == null)
                jShipLine.Remove(XML_LINE_PRIVARA_LINE_PROCESSED);

            if (_bIfUseAPI)
                lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jShipLine, sURI, shipLine.etag, REQUEST_METHOD_PATCH, xmlShipLine));
            else
                UpdateOrder(jShipLine, sURI, shipLine.etag);

            // Lot locations are rewritten only when the line's location changed.
            if (shipLine.locationChanged)
                UpdateLotLocation(shipLine, xmlShipLine);

            // This is always called, and UpdateLotUom itself skips the work when
            // qtyPerUnitOfMeasure is not positive.
            UpdateLotUom(shipLine, xmlShipLine);
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Writes the line's location code onto the XML shipment line and onto Lot elements
        /// anywhere in the same document whose itemNo equals the line's number. Unlike
        /// UpdateLotUom, it does not match on source line, so lots of other lines for the same item
        /// are changed too.
        /// </summary>
        private void UpdateLotLocation(ShipmentLine shmtLine, XmlNode shipmentLine)
        {
            string sFunctionName = "UpdateLotLocation()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            CreateChildNode(shipmentLine, XML_PO_LOCATION_CODE, shmtLine.locationCode);

            // The query runs from the owning document, so it reaches Lot elements outside this
            // shipment line as well.
            XmlNodeList lstLot = shipmentLine.OwnerDocument.SelectNodes("descendant::Lot[itemNo=" + shmtLine.number.ToXMLPathString() + "]");
            if (lstLot != null)
                foreach (XmlNode xmlLot in lstLot)
                    CreateChildNode(xmlLot, XML_PO_LOCATION_CODE, shmtLine.locationCode);

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// When qtyPerUnitOfMeasure is positive, writes it on the item node. It also writes the
        /// location code and qty per unit of measure on each Lot whose itemNo matches and whose
        /// sourceRefNo equals the line number. A zero or negative value changes nothing.
        /// </summary>
        private void UpdateLotUom(ShipmentLine shipLine, XmlNode xmlItemNode)
        {
            string sFunctionName = "UpdateLotUom()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            if (shipLine.qtyPerUnitOfMeasure > 0)
            {
                CreateChildNode(xmlItemNode, FIELD_QTY_PER_UOM, shipLine.qtyPerUnitOfMeasure.ToString());
                XmlNodeList lstLot = xmlItemNode.OwnerDocument.SelectNodes("descendant::Lot[itemNo=" + shipLine.number.ToXMLPathString() + " and sourceRefNo='" + shipLine.lineNumber.ToString() + "']");
                if (lstLot != null)
                    foreach (XmlNode xmlLot in lstLot)
                    {
                        CreateChildNode(xmlLot, XML_PO_LOCATION_CODE, shipLine.locationCode);
                        if (shipLine.qtyPerUnitOfMeasure > 0)
                            CreateChildNode(xmlLot, FIELD_QTY_PER_UOM, shipLine.qtyPerUnitOfMeasure.ToString());
                    }
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        /// <summary>
        /// Reuses the first child element with the given name or creates one, then sets its text.
        /// AppendChild moves an existing child to the end of the parent's children, so repeated
        /// calls update the same element rather than adding duplicates.
        /// </summary>
        private XmlNode CreateChildNode(XmlNode node, string name, string value)
        {
            XmlNode child = node[name];
            if (child == null)
            {
                child = node.OwnerDocument.CreateElement(name);
            }
            child.InnerText = value;
            node.AppendChild(child);
            return child;
        }

        /// <summary>
        /// Throws on the first item whose qtyToShip element is missing or empty, unless its type is
        /// COMMENT in any letter case. An item typed Comment with no quantity passes, while an Item
        /// with an empty quantity stops the shipment.
        /// </summary>
        private void CheckEmptyQtyShipmentLine(List<XmlNode> xmlItemList)
        {
            XmlNode xmlEmptyQty = (from i in xmlItemList
                                   let qty = i[FIELD_QTY_TO_SHIP]?.InnerText
                                   let type = i[BSP_FIELD_ITEM_TYPE]?.InnerText?.ToUpper()
                                   where string.IsNullOrEmpty(qty) && !("COMMENT".Equals(type))
                                   select i).FirstOrDefault();
            if (xmlEmptyQty != null)
            {
                // The message shows the item's number text, or nothing if the element is missing.
                throw new Exception(string.Format("Error: Unable to create shipment.  {0} does not have a quantity.", xmlEmptyQty["number"]?.InnerText));
            }
        }

        /// <summary>
        /// Turns each queued message into an export-mode Warning status appended to
        /// _ResponseStatusList, then clears the caller's list so the same warnings are not written
        /// twice.
        /// </summary>
        private void WriteDocWarningMessage(List<string> WarningMessageList, string sTransactionType, string sTransactionKey, string sTransactionID)
        {
            string sFunctionName = "WriteDocWarningMessage()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            if (WarningMessageList.Count() > 0)
            {
                foreach (string sMessage in WarningMessageList)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, sMessage, TransactionMode.Export, sTransactionType, sTransactionKey, sTransactionID, ""));
                }
                WarningMessageList.Clear();
            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Get partner level configuration setting for given document type.
        /// </summary>
        /// <param name="sAcctId">The account id.</param>
        /// <param name="sDocument">The document type.</param>
        private void GetPartnerLevelConfigSettings(string sAcctId, string sDocument)
        {
            string sFunctionName = "GetPartnerLevelConfigSettings()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);
            var doc = new XmlDocument();
            var configXml = doc.CreateElement("Config");
            // Fetching, logging, setting _partnerId and adding to _oConfigSettings all happen
            // inside one lock, so concurrent calls cannot interleave these shared updates.
            lock (PartnerLock)
            {                
                string strConfigXml = RequestTransactionConfiguration(sAcctId, sDocument);
                // An empty configuration leaves the Config element empty for logging, but the
                // empty value is still added to _oConfigSettings below.
                if (!string.IsNullOrEmpty(strConfigXml))
                {
                    doc.LoadXml(strConfigXml);
                    // The loaded root element is moved under a detached Config element that is
                    // used only to build the trace message.
                    configXml.AppendChild(doc.DocumentElement);
                }

                LogTrace(string.Format(PARTNER_LEVEL_CONFIG_STRING, sAcctId, sDocument, ReqParamToString(configXml)));
                _partnerId = sAcctId;
                // The settings store receives the raw XML string together with the account and
                // document type, not the Config element.
                _oConfigSettings.Add(strConfigXml, sAcctId, sDocument);

            }
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion
    }
}
