/*
 * Turns incoming XML receipt lines into updates of warehouse receipt lines through the Business
 * Central API. MergeLineNode_WhseRcpt944 folds line nodes that share document and line number into
 * one clone with a summed quantity, then folds that clone's lot-only children by lot number.
 * UpdateWarehouseReceiptLine reads the receipt's current lines and matches each incoming line to
 * one of them. It checks the open quantity and sends one batch of PATCH requests, and on any
 * failure it calls RevertWarehouseReceiptLine to zero the receipt's lines before rethrowing.
 * UpdateWarehouseReceiptLotUOM reads the quantity-per-unit-of-measure child that
 * UpdateWarehouseReceiptLine adds to each line node.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Collections;
    using System.Xml.XPath;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Converters;
    using System.Web;

    using Obdalia.Int.Pub.Log;
    using System.Net.Http;
    using Obdalia.Int.Platform.BSPPlugin;
    using Newtonsoft.Json.Serialization;
    using System.Data.OleDb;

    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Class Constant
        #endregion

        #region Private member
        #endregion

        private void MergeLineNode_WhseRcpt944
        (
            List<XmlNode> lstLineNode,
            List<XmlNode> lstLotNode,
            bool bBasedOnPo,
            out List<XmlNode> lstLineNodeAfterMerge,
            out List<XmlNode> lstLotNodeAfterMerge
        )
        {
            string sMETHOD_NAME = "MergeLineNode_WhseRcpt944()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            List<XmlNode> lstMergedLineNode = new List<XmlNode>();

            // Maps each distinct document number to its distinct line numbers, in first-seen
            // order, so each pair is merged exactly once.
            Dictionary<string, List<string>> dicDocNoWithLineNo = new Dictionary<string, List<string>>();
            lstLineNode.Select(xmlLineNode => xmlLineNode["documentNumber"].InnerText).Distinct().ToList().ForEach(sDocNo =>
            {
                dicDocNoWithLineNo.Add(sDocNo, lstLineNode.Where(xmlLineNode => xmlLineNode["documentNumber"].InnerText == sDocNo).Select(xmlLineNode => xmlLineNode["lineNumber"].InnerText).Distinct().ToList());
            });

            dicDocNoWithLineNo.ToList().ForEach(kvDocNoWithLineNo =>
            {
                string sDocNo = kvDocNoWithLineNo.Key;
                kvDocNoWithLineNo.Value.ForEach(sLineNo =>
                {
                    IEnumerable<XmlNode> lstSameDocSameLineNodes = lstLineNode.Where(xmlLineNode => xmlLineNode["documentNumber"].InnerText == sDocNo && xmlLineNode["lineNumber"].InnerText == sLineNo);
                    XmlNode xmlFirstLineNode = lstSameDocSameLineNodes.FirstOrDefault();
                    // Clone is deep, so the clone already holds the first node's own lot children;
                    // only the other nodes' lots are appended below.
                    XmlNode xmlFirstLineNodeClone = xmlFirstLineNode.Clone();
                    // The sum includes the first node. decimal.Parse throws if any quantity text
                    // is not a number.
                    xmlFirstLineNodeClone["quantity"].InnerText = lstSameDocSameLineNodes.Sum(xmlLineNode => decimal.Parse(xmlLineNode["quantity"].InnerText)).ToString();
                    lstSameDocSameLineNodes.Where(xmlLineNode => xmlLineNode != xmlFirstLineNode).ToList().ForEach(xmlLineNode =>
                    {
                        XmlNodeList xmlLotNodeList = xmlLineNode.SelectNodes(bBasedOnPo ? XML_944_PO_LOT : XML_TRANSFER_FIELD_TOLOT);
                        if (xmlLotNodeList == null)
                        {
                            return;
                        }

                        // The node list is copied to a List first because AppendChild detaches
                        // each lot from its current parent while it is being moved onto the clone.
                        xmlLotNodeList.Cast<XmlNode>().ToList().ForEach(xmlLotNode =>
                        {
                            xmlFirstLineNodeClone.AppendChild(xmlLotNode);
                        });
                    });
                    lstMergedLineNode.Add(xmlFirstLineNodeClone);
                });
            });
            // This rebinds only the local parameter; from here on the merged clones are the lines
            // being worked on.
            lstLineNode = lstMergedLineNode;
            lstLineNode.ForEach(xmlLineNode =>
            {
                XmlNodeList xmlLotNodeList = xmlLineNode.SelectNodes(bBasedOnPo ? XML_944_PO_LOT : XML_TRANSFER_FIELD_TOLOT);
                // A pure lot has a lot number and no serial number. Serial-tracked entries are
                // left as they are, because each serial stays its own node.
                List<XmlNode> lstChildPureLotNode = xmlLotNodeList?.Cast<XmlNode>().Where(xmlLotNode => !string.IsNullOrEmpty(xmlLotNode[XML_LOTNO]?.InnerText) && string.IsNullOrEmpty(xmlLotNode[XML_SERIALNO]?.InnerText)).ToList();
                lstChildPureLotNode.Select(xmlLotNode => xmlLotNode[XML_LOTNO].InnerText).Distinct().ToList().ForEach(sLotNo =>
                {
                    IEnumerable<XmlNode> lstSameLotNodes = lstChildPureLotNode.Where(xmlLotNode => xmlLotNode[XML_LOTNO].InnerText == sLotNo);
                    XmlNode xmlFirstLotNode = lstSameLotNodes.FirstOrDefault();
                    // Example: lot L1 appears twice with quantities 1 and 4. The first node gets 5
                    // and the second is removed from the line.
                    string sSameLotNodesQtySum = lstSameLotNodes.Sum(xmlLotNode => decimal.Parse(xmlLotNode["quantity"]?.InnerText)).ToString();
                    lstSameLotNodes.Where(xmlLotNode => xmlLotNode != xmlFirstLotNode).ToList().ForEach(xmlLotNode =>
                    {
                        xmlLineNode.RemoveChild(xmlLotNode);
                    });
                    xmlFirstLotNode["quantity"].InnerText = sSameLotNodesQtySum;
                });
            });
            // The lot list is rebuilt from the merged lines only when the caller passed a
            // non-empty list; a null or empty list is returned unchanged.
            if (lstLotNode != null && lstLotNode.Any())
            {
                lstLotNode.Clear();
                lstLineNode.ForEach(xmlLineNode => lstLotNode.AddRange(xmlLineNode.SelectNodes(bBasedOnPo ? XML_944_PO_LOT : XML_TRANSFER_FIELD_TOLOT)?.Cast<XmlNode>()));
            }
            lstLineNodeAfterMerge = lstLineNode;
            lstLotNodeAfterMerge = lstLotNode;
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Every PATCH, including the zeroing of unmatched lines, is collected and sent in a single
        /// BatchRequest. Any exception, including a validation error thrown before the batch,
        /// triggers the revert.
        /// </summary>
        private void UpdateWarehouseReceiptLine
        (
            List<XmlNode> lstLineNode,
            string sWhseReceiptNo
        )
        {
            string sMETHOD_NAME = "UpdateWarehouseReceiptLine()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            try
            {
                if (lstLineNode != null && lstLineNode.Count() > 0)
                {
                    // Loads only the receipt's lines and the fields needed for matching, the
                    // open-quantity check and the ETag-bearing PATCH.
                    string sFilterCriteria = $"?$filter=documentNumber eq '{sWhseReceiptNo.ToURLString()}'&$select=documentNumber,lineNumber,number,quantity,qtyReceived,qtyPerUnitOfMeasure,sourceNo,sourceLineNo";
                    JArray jArrSourceWhseReceiptLine = GetReturnJArrayByAPI(WEBSERVICE_API_WHSE_RECEIPT_LINES + sFilterCriteria);
                    List<ChildBatchRequest> lstLineUpdateBatchRequest = new List<ChildBatchRequest>();
                    lstLineNode.ForEach(line =>
                    {
                        string sSourceDocumentNum = GetNodeValue(line, "documentNumber");
                        string sSourceLineNum = GetNodeValue(line, "lineNumber");
                        string sSourceItemNum = GetNodeValue(line, "number");
                        // An incoming line's documentNumber and lineNumber are compared with the
                        // receipt line's source number and source line number, and its item number
                        // with number. They therefore identify the source document line, not the
                        // receipt line.
                        JToken jLineNum = (jArrSourceWhseReceiptLine.Where(ln => !string.IsNullOrEmpty(ln[XML_SOURCE_NO]?.Value<string>()) && ln[XML_SOURCE_NO].Value<string>() == sSourceDocumentNum && !string.IsNullOrEmpty(ln[XML_SOURCE_LINE_NO]?.Value<string>()) && ln[XML_SOURCE_LINE_NO].Value<string>() == sSourceLineNum && ln["number"]?.Value<string>() == sSourceItemNum)?.ToList()).DefaultIfEmpty(null)?.FirstOrDefault();
                        if (jLineNum == null)
                        {
                            throw new Exception(string.Format(XML_PO_LINE_NUMBER_ITEM_NOT_FOUND, sSourceDocumentNum, GetNodeValue(line, "number"), sSourceLineNum));
                        }
                        // The receipt's own line number, not the incoming one, forms the key of
                        // the entity being patched.
                        string sLineNo = jLineNum["lineNumber"].Value<string>();
                        string sFilter = $"(documentNumber='{sWhseReceiptNo.ToURLString()}', lineNumber={sLineNo})?$select=documentNumber,lineNumber,number,quantity,qtyToReceive";
                        // Stores the receipt line's quantity per unit of measure on the XML line
                        // so that UpdateWarehouseReceiptLotUOM can convert quantities later.
                        CreateChildNode(line, FIELD_QTY_PER_UOM, jLineNum[FIELD_QTY_PER_UOM].Value<string>());
                        JObject jObj = new JObject();
                        // The open quantity is quantity minus qtyReceived. Example: 10 ordered and
                        // 4 received leaves 6, so an incoming 6 is sent as qtyToReceive and 7
                        // throws the overship error.
                        if (decimal.Parse(jLineNum["quantity"]?.Value<string>()) - decimal.Parse(jLineNum["qtyReceived"]?.Value<string>()) >= decimal.Parse(GetNodeValue(line, "quantity")))
                            jObj[XML_PO_LINE_QTY_TO_RECEIVE] = decimal.Parse(GetNodeValue(line, "quantity"));
                        else
                            throw new Exception(string.Format(MESSAGE_ERROR_WAREHOUSE_RECEIPT_QTY_TO_RECEIVE_CANNOT_OVERSHIP, (decimal.Parse(jLineNum["quantity"]?.Value<string>()) - decimal.Parse(jLineNum["qtyReceived"]?.Value<string>())).ToString(), line.SelectSingleNode("number")?.InnerText));

                        // Each of the five user-defined fields is sent only when the incoming line
                        // has that node, so receipt fields are not blanked when the node is
                        // absent.
                        if (line.SelectSingleNode("TRCWHSEUDF1") != null)
                        {
                            jObj["TRCWHSEUDF1"] = GetNodeValue(line, "TRCWHSEUDF1");
                        }
                        if (line.SelectSingleNode("TRCWHSEUDF2") != null)
                        {
                            jObj["TRCWHSEUDF2"] = GetNodeValue(line, "TRCWHSEUDF2");
                        }
                        if (line.SelectSingleNode("TRCWHSEUDF3") != null)
                        {
                            jObj["TRCWHSEUDF3"] = GetNodeValue(line, "TRCWHSEUDF3");
                        }
                        if (line.SelectSingleNode("TRCWHSEUDF4") != null)
                        {
                            jObj["TRCWHSEUDF4"] = GetNodeValue(line, "TRCWHSEUDF4");
                        }
                        if (line.SelectSingleNode("TRCWHSEUDF5") != null)
                        {
                            jObj["TRCWHSEUDF5"] = GetNodeValue(line, "TRCWHSEUDF5");
                        }

                        // The receipt line's OData ETag from the earlier read goes along with the
                        // PATCH.
                        lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jObj, WEBSERVICE_API_WHSE_RECEIPT_LINES + sFilter, jLineNum[XML_PO_ODATA_ETAG].Value<string>(), REQUEST_METHOD_PATCH));
                    });
                    //Set zero to whse receipt lines which are not in the incoming lines.
                    jArrSourceWhseReceiptLine.Where(line => lstLineNode.Where(operateLine => operateLine.SelectSingleNode("documentNumber").InnerText.Equals(line[XML_SOURCE_NO].Value<string>()) && operateLine.SelectSingleNode("lineNumber").InnerText.Equals(line[XML_SOURCE_LINE_NO].Value<string>()))?.Count() == 0)?.ToList().ForEach(line =>
                    {
                        // Lines reach this point when no incoming line matches their source number
                        // and source line number. Item number plays no part in this match, unlike
                        // the match above.
                        string sSourceLineNum = line["lineNumber"].Value<string>();
                        string sFilter = $"(documentNumber='{sWhseReceiptNo.ToURLString()}', lineNumber={sSourceLineNum})?$select=documentNumber,lineNumber,number,quantity,qtyToReceive";
                        JObject jRequestBody = new JObject();

                        jRequestBody[XML_PO_LINE_QTY_TO_RECEIVE] = 0;

                        lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jRequestBody, WEBSERVICE_API_WHSE_RECEIPT_LINES + sFilter, line[XML_PO_ODATA_ETAG].Value<string>(), REQUEST_METHOD_PATCH));
                    });

                    // The update PATCHes and the zeroing PATCHes go out together in one batch.
                    BatchRequest(lstLineUpdateBatchRequest, true);
                }
            }
            catch (Exception e)
            {
                LogException(e);
                // After logging, the receipt's lines are zeroed before the original exception is
                // rethrown, so the caller still sees the first error.
                LogTrace($"UpdateWarehouseReceiptLine(): Rollback");
                //Set 0 to all whse receipt lines in current document.
                RevertWarehouseReceiptLine(sWhseReceiptNo);
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Re-reads the receipt's lines and sets qtyToReceive to 0 on each one that qualifies, in
        /// one batch. Any error here propagates, and the method-ended log is then skipped.
        /// </summary>
        private void RevertWarehouseReceiptLine
       (
           string sWhseReceiptNo
       )
        {
            string sMETHOD_NAME = "RevertWarehouseShipLine()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            try
            {
                string sFilterCriteria = $"whseReceiptLines?$filter=documentNumber eq '{sWhseReceiptNo.ToURLString()}'&$select=documentNumber,lineNumber,number,quantity,qtyToReceive,sourceNo,sourceLineNo";
                JArray jArrSourceWhseReceiptLine = GetReturnJArrayByAPI(sFilterCriteria);
                if (jArrSourceWhseReceiptLine != null && jArrSourceWhseReceiptLine.Count() > 0)
                {
                    List<ChildBatchRequest> lstLineUpdateBatchRequest = new List<ChildBatchRequest>();
                    jArrSourceWhseReceiptLine.ToList().ForEach(line =>
                    {
                        // Only lines whose qtyToReceive is present and not negative are patched. A
                        // line already at 0 is patched again, and a missing value is skipped.
                        if (!string.IsNullOrEmpty(line[XML_PO_LINE_QTY_TO_RECEIVE]?.Value<string>()) && decimal.Parse(line[XML_PO_LINE_QTY_TO_RECEIVE].Value<string>()) >= 0)
                        {
                            string sLineNo = line["lineNumber"].Value<string>();
                            // The key addresses the receipt line by receipt number and its own
                            // line number.
                            string sFilter = $"(documentNumber='{sWhseReceiptNo.ToURLString()}', lineNumber={sLineNo})";
                            var jRequestBody = new JObject();
                            jRequestBody[XML_PO_LINE_QTY_TO_RECEIVE] = 0;
                            lstLineUpdateBatchRequest.Add(new ChildBatchRequest(jRequestBody, WEBSERVICE_API_WHSE_RECEIPT_LINES + sFilter, line[XML_PO_ODATA_ETAG].Value<string>(), REQUEST_METHOD_PATCH));
                        }
                    });

                    BatchRequest(lstLineUpdateBatchRequest, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Converts each line's quantity to base units and checks it against the lot quantities
        /// that belong to the line. Lot quantities are rescaled in place when _bCalculateLotQty is
        /// set.
        /// </summary>
        private void UpdateWarehouseReceiptLotUOM
        (
            List<XmlNode> lstLineNode,
            List<XmlNode> lstLotNode
        )
        {
            string sMETHOD_NAME = "UpdateWarehouseReceiptLotUOM()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            try
            {
                if (lstLineNode.Count() > 0)
                {
                    lstLineNode.ForEach(line =>
                    {
                        // Only lines with a quantity per unit of measure greater than 1 are
                        // handled; a missing value or 1 means no conversion and no lot check.
                        if (!string.IsNullOrEmpty(GetNodeValue(line, FIELD_QTY_PER_UOM)) && decimal.Parse(GetNodeValue(line, FIELD_QTY_PER_UOM)) > 1)
                        {
                            // Example: quantity 2 with 12 per unit of measure gives 24 base units.
                            decimal dLineQtyAfterConvert = decimal.Parse(GetNodeValue(line, FIELD_QTY_PER_UOM)) * decimal.Parse(GetNodeValue(line, "quantity"));
                            decimal dLotBaseQtyCounter = 0;
                            // A lot belongs to this line when its itemNo, source id and source
                            // reference number equal the line's number, documentNumber and
                            // lineNumber.
                            List<XmlNode> lstLotNodeCurrentLine = lstLotNode.Where(lot => GetNodeValue(lot, "itemNo") == GetNodeValue(line, "number") && GetNodeValue(lot, FIELD_SOURCEID) == GetNodeValue(line, "documentNumber") && GetNodeValue(lot, FIELD_SOURCE_REF_NO) == GetNodeValue(line, "lineNumber"))?.ToList();
                            lstLotNodeCurrentLine.ForEach(lot =>
                            {
                                CreateChildNode(lot, FIELD_QTY_PER_UOM,GetNodeValue(line, FIELD_QTY_PER_UOM));
                                // When set, lot quantities count as line units: each is multiplied
                                // by the factor and written back. Otherwise they already count as
                                // base units and are only summed.
                                if (_bCalculateLotQty)
                                {
                                    // Example: with factor 12, lots of 1 and 1 add 24 to the
                                    // counter and are rewritten as 12 each.
                                    dLotBaseQtyCounter += decimal.Parse(GetNodeValue(lot, "quantity")) * decimal.Parse(GetNodeValue(line, FIELD_QTY_PER_UOM));
                                    lot["quantity"].InnerText = (decimal.Parse(GetNodeValue(lot, "quantity")) * decimal.Parse(GetNodeValue(line, FIELD_QTY_PER_UOM))).ToString();
                                }
                                else
                                {
                                    dLotBaseQtyCounter += decimal.Parse(GetNodeValue(lot, "quantity"));
                                }
                            });

                            // Lines without matching lots pass without a check.
                            if (lstLotNodeCurrentLine != null && lstLotNodeCurrentLine.Count > 0)
                            {
                                // Only a shortfall fails. Example: 20 base units of lots against a
                                // 24-unit line throws, while 30 passes.
                                if ((dLotBaseQtyCounter < dLineQtyAfterConvert))
                                {
                                    throw new Exception(string.Format(MSG_ERROR_ITEM_XXX_CURRENT_LOT_QTY_XXX_SHOULD_BE_XXX, GetNodeValue(line, "number"), dLotBaseQtyCounter.ToString(), dLineQtyAfterConvert.ToString()));
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
    }
}
