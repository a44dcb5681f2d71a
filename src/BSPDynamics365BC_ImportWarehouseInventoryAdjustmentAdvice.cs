/*
 * Records a warehouse inventory adjustment as item journal lines in the ERP over OData and then
 * posts them or reports them as unposted. ProcessWarehouseInventoryAdjustmentAdvice reads the
 * header, items and lots from the XML and finds the journal template from the batch name and
 * template type. It then calls CreateItemJournalLine to post one line per item and optionally
 * assigns lot and serial tracking before posting once per document number. CreateItemJournalLine
 * stores each created line's key in _lstCreatedItemJournalLineKey, and RollbackItemJournalLine
 * reads that field. This lets a failure delete only the lines this request created before the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Obdalia.Int.Pub.Log;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    /// Summary description for BSPDynamics365BC.
    /// </summary>
    partial class BSPDynamics365BC
    {
        // Keys of the journal lines created by the current CreateItemJournalLine run.
        private List<string> _lstCreatedItemJournalLineKey = new List<string>();

        private void ProcessWarehouseInventoryAdjustmentAdvice(XmlNode xmlRequest)
        {
            string sMethodName = "ProcessWarehouseInventoryAdjustmentAdvice()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sTMOReqTxnType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value;
            // Whitespace is stripped so the type can be used both as an XPath element name and as
            // the value compared with TXN_ITEM_JOURNAL and TXN_ITEM_RECLASSIFICATION; the original
            // text is kept for messages and statuses.
            string sTxnType = sTMOReqTxnType.Replace(Str.WhiteSpace, string.Empty);

            string sJournalBatchName = string.Empty;
            string sJournalTemplateName = string.Empty;
            bool bJournalBatchHasNoSeries = false;
            string sLocationEntity;
            List<string> lstCreatedDocNo = new List<string>();
            JObject jItemJournalBatch = new JObject();
            JObject jPost;

            try
            {
                XmlNode xmlHeaderNode = xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, sTxnType));
                List<XmlNode> lstItemNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, "Item")).Cast<XmlNode>().ToList();
                List<XmlNode> lstLotNode = xmlRequest.SelectNodes(string.Format(XPATH_DESCENDANT_XXX, XML_PO_LOT)).Cast<XmlNode>().ToList();

                // prepare basic variable
                sJournalBatchName = xmlHeaderNode[FIELD_JOURNAL_BATCH_NAME]?.InnerText;
                if (string.IsNullOrEmpty(sJournalBatchName))
                {
                    throw new Exception(MESSAGE_ERROR_ITEM_JOURNAL_BATCH_CANNOT_BE_EMPTY);
                }

                if (lstItemNode.Count == 0)
                {
                    throw new Exception(string.Format(MESSAGE_ERROR_ITEM_IS_REQUIRED, sTMOReqTxnType));
                }

                // The location of the first item only is the partner key for the configuration
                // lookup; it is null when that item has no location element.
                sLocationEntity = lstItemNode.FirstOrDefault()?[FIELD_LOCATION_CODE_NATIVE]?.InnerText;

                #region Partner level experiment
                GetPartnerLevelConfigSettings(sLocationEntity, sTMOReqTxnType);
                bool bPartnerLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
                // The posting flag is read under the item journal key only for TXN_ITEM_JOURNAL;
                // every other type reads the reclassification key, and both default to false.
                bool bIfPostJournal = _oConfigSettings.GetBoolValue(sTxnType == TXN_ITEM_JOURNAL ? FRAMEWORK_PARAM_POST_ITEM_JOURNAL : FRAMEWORK_PARAM_POST_ITEM_RECLASSIFICATION_JOURNAL, false, bPartnerLevel);
                #endregion

                // get JournalTemplateName from JournalBatchName and TemplateType
                string sJournalTemplateType = sTxnType == TXN_ITEM_JOURNAL ? Constants.ItemJournalTemplateType.Item : Constants.ItemJournalTemplateType.Transfer;

                // The batch name is placed inside single quotes in the OData filter as it is.
                string sFilter = "?$filter=Name eq '" + sJournalBatchName + "'";
                // A batch name can exist under several templates, so the batch whose template type
                // matches the transaction is picked and the first match wins; no match leaves null
                // and fails below.
                jItemJournalBatch = GetReturnJArray(sFilter, WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_BATCH).Where(jBatch => jBatch[FIELD_JOURNAL_TEMPLATE_TYPE].ToString() == sJournalTemplateType).FirstOrDefault() as JObject;
                if (jItemJournalBatch != null)
                {
                    sJournalTemplateName = jItemJournalBatch[FIELD_JOURNAL_TEMPLATE_NAME].ToString();
                }
                else
                {
                    throw new Exception(string.Format(MESSAGE_ERROR_ITEM_JOURNAL_BATCH_DOES_NOT_EXIST, sJournalBatchName));
                }

                // Create ItemJournalLine
                CreateItemJournalLine(lstItemNode, sJournalTemplateName, sJournalBatchName, sTxnType, bJournalBatchHasNoSeries, ref lstCreatedDocNo);

                // Create ItemTrackingLine
                if (lstLotNode != null && lstLotNode.Any() && _vPRIVARAExtVersion.Validate(">", "8.10.0.119"))
                {
                    // Runs after the journal lines exist and only when lot nodes are present and
                    // the extension version compares greater than the given one.
                    Create947ItemTrackingLine(lstLotNode, sJournalTemplateType);
                }

                // Posting is done once per distinct document number, so several lines sharing one
                // document are posted by a single call.
                lstCreatedDocNo.ForEach(sCreatedDocNo =>
                {
                    // Post Item Journal Line
                    if (bIfPostJournal)
                    {
                        jPost = new JObject();
                        jPost[FIELD_JOURNAL_TEMPLATE_NAME] = sJournalTemplateName;
                        jPost[FIELD_JOURNAL_BATCH_NAME] = sJournalBatchName;
                        jPost[FIELD_DOC_NO] = sCreatedDocNo;
                        CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_ITEM_JOURNAL, WEBSERVICE_ODATA_PROCEDURE_POST, jPost);
                    }
                    else
                    {
                        // With posting off, the lines stay in the batch and a warning is added;
                        // the OK status below is added in both cases.
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format(MESSAGE_WARNING_ITEM_JOURNAL_LINE_CREATED_NOT_POSTED, sTMOReqTxnType), TransactionMode.Export, sTMOReqTxnType, sCreatedDocNo, sCreatedDocNo));
                    }
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, sTMOReqTxnType, sCreatedDocNo, sCreatedDocNo));
                });
            }
            catch (Exception)
            {
                // lstCreatedDocNo is filled as lines are created, so lines made before a mid-loop
                // failure are removed too; an error before any line exists leaves the list empty
                // and nothing is deleted.
                RollbackItemJournalLine(lstCreatedDocNo);
                throw;
            }
            finally
            {
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Numbers new lines after the highest Line_No already in the batch. It POSTs each line and
        /// adds each distinct Document_No from the responses to lstCreatedDocNo, which the caller
        /// uses for posting and rollback.
        /// </summary>
        private void CreateItemJournalLine(List<XmlNode> lstItemNode, string sJournalTemplateName, string sJournalBatchName, string sTxnType, bool bJournalBatchHasNoSeries, ref List<string> lstCreatedDocNo)
        {
            string sMethodName = "CreateItemJournalLine()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Cleared so a later rollback only matches keys from this run and not from an earlier
            // request handled by the same instance.
            _lstCreatedItemJournalLineKey.Clear();

            try
            {
                //Get LineNo
                string sFilter = "?$filter=Journal_Template_Name eq '" + sJournalTemplateName + "' and Journal_Batch_Name eq '" + sJournalBatchName + "'";
                string sOrderBy = "&$orderby=Line_No desc";
                // Sorted by Line_No descending, so the first row holds the highest number; an
                // empty batch starts from 0.
                JObject jItemJournalLine = GetReturnJArray(sFilter + sOrderBy, WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_LINE).FirstOrDefault() as JObject;
                int iLineNo = (jItemJournalLine != null) ? int.Parse(jItemJournalLine["Line_No"].ToString()) : 0;

                //Item Line
                foreach (XmlNode xmlItemNode in lstItemNode)
                {
                    iLineNo += 10000;
                    string sEntryType = string.Empty;

                    // Qty
                    decimal dQty = 0;
                    JObject jItemJournalLine_Line = new JObject();
                    PrepareLineJson(xmlItemNode, jItemJournalLine_Line, sTxnType);
                    // A missing or unparseable Quantity counts as 0.
                    dQty = decimal.TryParse(jItemJournalLine_Line["Quantity"]?.ToString(), out dQty) ? dQty : 0;

                    switch (sTxnType)
                    {
                        case TXN_ITEM_JOURNAL:
                            // 873 uses Adjustment, but EntryType only allows Positive / Negative Adjustment
                            sEntryType = dQty >= 0 ? Constants.ItemLedgerEntryType.PositiveAdjustment : Constants.ItemLedgerEntryType.NegativeAdjustment;
                            dQty = Math.Abs(dQty);
                            break;
                        case TXN_ITEM_RECLASSIFICATION:
                            sEntryType = Constants.ItemLedgerEntryType.Transfer;
                            break;
                    }

                    jItemJournalLine_Line[FIELD_JOURNAL_BATCH_NAME] = sJournalBatchName;
                    jItemJournalLine_Line[FIELD_JOURNAL_TEMPLATE_NAME] = sJournalTemplateName;
                    jItemJournalLine_Line[FIELD_ENTRY_TYPE] = sEntryType;
                    jItemJournalLine_Line["Quantity"] = dQty;
                    // These fields overwrite anything PrepareLineJson set under the same names.
                    jItemJournalLine_Line["Line_No"] = iLineNo;

                    string sRequestUrl = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_LINE);
                    // Blocks until the request completes; an error response throws in the check
                    // below, leaving lines created earlier for the caller's rollback.
                    string sResponse = SendRequest(_HttpClient, jItemJournalLine_Line, REQUEST_METHOD_POST, sRequestUrl).Result;
                    CheckResponseAnyException(sResponse);
                    JObject jItemJournalLine_Created = JObject.Parse(sResponse);
                    // The key uses the same format RollbackItemJournalLine builds from queried
                    // lines, so the two strings must stay identical for the delete to match.
                    _lstCreatedItemJournalLineKey.Add("Journal_Template_Name='" + jItemJournalLine_Created[FIELD_JOURNAL_TEMPLATE_NAME].ToString() + "',Journal_Batch_Name='" + jItemJournalLine_Created[FIELD_JOURNAL_BATCH_NAME].ToString() + "',Line_No=" + jItemJournalLine_Created["Line_No"].ToString());
                    string sDocNo = jItemJournalLine_Created["Document_No"].ToString();
                    // Several lines can share one document number, and it is stored once.
                    if (!lstCreatedDocNo.Contains(sDocNo))
                    {
                        lstCreatedDocNo.Add(sDocNo);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Queries the lines belonging to the given document numbers. It deletes only the lines
        /// whose key CreateItemJournalLine recorded, so other lines under the same document numbers
        /// are left in place.
        /// </summary>
        private void RollbackItemJournalLine(List<string> lstCreatedDocNo)
        {
            string sMethodName = "RollbackItemJournalLine()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            try
            {
                // An empty list means nothing was created, so no query is sent.
                if (lstCreatedDocNo.Any())
                {
                    string sFilter = "?" + FormUpRequestFilter(lstCreatedDocNo, "Document_No", "eq");
                    string sSelect = "&$select=Journal_Template_Name,Journal_Batch_Name,Line_No";

                    // Lines are found by document number, and only the lines created in this
                    // run are deleted.
                    GetReturnJArray(sFilter + sSelect, WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_LINE).ToList().ForEach(jItemJournalLine =>
                    {
                        string sKey = "Journal_Template_Name='" + jItemJournalLine[FIELD_JOURNAL_TEMPLATE_NAME].ToString() + "',Journal_Batch_Name='" + jItemJournalLine[FIELD_JOURNAL_BATCH_NAME].ToString() + "',Line_No=" + jItemJournalLine["Line_No"].ToString();
                        // Lines that are in a matched document but were not created in this run
                        // are skipped.
                        if (!_lstCreatedItemJournalLineKey.Contains(sKey))
                        {
                            return;
                        }
                        string sRequestUrl = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM, _sBaseUrl, WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_LINE, sKey);
                        string sResponse = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, sRequestUrl).Result;
                    });
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Sends all tracked lots in one OData action that assigns lot and serial numbers to the
        /// journal lines just created.
        /// </summary>
        private void Create947ItemTrackingLine(List<XmlNode> lstLotNode, string sJournalTemplateType)
        {
            string sMethodName = "Create947ItemTrackingLine()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jArrItemTrackingLine = new JArray();

            try
            {
                // Only lots carrying a lot or serial number are tracked
                lstLotNode.Where(xmlLotNode => !string.IsNullOrEmpty(xmlLotNode[XML_LOTNO]?.InnerText) || !string.IsNullOrEmpty(xmlLotNode[XML_SERIALNO]?.InnerText)).ToList().ForEach(xmlLotNode =>
                {
                    // Converts the lot XML element to JSON and takes the object under the lot
                    // element name, so its child elements become properties.
                    JToken jLot = JObject.Parse(JsonConvert.SerializeXmlNode(xmlLotNode))[XML_PO_LOT];

                    // Reclassification keeps the current lot / serial when no new one is given
                    if (sJournalTemplateType == Constants.ItemJournalTemplateType.Transfer)
                    {
                        if (!string.IsNullOrEmpty(jLot[XML_LOTNO]?.ToString()))
                        {
                            if (string.IsNullOrEmpty(jLot[XML_NEW_LOT_NO]?.ToString()))
                            {
                                // Example: a lot with LotNo A1 and no new lot number is sent with
                                // NewLotNo A1, which keeps the lot unchanged by the
                                // reclassification.
                                jLot[XML_NEW_LOT_NO] = jLot[XML_LOTNO]?.ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(jLot[XML_SERIALNO]?.ToString()))
                        {
                            if (string.IsNullOrEmpty(jLot[XML_NEW_SERIAL_NO]?.ToString()))
                            {
                                jLot[XML_NEW_SERIAL_NO] = jLot[XML_SERIALNO]?.ToString();
                            }
                        }
                    }
                    jArrItemTrackingLine.Add(jLot);
                });

                // Item template type calls the item journal assignment; any other type calls the
                // reclassification assignment.
                string sProcedure = sJournalTemplateType == Constants.ItemJournalTemplateType.Item ? WEBSERVICE_ODATA_PROCEDURE_ASSIGN_TO_ITEM_JOURNAL : WEBSERVICE_ODATA_PROCEDURE_ASSIGN_TO_ITEM_RECLASSIFICATION;
                // The array is sent even if the filter left it empty.
                CallODataV4UnboundAction(WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_ITEM_TRACKING, sProcedure, null, jArrItemTrackingLine);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
    }
}
