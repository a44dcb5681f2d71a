/*
 * Prepares shipment confirmations against Dynamics 365 Business Central sales order lines and
 * warehouse shipment lines. ProcessLineForShipment reads the order's current lines and turns each
 * incoming XML line into a ShipmentLine, queuing or sending a qtyToShip update for it. It then
 * makes a second pass over the order's lines to zero or correct qtyToShip on the remaining lines,
 * and reports back through ref parameters and the shared _WarningMessageList.
 * RevertUpdateShippedQty subtracts recorded amounts from line quantities. The warehouse methods
 * check that a warehouse shipment header exists and set qtyToShip on its lines in one batch; on
 * any failure they call RevertWarehouseShipLine and rethrow. When _bIfUseAPI is set, updates are
 * collected as ChildBatchRequest lists and sent by BatchRequest; otherwise each one goes out at
 * once through UpdateOrder.
 */
using System;
using System.Data;
using System.Xml;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    ///  help access the Dynamics 365 BC API.
    /// </summary>
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Process Line For Shipment
        /// <summary>
        /// Applies an incoming shipment to sales order sOrderNo in two phases: per incoming line,
        /// then over every order line read from BC. jArrSourceLineCopy is replaced with a copy of
        /// the fetched lines, and jArrUpdatedLineCopy gets one CreateShipmentLineBackup entry per
        /// incoming line. bNotPostSalesOrder is only ever set to true here and is never cleared.
        /// The method throws when the version rule on decimal quantities fails, or when the
        /// positive qtyToShip values sum to zero.
        /// </summary>
        private void ProcessLineForShipment(
            List<XmlNode> lstLineNode, string sOrderNo, bool bIfPartialShipped,
            Dictionary<string, string> dicDescWithItemNoOrLineNo, ref JArray jArrSourceLineCopy, ref JArray jArrUpdatedLineCopy, 
            bool bNotPostIncompleteSalesOrder, ref bool bNotPostSalesOrder)
        {
            string sSERVICE_NAME = "ProcessLineForShipment()";
            // LogMethodEnded at the bottom is reached only when nothing in between throws.
            LogMethodStarted(_sCLASS_NAME, sSERVICE_NAME);

            #region validate if contain any line with empty qtyShip value
            // Runs first, before the order lines are read or any update is queued.
            CheckEmptyQtyShipmentLine(lstLineNode);
            #endregion

            #region Check if contain any QtyToShip decimal value, if contain, and TRC Ext ver < 8.5.2.51, throw error
            int iIntegerCompatibleQtyToShip = 0;
            if (!_vPRIVARAExtVersion.Validate(">=", "8.5.2.51"))
            {
                if (lstLineNode.Where(line => !int.TryParse(GetNodeValue(line, FIELD_QTY_TO_SHIP), out iIntegerCompatibleQtyToShip)).Count() > 0)
                {
                    throw new Exception(string.Format(MESSAGE_ERROR_945_SHIPMENT_QTY_TO_SHIP_CANNOT_BE_DECIMAL_FOR_LOW_VERSION, _vPRIVARAExtVersion));
                }
            }
            #endregion

            #region Get Source Line
            // Reads every line of order sOrderNo with document type Order, from the API
            // salesOrderLines endpoint or the OData sales document lines service, depending on
            // _bIfUseAPI. The order number is URL-escaped before it goes into the filter. This one
            // array is handed to each ShipmentLine and is also walked by the second pass.
            JArray jArrSourceLine = _bIfUseAPI ? GetReturnJArrayByAPI("salesOrderLines?$filter=documentNumber eq '" + Str.ToURLString(sOrderNo) + "' and documentType eq 'Order'")
                                               : GetReturnJArray(string.Format("?$filter=documentNumber eq '{0}' and documentType eq 'Order'", Str.ToURLString(sOrderNo)), 
                                                                 WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES);
            // The ref parameter receives a Copy, which in Newtonsoft is a deep clone, so later
            // changes to jArrSourceLine do not reach it.
            jArrSourceLineCopy = jArrSourceLine.Copy();
            #endregion

            // Set when any line reports an overship; it only drives the warning added at the end.
            bool bIfOverShipped = false;
            // Sums only positive qtyToShip values. For example, lines with 3, 0 and -2 give 3,
            // while 0, 0 and -2 give 0 and abort below.
            decimal dAllQtyToShip = 0;
            // Collects PATCH requests for the incoming lines; it is sent only in API mode, after
            // the loop.
            List<ChildBatchRequest> lstLineUpdateBatchRequest = new List<ChildBatchRequest>();
            #region Update qtyToShip via API for Shipment Line from $BATCH request
            foreach (XmlNode line in lstLineNode)
            {
                // Process Line
                ShipmentLine shipLine = new ShipmentLine(line, jArrSourceLine, sOrderNo, bIfPartialShipped, LogTrace, LogMethodStarted, LogMethodEnded, LogException);
                // One backup per incoming line, added before that line's update is queued and in
                // the same order as lstLineNode.
                jArrUpdatedLineCopy.Add(CreateShipmentLineBackup(shipLine));

                // Record dAllQtyToShip
                dAllQtyToShip += (shipLine.qtyToShip > 0) ? shipLine.qtyToShip : 0;

                #region Update QtyToShip
                // The request list goes in by ref so UpdateSalesOrderLine can add to it. The
                // description stored just after uses indexer assignment, so when two lines share a
                // descDicKey the later line's description wins.
                UpdateSalesOrderLine(shipLine, line, ref lstLineUpdateBatchRequest);
                #endregion

                // Record description of the changed line
                dicDescWithItemNoOrLineNo[shipLine.descDicKey] = shipLine.description;
                // A single overshipped line is enough to raise the order-level warning.
                if (shipLine.isOverShip) { bIfOverShipped = true; }

                // OPSAPI-438: Check that if need to add Warning Message for incomplete SO
                if (bNotPostIncompleteSalesOrder && shipLine.isInCompleted)
                {
                    // Set only when the caller asked to hold incomplete orders and this line
                    // reports incomplete.
                    bNotPostSalesOrder = true;
                }
            }
            // The total covers every incoming line, so one positive quantity anywhere is enough to
            // continue.
            if (dAllQtyToShip == 0)
            {
                throw new Exception(MESSAGE_ERROR_945_SHIPMENT_FAIL_AS_NO_FULLFILLED_ITEM);
            }
            if (_bIfUseAPI)
            {
                // These incoming-line updates are sent before the second pass's requests, which go
                // out in their own batch further down.
                BatchRequest(lstLineUpdateBatchRequest, true); //execute save
            }
            #endregion

            #region The Line LeveL's qtyToShip propety in D365BC is not accessable/editable, so the qtyShipped is valued by BSP provider
            // To make sure reported quantity shipped is correct, it is necessary to make Quantity to Ship of the lines with items higher than 0,
            // and ensure that system propagated 'Qty Shipped' value from 'Invoiced Quantity' are reverted back to correctly show the same as Line Level 'Qty Shipped'
            List<ChildBatchRequest> lstOrderUpdateBatchRequest = new List<ChildBatchRequest>();
            // Each order line falls into one of three paths: it has no inventory type field; it is
            // an Item that is not Inventory type and not completely shipped; or it is an Item that
            // is Inventory type or completely shipped. Lines that carry an inventory type field
            // but are not of item type "Item" get no update.
            foreach (JToken SOItem in jArrSourceLine)
            {
                // Check Sales Order Line InventoryType.
                if (SOItem[XML_LINE_LEVEL_INVENTORY_TYPE] == null)
                {
                    // Applies when the line has no inventory type field. A line whose item type is
                    // not whitespace and whose quantity text differs from quantityShipped gets
                    // qtyToShip 0. The comparison is on strings, so "10" and "10.0" count as
                    // different.
                    if (!SOItem[BSP_FIELD_ITEM_TYPE].ToString().Equals(Str.WhiteSpace))
                    {
                        if (!SOItem["quantity"].ToString().Equals(SOItem["quantityShipped"].ToString()))
                        { // Update the line to qtyToship to zero (0) via WEBSERVICE API, if item type is not whitespace, and Source and Shipped is not the same
                            // The body carries only qtyToShip. The URL built next addresses the
                            // same line either through the API update template or through an OData
                            // key of documentType 'Order', documentNumber and lineNumber, with a
                            // short $select.
                            JObject jobjUpdateItem = new JObject();
                            jobjUpdateItem[FIELD_QTY_TO_SHIP] = 0;

                            //SOLineUpdateBatchRequest
                            string sLineToShipZeroUpdateURL = _bIfUseAPI ? string.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString())
                                                    :WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES +
                                                        string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})"
                                                            + "?$select=documentNumber,lineNumber,number,qtyToShip",
                                                                Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString());
                            // The PATCH carries the line's ETag from the array read at the start.
                            // API requests wait for the batch after this loop, while OData updates
                            // are sent one by one right here.
                            if (_bIfUseAPI)
                            {
                                lstOrderUpdateBatchRequest.Add(new ChildBatchRequest(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString(), 
                                                                                        REQUEST_METHOD_PATCH));
                            } 
                            else
                            {
                                UpdateOrder(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString());
                            }
                        }
                        else
                        { // Silence, but service still send data to Trading Partner when user forget change setting
                            // Lines whose quantity already equals quantityShipped are only logged
                            // by line number.
                            LogTrace(string.Format("skip line :{0}", SOItem["lineNumber"].ToString()));
                        }
                    }
                }
                else if (SOItem[BSP_FIELD_ITEM_TYPE].ToString().Equals("Item"))
                {
                    // Check Sales Order Line InventoryType.
                    if (!SOItem[XML_LINE_LEVEL_INVENTORY_TYPE].ToString().Equals("Inventory")
                        && !bool.Parse(SOItem[XML_COMPLETELY_SHIPPED].ToString()))
                    { // Silence, but service still send data to Trading Partner when user forget change setting
                        // Applies to Item lines that are not Inventory type and whose
                        // completely-shipped flag parses as false; bool.Parse throws on any text
                        // other than true or false. Here quantity is compared with qtyToShip, not
                        // with quantityShipped, and no update is made when the two match.
                        if (!SOItem["quantity"].ToString().Equals(SOItem[FIELD_QTY_TO_SHIP].ToString()))
                        { // Update the line to actual shipped quantity for uncompleted line via WEBSERVICE API, if item is type 'Item', and uncompleted line
                            JObject jobjUpdateItem = new JObject();
                            // Sets qtyToShip to the unshipped remainder, quantity minus
                            // quantityShipped; for example quantity 10 with 4 shipped gives 6.
                            // Both values are parsed as decimals, so fractional quantities are kept.
                            jobjUpdateItem[FIELD_QTY_TO_SHIP] = decimal.Parse(SOItem["quantity"].ToString()) - decimal.Parse(SOItem["quantityShipped"].ToString());

                            //SOLineUpdateBatchRequest
                            string sLineToShipZeroUpdateURL = _bIfUseAPI ? string.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString())
                                                : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES +
                                                    string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})"
                                                        + "?$select=documentNumber,lineNumber,number,qtyToShip",
                                                            Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString());
                            // Same dispatch as the first path: batched in API mode, sent
                            // immediately in OData mode.
                            if (_bIfUseAPI)
                            {
                                lstOrderUpdateBatchRequest.Add(new ChildBatchRequest(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString(),
                                                                                        REQUEST_METHOD_PATCH));
                            }
                            else
                            {
                                UpdateOrder(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString());
                            }
                        }
                    }
                    else
                    {
                        // For Inventory type
                        if (SOItem[XML_LINE_PRIVARA_LINE_PROCESSED] != null)
                        { // Newer version extension has the flag to override the default logic, which is better
                            // For Inventory type in lower/old version of the extension, related processed line should be always false. if quantity = qtyToShip, backend still should update them via API even version of D365BC has updated on InventryType
                            if (!SOItem["quantity"].ToString().Equals(SOItem["quantityShipped"].ToString())
                                && !bool.Parse(SOItem[XML_LINE_PRIVARA_LINE_PROCESSED].ToString()))
                            { // Update the line to qtyToship to zero (0) via WEBSERVICE API, if System not calcualte whether processed line, and the line type is Inventory, and Source and Shipped is not the same
                                // Applies to Inventory-type or completely shipped Item lines that
                                // carry the processed flag. The line is zeroed only when quantity
                                // differs from quantityShipped and the flag parses false, so a
                                // processed line keeps its qtyToShip.
                                JObject jobjUpdateItem = new JObject();
                                jobjUpdateItem[FIELD_QTY_TO_SHIP] = 0;

                                //SOLineUpdateBatchRequest
                                string sLineToShipZeroUpdateURL = _bIfUseAPI ? string.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString())
                                                : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES +
                                                    string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})"
                                                        + "?$select=documentNumber,lineNumber,number,qtyToShip",
                                                            Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString());
                                if (_bIfUseAPI)
                                {
                                    lstOrderUpdateBatchRequest.Add(new ChildBatchRequest(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString(),
                                                                                            REQUEST_METHOD_PATCH));
                                }
                                else
                                {
                                    // OData mode writes this zero immediately, one request per
                                    // line.
                                    UpdateOrder(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString());
                                }
                            }
                            else
                            { // Silence, but service still send data to Trading Partner when user forget change setting
                                // Covers both fully shipped lines and lines already flagged as
                                // processed.
                                LogTrace(string.Format("skip line :{0}", SOItem["lineNumber"].ToString()));
                            }

                            // OPSAPI-438: Check if need to filter incomplete line
                            if (bNotPostIncompleteSalesOrder
                                && ((!bool.Parse(SOItem[XML_LINE_PRIVARA_LINE_PROCESSED].ToString())
                                        || (bool.Parse(SOItem[XML_LINE_PRIVARA_LINE_PROCESSED].ToString())
                                            && !SOItem["quantity"].ToString().Equals(SOItem[FIELD_QTY_TO_SHIP].ToString())))))
                            { // To support earlier version of extension which will always calculate complete even when quantity is not same as qtyToShip
                                // The condition above holds the order whenever the caller asked
                                // for it and the line is unprocessed, or is processed but quantity
                                // differs from qtyToShip. For example, a processed line with
                                // quantity 10 and qtyToShip 6 holds the order. This check is
                                // independent of whether an update was queued for the line.
                                bNotPostSalesOrder = true;
                            }
                        }
                        else
                        { // Extension version older than 8.5.0.4 would not have calcation for Inventory type line for 'TRCLineProcessed', 
                            // seller never registered the line with Inventory type as line will never be completed via extension
                            if (!SOItem["quantity"].ToString().Equals(SOItem["quantityShipped"].ToString()))
                            { // Update the line to qtyToship to zero (0) via WEBSERVICE API, if item to Extenstion version < 8.5.0.4, and full shipped needed for the Inventory type line
                                // Without the processed flag, only quantity against
                                // quantityShipped decides. For example, quantity 8 with 3 shipped
                                // gets qtyToShip 0, while quantity 8 with 8 shipped is skipped and
                                // logged.
                                JObject jobjUpdateItem = new JObject();
                                jobjUpdateItem[FIELD_QTY_TO_SHIP] = 0;

                                //SOLineUpdateBatchRequest
                                string sLineToShipZeroUpdateURL = _bIfUseAPI ? string.Format(WEBSERVICE_API_SALES_ORDER_LINES_UPDATE, Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString())
                                                : WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES +
                                                    string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})"
                                                        + "?$select=documentNumber,lineNumber,number,qtyToShip",
                                                            Str.ToURLString(SOItem["documentNumber"].ToString()), SOItem["lineNumber"].ToString());

                                if (_bIfUseAPI)
                                {
                                    lstOrderUpdateBatchRequest.Add(new ChildBatchRequest(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString(),
                                                                                            REQUEST_METHOD_PATCH));
                                }
                                else
                                {
                                    // OData mode writes this zero immediately, one request per
                                    // line.
                                    UpdateOrder(jobjUpdateItem, sLineToShipZeroUpdateURL, SOItem[XML_PO_ODATA_ETAG].ToString());
                                }

                            }
                            else
                            { // Silence, but service still send data to Trading Partner when user forget change setting
                                LogTrace(string.Format("skip line :{0}", SOItem["lineNumber"].ToString()));
                            }
                        }
                    }
                }
            }

            // In API mode the second-pass updates go out here as one batch; in OData mode they
            // were already sent inside the loop.
            if (_bIfUseAPI)
            {
                BatchRequest(lstOrderUpdateBatchRequest, true); //execute save
            }
            #endregion

            #region Add Warning Message
            // If any record contain quantity to ship larger than quantity, set warning msg for logging
            if (bIfOverShipped)
            {
                // The overship is recorded as a warning in the shared list rather than thrown, so
                // the method still returns normally.
                _WarningMessageList.Add(string.Format("Warning: Sales Order {0} has shipped more quantity than what was ordered.", sOrderNo));
            }
            #endregion

            LogMethodEnded(_sCLASS_NAME, sSERVICE_NAME);
        }
        #endregion

        #region RevertUpdateShippedQty for Shipment Line
        /// <summary>
        /// Keys are line numbers and values are the amounts to subtract from each line's quantity.
        /// SOItemArr supplies the starting quantity, document number and ETag. Each update goes
        /// through OData UpdateOrder, one request per line, whatever _bIfUseAPI is set to.
        /// </summary>
        private void RevertUpdateShippedQty(Dictionary<int, int> dicUpdatedLineShipQty, JArray SOItemArr)
        {
            string sSERVICE_NAME = "RevertUpdateShippedQty()";
            LogMethodStarted(_sCLASS_NAME, sSERVICE_NAME);

            foreach (KeyValuePair<int, int> vUpdatedLine in dicUpdatedLineShipQty)
            {
                int iLineNumber = vUpdatedLine.Key;
                int iQtyPerUOM = vUpdatedLine.Value;
                // Matches on the string form of lineNumber and takes the first hit. Keys with no
                // matching line are skipped without any request.
                JToken Line = SOItemArr.Where(r => r["lineNumber"].ToString() == iLineNumber.ToString()).FirstOrDefault();
                if (Line != null)
                {
                    // With 945 qty update may exceed the original order qty, when revert the change, need validate if qty has changed and process
                    JObject jobjUpdateItem = new JObject();
                    // The new quantity is SOItemArr's quantity minus the stored value; for
                    // example, quantity 12 and value 2 gives a PATCH of quantity 10.
                    jobjUpdateItem["quantity"] = decimal.Parse(Line["quantity"].ToString()) - iQtyPerUOM;
                    // The line is addressed by the composite key documentType 'Order',
                    // documentNumber and lineNumber, with no $select.
                    string lineUpdateURL = WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES +
                                              string.Format("(documentType='Order',documentNumber='{0}',lineNumber={1})",
                                                                Str.ToURLString(Line["documentNumber"].ToString()), Line["lineNumber"].ToString());

                    UpdateOrder(jobjUpdateItem, lineUpdateURL, Line[XML_PO_ODATA_ETAG].ToString());
                }
            }

            LogMethodEnded(_sCLASS_NAME, sSERVICE_NAME);
        }
        #endregion

        #region Process Line For Warehouse Shipment Line
        /// <summary>
        /// Returns true only when the OData warehouse shipment service returns exactly one record
        /// for a number filter equal to sWhseShipNo. Zero records, more than one, or a null array
        /// all give false. Exceptions propagate unchanged, skipping LogMethodEnded.
        /// </summary>
        private bool CheckWarehouseShipmentExisting(string sWhseShipNo)
        {
            string sSERVICE_NAME = "CheckWarehouseShipmentExisting()";
            LogMethodStarted(_sCLASS_NAME, sSERVICE_NAME);
            bool bIfHeaderCreated = false;
            string sFilterQueryForHeader = "?$select=number";
            try
            {
                // The final query is ?$select=number&$filter=(number eq '<escaped number>').
                sFilterQueryForHeader += string.Format("&$filter=(number eq '{0}')", Str.ToURLString(sWhseShipNo));
                JArray jArrWsh = GetReturnJArray(sFilterQueryForHeader, WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT);
                // With ?. a null array yields a null count, which is not equal to 1, so the result
                // stays false.
                if (jArrWsh?.Count() == 1) { bIfHeaderCreated = true; }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sSERVICE_NAME);
            return bIfHeaderCreated;
        }

        // update warehouse shipment line
        private void UpdateWarehouseShipmentLine(List<XmlNode> lstWhseShipLineNode, string sWhseShipNo)
        {
            // Sets qtyToShip on warehouse shipment sWhseShipNo in BC from the incoming lines and
            // zeroes every BC line that no incoming line names. Every change goes out as a single
            // batch. Any failure triggers RevertWarehouseShipLine for the shipment and is
            // rethrown.
            string sSERVICE_NAME = "UpdateWarehouseShipmentLine()";
            LogMethodStarted(_sCLASS_NAME, sSERVICE_NAME);
            try
            {
                // A null or empty list reads and sends nothing; the method only logs its end.
                if (lstWhseShipLineNode != null && lstWhseShipLineNode.Count() > 0)
                {
                    #region Get all whse ship line from Dynamics BC
                    string sSelectForLines = "?$filter=documentNumber eq '" + Str.ToURLString(sWhseShipNo) + "'" +
                                             "&$select=documentNumber,lineNumber,number,quantity,qtyShipped,qtyPerUnitOfMeasure,sourceNo,sourceLineNo";
                    // Fetches every BC line of this warehouse shipment through the API. The fields
                    // selected include qtyPerUnitOfMeasure and the source order and line
                    // references used for matching below.
                    JArray jArrSourceWhseShipLine = GetReturnJArrayByAPI(WEBSERVICE_API_WHSE_SHIP_LINE + sSelectForLines);
                    #endregion

                    #region Set the qtyPerUnitOfMeasure via WSH Line Item
                    // One list holds both the requested updates and the zeroing updates added
                    // after validation, and it is sent as one batch at the end.
                    List<ChildBatchRequest> lstLineUpdateBatchRequest = new List<ChildBatchRequest>();
                    // Inside this lambda, return moves on to the next line, while any throw ends
                    // the ForEach before a single request has been sent.
                    lstWhseShipLineNode.ForEach(line =>
                    // Match Equal to Update API:TRCWhseShipmentLines => linesUpdateBatchRequest
                   {
                       // The incoming documentNumber and lineNumber name the source document and
                       // its line, not the warehouse line. All four fields must be non-empty, and
                       // qtyToShip must be above zero. Because && short-circuits, decimal.Parse
                       // runs only once the text is known to be non-empty.
                       if (!string.IsNullOrEmpty(GetNodeValue(line, "documentNumber")) && !string.IsNullOrEmpty(GetNodeValue(line, "lineNumber"))
                                && !string.IsNullOrEmpty(GetNodeValue(line, "number")) && !string.IsNullOrEmpty(GetNodeValue(line, FIELD_QTY_TO_SHIP))
                                && decimal.Parse(GetNodeValue(line, FIELD_QTY_TO_SHIP)) > 0)
                       {
                           #region Get Existing Line Source Document From BC
                           string sSourceDocumentNum = GetNodeValue(line, "documentNumber");
                           string sSourceLineNum = GetNodeValue(line, "lineNumber");
                           string sSourceItemNum = GetNodeValue(line, "number");

                           // Picks the first BC line whose source number, source line number and
                           // item number all equal the incoming values. DefaultIfEmpty(null) makes
                           // the result null when nothing matches.
                           JToken jToSourceForLine = jArrSourceWhseShipLine.Where(ln => (ln[XML_SOURCE_NO] != null && !string.IsNullOrEmpty(ln[XML_SOURCE_NO].Value<string>()) && ln[XML_SOURCE_NO].Value<string>() == sSourceDocumentNum) &&
                                                                                        (ln[XML_SOURCE_LINE_NO] != null && !string.IsNullOrEmpty(ln[XML_SOURCE_LINE_NO].Value<string>()) && ln[XML_SOURCE_LINE_NO].Value<string>() == sSourceLineNum) &&
                                                                                        (ln["number"] != null && !string.IsNullOrEmpty(ln["number"].Value<string>()) && ln["number"].Value<string>() == sSourceItemNum)).ToList()
                                                                          ?.DefaultIfEmpty(null)?.FirstOrDefault();

                           if (jToSourceForLine == null)
                           {
                               // One unmatched line rejects the whole shipment.
                               throw new Exception(string.Format(XML_PO_LINE_NUMBER_ITEM_NOT_FOUND, sSourceDocumentNum, GetNodeValue(line, "number"), sSourceLineNum));
                           }

                           // The PATCH key uses the warehouse line's own lineNumber from BC, not
                           // the source line number sent in the XML.
                           string sLineNumber = jToSourceForLine["lineNumber"].Value<string>();
                           string sFilterQuery = "(documentNumber='{0}', lineNumber={1})" +
                                                 "?$select=documentNumber,lineNumber,number,quantity,qtyToShip";
                           // The key is built from the escaped warehouse shipment number and the
                           // BC line number, with a $select limited to the quantity fields.
                           sFilterQuery = string.Format(sFilterQuery, Str.ToURLString(sWhseShipNo), sLineNumber);
                           #endregion

                           #region Validate is Ship QTY larger than Total Ordered Quantity
                           // Passes BC's qtyPerUnitOfMeasure to CreateChildNode for this XML line.
                           // This happens before the quantity check, so it is done even for a line
                           // that is later rejected.
                           CreateChildNode(line, FIELD_QTY_PER_UOM, jToSourceForLine[FIELD_QTY_PER_UOM].Value<string>());
                           if (!string.IsNullOrEmpty(jToSourceForLine["quantity"]?.Value<string>()))
                           {
                               // for Whse, the qty can't be ship more than Source, because Bin validation
                               if (decimal.Parse(jToSourceForLine["quantity"]?.Value<string>()) - decimal.Parse(jToSourceForLine["qtyShipped"]?.Value<string>()) >= decimal.Parse(line.SelectSingleNode(FIELD_QTY_TO_SHIP).InnerText))
                               {
                                   #region update the whs line
                                   // Get Update Node Value
                                   JObject jobjUpdateWhsLine = new JObject();
                                   // Reached only when quantity minus qtyShipped is at least the
                                   // requested amount. For example, quantity 10 with 4 shipped
                                   // leaves 6, so a qtyToShip of 6 is accepted and 6.5 is
                                   // rejected.
                                   jobjUpdateWhsLine[FIELD_QTY_TO_SHIP] = decimal.Parse(GetNodeValue(line, FIELD_QTY_TO_SHIP));

                                   // Each UDF field is copied only when its node is present;
                                   // absent nodes are left out of the PATCH body.
                                   if(line.SelectSingleNode("TRCWHSEUDF1") != null) { jobjUpdateWhsLine["TRCWHSEUDF1"] = GetNodeValue(line, "TRCWHSEUDF1"); }
                                   if (line.SelectSingleNode("TRCWHSEUDF2") != null) { jobjUpdateWhsLine["TRCWHSEUDF2"] = GetNodeValue(line, "TRCWHSEUDF2"); }
                                   if (line.SelectSingleNode("TRCWHSEUDF3") != null) { jobjUpdateWhsLine["TRCWHSEUDF3"] = GetNodeValue(line, "TRCWHSEUDF3"); }
                                   if (line.SelectSingleNode("TRCWHSEUDF4") != null) { jobjUpdateWhsLine["TRCWHSEUDF4"] = GetNodeValue(line, "TRCWHSEUDF4"); }
                                   if (line.SelectSingleNode("TRCWHSEUDF5") != null) { jobjUpdateWhsLine["TRCWHSEUDF5"] = GetNodeValue(line, "TRCWHSEUDF5"); }

                                   // Create BatchPut Request
                                   lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jobjUpdateWhsLine, WEBSERVICE_API_WHSE_SHIP_LINE + sFilterQuery,
                                                    jToSourceForLine[XML_PO_ODATA_ETAG].Value<string>(), REQUEST_METHOD_PATCH));
                                   // Ends this line's lambda call, which skips the overship
                                   // exception below.
                                   return;
                                   #endregion
                               }
                           }
                           #endregion

                           #region Back
                           // The message carries the remaining quantity, quantity minus
                           // qtyShipped, and the item number from the XML.
                           throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_945_QTY_TO_SHIP_CANNOT_OVERSHIP, 
                               (decimal.Parse(jToSourceForLine["quantity"]?.Value<string>()) - decimal.Parse(jToSourceForLine["qtyShipped"]?.Value<string>())).ToString(), 
                               line.SelectSingleNode("number")?.InnerText));
                           #endregion
                       }
                       else
                       {
                           #region Create Error Message to Throw New Exception
                           // Collects every problem on the line. A missing item number produces
                           // only its own message. Otherwise a missing document number, a missing
                           // line number, and an empty or non-positive qtyToShip are each
                           // appended. For example, a missing lineNumber together with qtyToShip
                           // "0" gives two entries.
                           string sFULL_ERR_MSG = string.Empty;
                           if (string.IsNullOrEmpty(line.SelectSingleNode("number")?.InnerText))
                           {
                               sFULL_ERR_MSG += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE,
                                   MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ITEM_NUMBER);
                           } 
                           else
                           {
                               string sItemNo = line.SelectSingleNode("number").InnerText;
                               if (string.IsNullOrEmpty(line.SelectSingleNode("documentNumber")?.InnerText))
                               {
                                   sFULL_ERR_MSG += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE,
                                       string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_DOCUMENT_NUMBER, sItemNo));
                               }
                               if (string.IsNullOrEmpty(line.SelectSingleNode("lineNumber")?.InnerText))
                               {
                                   sFULL_ERR_MSG += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE,
                                       string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_NUMBER, sItemNo));
                               }
                               if (string.IsNullOrEmpty(line.SelectSingleNode(FIELD_QTY_TO_SHIP)?.InnerText))
                               {
                                   sFULL_ERR_MSG += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE, 
                                       string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_QTY_TO_SHIP_EMPTY, sItemNo));
                               }
                               else if (decimal.Parse(line.SelectSingleNode(FIELD_QTY_TO_SHIP).InnerText) <= 0)
                               {
                                   sFULL_ERR_MSG += string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE,
                                       string.Format(MESSAGE_ERROR_WAREHOUSE_SHIPMENT_QTY_TO_SHIP_LESS_THAN_0, sItemNo));
                               }
                           }
                           // The exception is thrown in every case, so one invalid line stops the
                           // whole update.
                           throw new Exception(sFULL_ERR_MSG);
                           #endregion
                       }
                   });

                    // OPSAPI-472: add mechanism to avoid Bin Content Qty validation error (for any requested Source that is equal to 0) via inserting qtyToShip=0 batch request
                    jArrSourceWhseShipLine
                        .Where(line =>
                            lstWhseShipLineNode
                                .Where(operateLine => operateLine.SelectSingleNode("documentNumber").InnerText.Equals(line[XML_SOURCE_NO].Value<string>())
                                                      && operateLine.SelectSingleNode("lineNumber").InnerText.Equals(line[XML_SOURCE_LINE_NO].Value<string>()))?.Count() == 0
                        ).ToList().ForEach(line =>
                        {
                            string sLineNumber = line["lineNumber"].Value<string>();
                            string sFilterQuery = "(documentNumber='{0}', lineNumber={1})" +
                                                    "?$select=documentNumber,lineNumber,number,quantity,qtyToShip";
                            sFilterQuery = string.Format(sFilterQuery, Str.ToURLString(sWhseShipNo), sLineNumber);

                            JObject jobjUpdateWhsLine = new JObject();
                            jobjUpdateWhsLine[FIELD_QTY_TO_SHIP] = 0;
                            // Create BatchPut Request
                            lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jobjUpdateWhsLine, WEBSERVICE_API_WHSE_SHIP_LINE + sFilterQuery,
                                             line[XML_PO_ODATA_ETAG].Value<string>(), REQUEST_METHOD_PATCH));
                            return;
                        });
                    #endregion

                    #region Batch all the lines
                    // Sent only after every incoming line has passed validation; up to this point
                    // no warehouse line has been changed by this method.
                    BatchRequest(lstLineUpdateBatchRequest, true);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // A failure in validation, lookup or the batch is logged, then the whole shipment
                // is reverted, then the original exception is rethrown. LogMethodEnded is skipped
                // on this path.
                LogException(ex);
                // OPSAPI-471: Implement way to undo setting warehouse shipment qty.
                LogTrace("UpdateWarehouseShipmentLine(): Rollback");
                // Runs even when the failure came before any request was sent.
                RevertWarehouseShipLine(sWhseShipNo);
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sSERVICE_NAME);
        }
        #endregion
    }
}
