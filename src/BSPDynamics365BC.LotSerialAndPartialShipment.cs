/*
 * Validates and posts lot and serial tracking for sales, purchase and warehouse shipment
 * documents, and queries posted or partially shipped state through the Business Central OData
 * services. Inbound data arrives as XML line and lot nodes, and outbound records are built as
 * JObject payloads. For sales documents, ProcessLotSerial first checks for duplicate serials and
 * over-assigned quantities, then clears existing tracking before posting new entries. Both posting
 * methods probe a create-tracking service and switch to an assign-tracking payload with a
 * different shape when the probe returns an error. The Check* helpers each send one filtered query
 * and turn the row count or a flag into a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {

        /// <summary>
        /// Copies a line's quantity-per-unit-of-measure value onto each lot node under that line,
        /// so every lot carries the same conversion factor as its parent line.
        /// </summary>
        private void SetWhseShipLineSubLotQtyPerUom(List<XmlNode> lstLineNode)
        {
            String sMethodName = "SetWhseShipLineSubLotQtyPerUom()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Only lines whose FIELD_QTY_PER_UOM parses to more than 1 are touched. For example, a
            // line with 12 gets a 12 child on each of its lots, while lines with 1, an empty value
            // or no such element are left as they are. A non-numeric value makes decimal.Parse
            // throw.
            lstLineNode.Where((XmlNode xmlLineNode) => !string.IsNullOrEmpty(xmlLineNode[FIELD_QTY_PER_UOM]?.InnerText) && decimal.Parse(xmlLineNode[FIELD_QTY_PER_UOM].InnerText) > 1).ToList().ForEach(delegate (XmlNode xmlLineNode)
           {
               XmlNodeList xmlNodeList = xmlLineNode.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT));
               if (xmlNodeList == null)
               {
                   return;
               }
               IEnumerable<XmlNode> enumerable = xmlNodeList.Cast<XmlNode>();
               if (enumerable == null)
               {
                   return;
               }
               enumerable.ToList().ForEach(delegate (XmlNode xmlLotNode)
               {
                   // The value is copied as the original text, not the parsed decimal, so its
                   // formatting is kept unchanged.
                   this.CreateChildNode(xmlLotNode, FIELD_QTY_PER_UOM, xmlLineNode[FIELD_QTY_PER_UOM].InnerText);
               });
           });
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Builds an undo payload for one line. It contains exactly the fields that were sent in
        /// the matching update, each with the value it has in the source line.
        /// </summary>
        private JObject PrepareRollBackLineJson(JObject jSourceLine, JArray jArrUpdatedLine)
        {
            JObject jRollBackLine = new JObject();
            foreach (JObject jUpdatedLine in jArrUpdatedLine)
            {
                // Lines are matched by the string form of lineNumber. If nothing matches, the
                // result is an empty JObject. If several updated lines match, they write to the
                // same object, and a later line's fields overwrite earlier ones with the same key.
                if (jUpdatedLine["lineNumber"].ToString() == jSourceLine["lineNumber"].ToString())
                {
                    foreach (KeyValuePair<string, JToken> jUpdatedField in jUpdatedLine)
                    {
                        // For example, an update {lineNumber:10000, qtyToShip:5} against a source
                        // line with qtyToShip 8 gives {lineNumber:10000, qtyToShip:8}.
                        jRollBackLine[jUpdatedField.Key] = jSourceLine[jUpdatedField.Key];
                    }
                }
            }
            return jRollBackLine;
        }

        /// <summary>
        /// Returns true when the transfer order with this number still exists with
        /// completelyShipped false, meaning it is not yet fully shipped.
        /// </summary>
        private bool CheckIfTransferOrderPartialShip(string sNo)
        {
            String sMethodName = "CheckWhseShipCompletelyShipped()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            bool result = false;
            string queryParams = $"?$filter=number eq '{Str.ToURLString(sNo)}' and completelyShipped eq false";
            string selectField = "&$select=number";
            JArray returnJArray = GetReturnJArray(queryParams + selectField, "PRIVARATransferOrder");
            // Exactly one returned row counts as partially shipped. A null array, no rows, or more
            // than one row all give false.
            if (returnJArray?.Count() == 1)
            {
                result = true;
            }
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return result;
        }

        /// <summary>
        /// Reads the completelyShipped flag of the sales order with this number and returns its
        /// negation.
        /// </summary>
        private bool CheckSOPartialShip(string sNo)
        {
            String sMethodName = "CheckSOPartialShip()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Single quotes are doubled, which is how OData escapes them inside a string literal.
            // A null number becomes an empty literal.
            string queryParams = "?$filter=documentType eq 'Order' and number eq '" + (sNo ?? string.Empty).Replace("'", "''") + "'";
            string selectField = "&$select=completelyShipped";
            JArray returnJArray = GetReturnJArray(queryParams + selectField, "PRIVARASalesDocument");
            JToken jSalesOrder = returnJArray?.FirstOrDefault();
            // An order that is not found is treated as completely shipped, so the method returns
            // false for it.
            bool bCompletelyShipped = jSalesOrder == null || (bool)jSalesOrder["completelyShipped"];
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return !bCompletelyShipped;
        }

        /// <summary>
        /// Returns the number of the most recently created posted shipment or posted invoice for an
        /// order. sDoc selects which service is queried and which field holds the order number on
        /// that service.
        /// </summary>
        private string GetLastPostDocNo(string sNo, string sDoc = "Ship")
        {
            String sMethodName = "GetLastPostShipNo()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            string result = string.Empty;
            string sPostedDocService = string.Empty;
            string sOrderNoField = string.Empty;
            switch (sDoc)
            {
                case "Ship":
                    sPostedDocService = "PRIVARAShipment";
                    sOrderNoField = "orderNo";
                    break;
                case "Invoice":
                    sPostedDocService = "PRIVARAPostedInvoice";
                    sOrderNoField = "orderNumber";
                    break;
            }
            string queryParams = "?$filter=" + sOrderNoField + " eq '" + (sNo ?? string.Empty).Replace("'", "''") + "'";
            string selectField = "&$select=number";
            // Sorting by SystemCreatedAt in descending order and taking $top=1 makes the single
            // returned row the newest posted document.
            string sortField = "&$orderby=SystemCreatedAt desc";
            string limitResult = "&$top=1";
            JArray returnJArray = GetReturnJArray(queryParams + selectField + sortField + limitResult, sPostedDocService);
            // At least one posted document must exist. With an empty result, FirstOrDefault yields
            // null and indexing it throws.
            result = returnJArray.FirstOrDefault()["number"].ToString();
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return result;
        }

        /// <summary>
        /// Returns true when the warehouse shipment's documentStatus is 'Partially Shipped' or a
        /// single space, and exactly one row comes back.
        /// </summary>
        private bool CheckIfWhseShipPartiallyShipped(string sWhseShipNum)
        {
            String sMethodName = "CheckWhseShipCompletelyShipped()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            bool result = false;
            try
            {
                // The single-space status is accepted alongside 'Partially Shipped' in the same
                // filter, and only number and documentStatus are returned.
                string queryParams = "?$filter=number eq '" + (sWhseShipNum ?? string.Empty).Replace("'", "''") + "' and (documentStatus eq 'Partially Shipped' or documentStatus eq ' ')&$select=number,documentStatus";
                JArray returnJArray = GetReturnJArray(queryParams, "PRIVARAWhseShipment");
                if (returnJArray?.Count() == 1)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
            return result;
        }

        /// <summary>
        /// Sets oDocument["ASNType"] from the suffix of the given code. A code matching none of the
        /// five suffixes leaves the document unchanged.
        /// </summary>
        private void AddASNType(string ASNType, JObject oDocument)
        {
            String sMethodName = "AddASNType()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // None of the five suffixes ends with another of them, so the order of the checks does
            // not change which label is chosen. For example, "xSOPI" ends with SOPI but not with
            // SOI.
            if (ASNType.EndsWith("SOI"))
            {
                oDocument["ASNType"] = "No Pack";
            }
            else if (ASNType.EndsWith("SOPI"))
            {
                oDocument["ASNType"] = "Pick and Pack";
            }
            else if (ASNType.EndsWith("SOIP"))
            {
                oDocument["ASNType"] = "Standard";
            }
            else if (ASNType.EndsWith("SOTPI"))
            {
                oDocument["ASNType"] = "Pallet Pick and Pack";
            }
            else if (ASNType.EndsWith("SOITP"))
            {
                oDocument["ASNType"] = "Pallet Standard";
            }
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Posts lot and serial assignments for a sales-side document. For each posted node, it
        /// also counts in dicRollBackLotSerial how many entries were added per sourceRefNo, so the
        /// caller can undo them later.
        /// </summary>
        private void ProcessLotSerial(List<XmlNode> lstLotNode, string sDocNo, List<XmlNode> lstLineNode, Dictionary<string, int> dicRollBackLotSerial, bool bDropShip = false, string sTxnType = null)
        {
            String sMethodName = "ProcessLotSerial()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // The instance flag is saved here and cleared for the body of the method. It is
            // restored only on the normal exit at the end.
            bool bIfUseAPI = _bIfUseAPI;
            _bIfUseAPI = false;
            // Drop-ship documents skip validation and clearing. Other documents are checked for
            // duplicate serials and for lot quantities above the line quantity, and their existing
            // tracking is cleared before new entries are posted.
            if (!bDropShip)
            {
                CheckLotDup(lstLotNode);
                // Return orders are checked against returnQtyToReceive. Every other transaction
                // type, including a null one, is checked against qtyToShip.
                string sQtyField = (sTxnType ?? string.Empty) == "Return Order" ? "returnQtyToReceive" : "qtyToShip";
                CheckIfLotQtyExceed(lstLotNode, lstLineNode, sQtyField);
                ClearLotSerialSO(sDocNo, null, lstLineNode);
            }
            // This probe reads at most one record from the create service. A response without an
            // "error" property selects the create payload, and any error selects the assign
            // payload in the else branch.
            string requestUri = string.Format("{0}/{1}", _sBaseUrl, "PRIVARACreateSalesLotSerial?$top=1");
            string json = SendRequest(_HttpClient, null, "GET", requestUri, false).Result;
            CheckResponseAnyException(json);
            JObject jProbeResponse = JObject.Parse(json);
            List<ChildBatchRequest> lstChildBatchRequest = new List<ChildBatchRequest>();
            if (jProbeResponse["error"] == null)
            {
                foreach (XmlNode lotNode in lstLotNode)
                {
                    // In the create branch, a node with neither a serial nor a lot number is
                    // skipped silently. The assign branch throws for the same node.
                    if (lotNode["serialNo"] == null && lotNode["lotNo"] == null)
                    {
                        continue;
                    }
                    if (lotNode["sourceRefNo"] == null)
                    {
                        throw new Exception("Please provide sourceRefNo.");
                    }
                    if (lotNode["itemNo"] == null)
                    {
                        throw new Exception("Please provide itemNo.");
                    }
                    JObject jSalesLotSerial = new JObject();
                    // A missing quantity defaults to 1, and the sign of a given quantity is
                    // dropped. For example, "-3" and "3" both post 3.
                    decimal decQty = ((lotNode["quantity"] == null) ? 1m : Math.Abs(decimal.Parse(lotNode["quantity"].InnerText)));
                    // A serial number stands for a single unit, so absolute quantities of 0 or 1
                    // are accepted and anything larger is rejected.
                    if (lotNode["serialNo"] != null && decQty > 1m)
                    {
                        throw new Exception("Quantity should be -1,0,1 when serial number provided.");
                    }
                    jSalesLotSerial["itemNo"] = lotNode["itemNo"].InnerText;
                    jSalesLotSerial["quantity"] = decQty;
                    jSalesLotSerial["quantityBase"] = decQty;
                    jSalesLotSerial["serialNo"] = ((lotNode["serialNo"] != null) ? lotNode["serialNo"].InnerText : null);
                    jSalesLotSerial["lotNo"] = ((lotNode["lotNo"] != null) ? lotNode["lotNo"].InnerText : null);
                    jSalesLotSerial["sourceID"] = sDocNo;
                    // sourceRefNo must be an integer line number. Non-numeric text makes int.Parse
                    // throw.
                    jSalesLotSerial["sourceRefNo"] = int.Parse(lotNode["sourceRefNo"].InnerText);
                    if (lotNode["expirationDate"] != null)
                    {
                        jSalesLotSerial["expirationDate"] = GetNodeValue(lotNode, "expirationDate");
                    }
                    if (lotNode["warrantyDate"] != null)
                    {
                        jSalesLotSerial["warrantyDate"] = GetNodeValue(lotNode, "warrantyDate");
                    }
                    // Document_Type is sent only when a transaction type was passed in. A null or
                    // empty type leaves it out of the payload.
                    if (!string.IsNullOrEmpty(sTxnType))
                    {
                        jSalesLotSerial["Document_Type"] = sTxnType;
                    }
                    if (_bIfUseAPI)
                    {
                        lstChildBatchRequest.Add(new ChildBatchRequest(jSalesLotSerial, "createSalesLotSerials", null, "POST", lotNode));
                    }
                    else
                    {
                        CreateOrder(jSalesLotSerial, "PRIVARACreateSalesLotSerial", null, false);
                    }
                    if (dicRollBackLotSerial != null)
                    {
                        if (dicRollBackLotSerial.Keys.Contains(lotNode["sourceRefNo"].InnerText))
                        {
                            dicRollBackLotSerial[lotNode["sourceRefNo"].InnerText]++;
                        }
                        else
                        {
                            dicRollBackLotSerial.Add(lotNode["sourceRefNo"].InnerText, 1);
                        }
                    }
                }
            }
            else
            {
                foreach (XmlNode lotNode in lstLotNode)
                {
                    // The fallback branch requires a serial or lot number on every node, rather
                    // than skipping nodes that have neither.
                    if (lotNode["serialNo"] == null && lotNode["lotNo"] == null)
                    {
                        throw new Exception("Please provide Serial Number or Lot Number.");
                    }
                    if (lotNode["sourceRefNo"] == null)
                    {
                        throw new Exception("Please provide sourceRefNo.");
                    }
                    JObject jAssignLotSerial = new JObject();
                    decimal decQty = ((lotNode["quantity"] == null) ? 1m : Math.Abs(decimal.Parse(lotNode["quantity"].InnerText)));
                    if (lotNode["serialNo"] != null && decQty > 1m)
                    {
                        throw new Exception("Quantity should be -1,0,1 when serial number provided.");
                    }
                    // The assign payload records an outbound entry: positive is false, and
                    // quantity and quantityBase are negated. For example, a node quantity of 3 is
                    // sent as -3.
                    jAssignLotSerial["positive"] = false;
                    jAssignLotSerial["itemNo"] = lotNode["itemNo"].InnerText;
                    jAssignLotSerial["quantity"] = -decQty;
                    jAssignLotSerial["quantityBase"] = -decQty;
                    jAssignLotSerial["quantityInvoicedBase"] = 0;
                    jAssignLotSerial["serialNo"] = ((lotNode["serialNo"] != null) ? lotNode["serialNo"].InnerText : null);
                    jAssignLotSerial["lotNo"] = ((lotNode["lotNo"] != null) ? lotNode["lotNo"].InnerText : null);
                    jAssignLotSerial["sourceID"] = sDocNo;
                    jAssignLotSerial["sourceRefNo"] = int.Parse(lotNode["sourceRefNo"].InnerText);
                    // sourceType 37, sourceSubType "1" and reservationStatus "Surplus" are fixed
                    // for every sales assignment built in this branch.
                    jAssignLotSerial["sourceType"] = 37;
                    jAssignLotSerial["sourceSubType"] = "1";
                    jAssignLotSerial["reservationStatus"] = "Surplus";
                    // locationCode is searched for anywhere below the lot node, not only as a
                    // direct child, and is sent only if it is found.
                    if (lotNode.SelectSingleNode("descendant::locationCode") != null)
                    {
                        jAssignLotSerial["locationCode"] = lotNode.SelectSingleNode("descendant::locationCode").InnerText;
                    }
                    if (_bIfUseAPI)
                    {
                        lstChildBatchRequest.Add(new ChildBatchRequest(jAssignLotSerial, "assignLotSerials", null, "POST", lotNode));
                    }
                    else
                    {
                        CreateOrder(jAssignLotSerial, "PRIVARAAssginLotSerial", null, false);
                    }
                    if (dicRollBackLotSerial != null)
                    {
                        if (dicRollBackLotSerial.Keys.Contains(lotNode["sourceRefNo"].InnerText))
                        {
                            dicRollBackLotSerial[lotNode["sourceRefNo"].InnerText]++;
                        }
                        else
                        {
                            dicRollBackLotSerial.Add(lotNode["sourceRefNo"].InnerText, 1);
                        }
                    }
                }
            }
            // Batched child requests are sent together here, only when the flag is set. Otherwise,
            // each payload was already posted one by one through CreateOrder.
            if (_bIfUseAPI)
            {
                BatchRequest(lstChildBatchRequest, true);
            }
            _bIfUseAPI = bIfUseAPI;
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Posts lot and serial assignments for a purchase document. It uses the same
        /// create-or-assign probe as the sales path, with no duplicate, quantity or clearing checks
        /// and no rollback counting.
        /// </summary>
        private void ProcessPurchaseLotSerial(List<XmlNode> serialLotList, string sPurchaseOrderNum, List<XmlNode> xmlItemList, string sDocumentType = null)
        {
            String sMethodName = "ProcessPurchaseLotSerial()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // The probe targets the purchase create service. Its "error" property decides between
            // the create and assign payloads, as in ProcessLotSerial.
            string requestUri = string.Format("{0}/{1}", _sBaseUrl, "PRIVARACreatePurLotSerial?$top=1");
            string json = SendRequest(_HttpClient, null, "GET", requestUri, false).Result;
            CheckResponseAnyException(json);
            if (JObject.Parse(json)["error"] == null)
            {
                foreach (XmlNode serialLot in serialLotList)
                {
                    JObject jPurLotSerial = new JObject();
                    // A missing quantity defaults to 1, and any sign is dropped, so inbound
                    // purchase quantities are always sent as non-negative.
                    decimal decQty = ((serialLot["quantity"] == null) ? 1m : Math.Abs(decimal.Parse(serialLot["quantity"].InnerText)));
                    // itemNo is validated only on the create path. The assign path below copies it
                    // without checking.
                    if (string.IsNullOrEmpty(GetNodeValue(serialLot, "itemNo")))
                    {
                        throw new Exception("Item number is required for Lot node. It cannot be empty.");
                    }
                    jPurLotSerial["itemNo"] = GetNodeValue(serialLot, "itemNo");
                    jPurLotSerial["quantity"] = decQty;
                    jPurLotSerial["quantityBase"] = decQty;
                    jPurLotSerial["serialNo"] = GetNodeValue(serialLot, "serialNo");
                    jPurLotSerial["lotNo"] = GetNodeValue(serialLot, "lotNo");
                    jPurLotSerial["sourceID"] = sPurchaseOrderNum;
                    if (string.IsNullOrEmpty(serialLot["sourceRefNo"]?.InnerText))
                    {
                        throw new Exception("The field 'sourceRefNo' is required for Lot node. It cannot be empty.");
                    }
                    jPurLotSerial["sourceRefNo"] = int.Parse(serialLot["sourceRefNo"].InnerText);
                    if (serialLot["expirationDate"] != null)
                    {
                        jPurLotSerial["expirationDate"] = GetNodeValue(serialLot, "expirationDate");
                    }
                    if (serialLot["warrantyDate"] != null)
                    {
                        jPurLotSerial["warrantyDate"] = GetNodeValue(serialLot, "warrantyDate");
                    }
                    CreateOrder(jPurLotSerial, "PRIVARACreatePurLotSerial", null, false);
                }
            }
            else
            {
                foreach (XmlNode serialLot in serialLotList)
                {
                    JObject jAssignLotSerial = new JObject();
                    decimal decQty = ((serialLot["quantity"] == null) ? 1m : Math.Abs(decimal.Parse(serialLot["quantity"].InnerText)));
                    // Unlike the sales assignment, purchase entries are marked positive and keep a
                    // non-negative quantity.
                    jAssignLotSerial["positive"] = true;
                    jAssignLotSerial["itemNo"] = GetNodeValue(serialLot, "itemNo");
                    jAssignLotSerial["quantity"] = decQty;
                    jAssignLotSerial["quantityBase"] = decQty;
                    jAssignLotSerial["quantityInvoicedBase"] = 0;
                    jAssignLotSerial["serialNo"] = GetNodeValue(serialLot, "serialNo");
                    jAssignLotSerial["lotNo"] = GetNodeValue(serialLot, "lotNo");
                    jAssignLotSerial["sourceID"] = sPurchaseOrderNum;
                    if (string.IsNullOrEmpty(serialLot["sourceRefNo"]?.InnerText))
                    {
                        throw new Exception("The field 'sourceRefNo' is required for Lot node. It cannot be empty.");
                    }
                    jAssignLotSerial["sourceRefNo"] = int.Parse(serialLot["sourceRefNo"].InnerText);
                    // sourceType 39 is used here instead of the 37 used for sales assignments,
                    // with the same sub type and reservation status.
                    jAssignLotSerial["sourceType"] = 39;
                    jAssignLotSerial["sourceSubType"] = "1";
                    jAssignLotSerial["reservationStatus"] = "Surplus";
                    string sLocationCode = GetNodeValue(serialLot, "locationCode");
                    if (sLocationCode != null)
                    {
                        jAssignLotSerial["locationCode"] = sLocationCode;
                    }
                    CreateOrder(jAssignLotSerial, "PRIVARAAssginLotSerial", null, false);
                }
            }
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Throws on the first serial number that appears more than once in the list. Lot numbers
        /// are not checked, and nodes without a serialNo are ignored.
        /// </summary>
        private void CheckLotDup(List<XmlNode> serialLotList)
        {
            String sMethodName = "CheckLotDup()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Serials are grouped by their exact text, and the first group with more than one
            // member is reported. For example, serials A, B, A cause an error for A.
            IGrouping<string, string> duplicatedSerial = (from g in (from s in serialLotList
                                                             where s["serialNo"] != null
                                                             select s["serialNo"].InnerText)
                                                  group g by g).FirstOrDefault((IGrouping<string, string> g) => g.Count() > 1);
            if (duplicatedSerial != null)
            {
                throw new Exception("Duplicated Serial Number found:" + duplicatedSerial.Key);
            }
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Checks, for each tracked document line, that the sum of its lot quantities does not
        /// exceed the line quantity in base units. When _b945AgainstWhseShip is set, the two must
        /// be equal.
        /// </summary>
        private void CheckIfLotQtyExceed(List<XmlNode> lstLotNode, List<XmlNode> lstLineNode, string sQtyField)
        {
            String sMethodName = "CheckIfLotQtyExceed()";
            base.LogMethodStarted(_sCLASS_NAME, sMethodName);
            (from xmlLineNode in lstLineNode.Where((XmlNode xmlLineNode) => xmlLineNode.SelectNodes("descendant::Lot | descendant::POLot | descendant::TOLot").Count > 0).Where((XmlNode xmlLineNode) => !string.IsNullOrEmpty(xmlLineNode[sQtyField]?.InnerText))
             select new TxnLine
             {
                 // Only lines with a Lot, POLot or TOLot descendant and a non-empty quantity field
                 // become keys. Distinct then merges repeated document, line and item combinations
                 // according to TxnLine's own equality.
                 DocNo = xmlLineNode["documentNumber"]?.InnerText,
                 LineNo = xmlLineNode["lineNumber"].InnerText,
                 ItemNo = xmlLineNode["number"].InnerText
             }).Distinct().ToList().ForEach(delegate (TxnLine txnLine)
            {
                // The line quantity is summed over every line node with the same line number and
                // item number. Document number is also compared only when _b945AgainstWhseShip is
                // set.
                txnLine.Qty = lstLineNode.Where(delegate (XmlNode xmlLineNode)
                {
                    if (!string.IsNullOrEmpty(xmlLineNode[sQtyField]?.InnerText))
                    {
                        if (!_b945AgainstWhseShip || (_b945AgainstWhseShip && xmlLineNode["documentNumber"].InnerText == txnLine.DocNo))
                        {
                            if (xmlLineNode["lineNumber"].InnerText == txnLine.LineNo)
                            {
                                return xmlLineNode["number"].InnerText == txnLine.ItemNo;
                            }
                        }
                    }
                    return false;
                }).Sum((XmlNode xmlLineNode) => decimal.Parse(xmlLineNode[sQtyField].InnerText));
                // The first matching quantity-per-unit-of-measure value is used. If no matching
                // line has one, DefaultIfEmpty supplies 1.
                txnLine.QtyPerUom = lstLineNode.Where(delegate (XmlNode xmlLineNode)
                {
                    if (!string.IsNullOrEmpty(xmlLineNode[FIELD_QTY_PER_UOM]?.InnerText))
                    {
                        if (!_b945AgainstWhseShip || (_b945AgainstWhseShip && xmlLineNode["documentNumber"].InnerText == txnLine.DocNo))
                        {
                            if (xmlLineNode["lineNumber"].InnerText == txnLine.LineNo)
                            {
                                return xmlLineNode["number"].InnerText == txnLine.ItemNo;
                            }
                        }
                    }
                    return false;
                }).Select((XmlNode xmlLineNode) => decimal.Parse(xmlLineNode[FIELD_QTY_PER_UOM].InnerText)).DefaultIfEmpty(1m)
                    .FirstOrDefault();
                // For example, qtyToShip 2 with quantity-per-unit-of-measure 6 gives 12 base
                // units.
                decimal decLineQtyBase = txnLine.Qty * txnLine.QtyPerUom;
                // Lot nodes are matched to the line by sourceRefNo against lineNumber and by
                // itemNo, and also by sourceID when _b945AgainstWhseShip is set. Quantities are
                // summed with their signs, and no matching lots gives 0.
                decimal decLotQty = lstLotNode.Where(delegate (XmlNode xmlLotNode)
                {
                    if (!string.IsNullOrEmpty(xmlLotNode["quantity"]?.InnerText))
                    {
                        if (!_b945AgainstWhseShip || (_b945AgainstWhseShip && xmlLotNode["sourceID"].InnerText == txnLine.DocNo))
                        {
                            if (xmlLotNode["sourceRefNo"].InnerText == txnLine.LineNo)
                            {
                                return xmlLotNode["itemNo"].InnerText == txnLine.ItemNo;
                            }
                        }
                    }
                    return false;
                }).Select((XmlNode xmlLotNode) => decimal.Parse(xmlLotNode["quantity"].InnerText)).DefaultIfEmpty()
                    .Sum();
                // With 12 base units, lots of 5 and 5 (total 10) pass normally but fail when
                // _b945AgainstWhseShip is set. Lots of 7 and 7 (total 14) fail in both cases.
                if (decLotQty > decLineQtyBase || (_b945AgainstWhseShip && decLotQty != decLineQtyBase))
                {
                    throw new Exception(string.Format("Qty. to Handle (Base) in the item tracking assigned to the document line for item {0} is currently {1}. It must be {2}.", txnLine.ItemNo, decLotQty, decLineQtyBase));
                }
            });
            base.LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
    }
}
