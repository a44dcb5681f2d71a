/*
 * Clears lot and serial assignments left on sales and transfer orders, posts package headers and
 * package lines to Business Central for warehouse shipping advice and advance ship notice
 * transactions, and merges repeated XML item lines. ProcessPackage reads the shipment's lot array
 * once, checks each package with ValidatePackageForASN, builds a header from the package's leaf
 * elements, and builds each line through PreparePackLineJson. That method calls
 * PreparePackLineLotSerialText, which lowers quantities in that same lot array, so later lines
 * draw only what earlier lines left. In API mode (with BC 17 or later for packages) requests are
 * collected and sent in one BatchRequest at the end; otherwise each request is sent at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin
    {
        #region Class Constant
        //common tags used in 856 document

        public const string XML_LINE_TRC_LINE_PROCESSED = "TRCLineProcessed";


        //XML Tags being used by EDI 856 implementation

        //Following constants are specific to 856 transactions other transaction are not using these strings.
        //used as webservice table
        //this webservice is common for both SO and TO
        private const string WEBSERVICE_ODATA_TRC_PACK_HEADER = "TRCPackageListWS";
        //this webservice is common for both SO and TO
        private const string WEBSERVICE_ODATA_TRC_PACK_LINE = "TRCPackageLineWS";

        private const string WEBSERVICE_ODATA_TRC_ASSIGN_LOT_SERIAL = "TRCAssginLotSerial";
        //standard element string constant used in common methods in class "BSPBasePlugin"

        #endregion
        #region Class Variables
        private Version _vTRCExtVersion;

        #endregion

        #region Protected logic before posting xml transactions pack header and line
        /// <summary>
        /// Deletes lot/serial assignment entries of a sales order. With no line number every entry
        /// of the order is read; with one, only entries whose sourceRefNo equals it. Entries with
        /// neither lot nor serial are dropped from the list first, so they are never deleted. With
        /// a null item list every remaining entry is deleted. Otherwise only entries tied to an XML
        /// line whose processed flag is false or absent are deleted. API mode queues the deletes
        /// for one batch; OData mode sends and checks each one in turn.
        /// </summary>
        private void ClearLotSerialSO(string salesOrderNum, string sLineNumber = null, List<XmlNode> xmlItemList = null)
        {
            const string METHOD_NAME = "ClearLotSerialSO()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            string query = string.Empty;
            // A null or empty line number filters by sourceID only. Otherwise sourceRefNo is added
            // as an unquoted integer, so sLineNumber must parse as Int32 or a FormatException is
            // thrown before any request is made.
            if (string.IsNullOrEmpty(sLineNumber))
            {
                //clear all lines
                query = string.Format("?$filter=sourceID eq '{0}'&$select=entryNo,positive,sourceRefNo,serialNo,lotNo", Str.ToURLString(salesOrderNum));
            }
            else
            {
                //clear line/other line
                query = string.Format("?$filter=sourceID eq '{0}' and sourceRefNo eq {1}&$select=entryNo,positive,sourceRefNo,serialNo,lotNo", Str.ToURLString(salesOrderNum), Int32.Parse(sLineNumber));
            }
            //get serial line seriese line etc
            JArray lotSerial = _bIfUseAPI ? GetReturnJArrayByAPI(WEBSERVICE_API_ASSIGN_LOT_SERIAL + query) : GetReturnJArray(query, WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);
            //remove empty lot and serial
            List<JObject> removeJarr = new List<JObject>();
            // The entries to drop are collected first and removed in a second loop, so the array
            // is not changed while it is being enumerated.
            foreach (JToken line in lotSerial)
            {
                // The null-conditional access treats a missing lotNo or serialNo property the same
                // as an empty one; an entry is kept if either of the two has a value.
                if (string.IsNullOrEmpty(((JObject)line)[XML_SERIALNO]?.ToString()) && string.IsNullOrEmpty(((JObject)line)[XML_LOTNO]?.ToString()))
                {
                    removeJarr.Add((JObject)line);
                }
            }
            foreach (JObject jObj in removeJarr)
            {
                lotSerial.Remove(jObj);
            }

            List<ChildBatchRequest> batches = new List<ChildBatchRequest>();
            // A null list means the caller wants every lot/serial entry of the order removed,
            // whatever its processed state.
            if (xmlItemList == null)
            {
                //delete all Lot serial on this SO
                foreach (JToken serialObj in lotSerial)
                {
                    // The key is built from entryNo and positive. For entryNo 5 and positive True
                    // the key is "(entryNo=5,positive=true)"; the boolean is lower-cased because
                    // the JSON value prints as "True".
                    string requestUrl = _bIfUseAPI ? WEBSERVICE_API_ASSIGN_LOT_SERIAL + string.Format("(entryNo={0},positive={1})",
                                                                                                Str.ToURLString((((JObject)serialObj)[XML_ENTRYNO]).ToString()),
                                                                                                (((JObject)serialObj)[XML_POSITIVE]).ToString().ToLower())
                                                   : string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM,
                                                                                                _sBaseUrl,
                                                                                                WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL,
                                                                                                string.Format("entryNo={0},positive={1}",
                                                                                                Str.ToURLString((((JObject)serialObj)[XML_ENTRYNO]).ToString()),
                                                                                                (((JObject)serialObj)[XML_POSITIVE]).ToString().ToLower()));
                    // API deletes only go into the batch list and run together at the end. The
                    // OData branch blocks on each DELETE and stops on the first response that
                    // CheckResponseAnyException rejects.
                    if (_bIfUseAPI)
                    {
                        batches.Add(new ChildBatchRequest(null, requestUrl, null, REQUEST_METHOD_DELETE));
                    }
                    else
                    {
                        string delResult = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, requestUrl).Result;
                        CheckResponseAnyException(delResult);
                    }
                }
            }
            else
            {
                //delete the lot serial used by current TO line
                foreach (JToken serialLine in lotSerial)
                {
                    // Matches the entry to an XML line by comparing the lineNumber text with
                    // sourceRefNo as strings, so "10000" matches 10000 but "010000" does not.
                    // Every XML line needs a lineNumber child. Entries with no matching line are
                    // left untouched.
                    XmlNode curLineXmlNode = xmlItemList.Where(line => line.SelectSingleNode("lineNumber").InnerText == ((JObject)serialLine)[FIELD_SOURCE_REF_NO].ToString()).FirstOrDefault();
                    if (curLineXmlNode != null)
                    {
                        if (curLineXmlNode.SelectSingleNode(XML_LINE_PRIVARA_LINE_PROCESSED) != null)
                        {
                            // bool.Parse accepts only "true" or "false" (any case, surrounding
                            // spaces allowed) and throws for anything else, such as "1" or an
                            // empty value.
                            if (!bool.Parse(curLineXmlNode.SelectSingleNode(XML_LINE_PRIVARA_LINE_PROCESSED).InnerText.ToString()))
                            {
                                //reset already copied lotserial because TRCLineProcessed is false
                                string requestUrl = _bIfUseAPI ? WEBSERVICE_API_ASSIGN_LOT_SERIAL + string.Format("(entryNo={0},positive={1})",
                                                                                                Str.ToURLString((((JObject)serialLine)[XML_ENTRYNO]).ToString()),
                                                                                                (((JObject)serialLine)[XML_POSITIVE]).ToString().ToLower())
                                                     : string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM,
                                                                                                _sBaseUrl,
                                                                                                WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL,
                                                                                                string.Format("entryNo={0},positive={1}",
                                                                                                Str.ToURLString((((JObject)serialLine)[XML_ENTRYNO]).ToString()),
                                                                                                (((JObject)serialLine)[XML_POSITIVE]).ToString().ToLower()));
                                if (_bIfUseAPI)
                                {
                                    batches.Add(new ChildBatchRequest(null, requestUrl, null, REQUEST_METHOD_DELETE));
                                }
                                else
                                {
                                    string delResult = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, requestUrl).Result;
                                    CheckResponseAnyException(delResult);
                                }
                            }
                            //TRCLineProcessed is true we do nothing
                        }
                        else
                        {
                            //case for XML 4010 because this version do not have TRCLineProcessed
                            //reset already copied lotserial
                            string requestUrl = _bIfUseAPI ? WEBSERVICE_API_ASSIGN_LOT_SERIAL + string.Format("(entryNo={0},positive={1})",
                                                                                                Str.ToURLString((((JObject)serialLine)[XML_ENTRYNO]).ToString()),
                                                                                                (((JObject)serialLine)[XML_POSITIVE]).ToString().ToLower())
                                                : string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM,
                                                                                                _sBaseUrl,
                                                                                                WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL,
                                                                                                string.Format("entryNo={0},positive={1}",
                                                                                                Str.ToURLString((((JObject)serialLine)[XML_ENTRYNO]).ToString()),
                                                                                                (((JObject)serialLine)[XML_POSITIVE]).ToString().ToLower()));
                            if (_bIfUseAPI)
                            {
                                batches.Add(new ChildBatchRequest(null, requestUrl, null, REQUEST_METHOD_DELETE));
                            }
                            else
                            {
                                string delResult = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, requestUrl).Result;
                                CheckResponseAnyException(delResult);
                            }
                        }
                    }
                }
            }
            // All queued API deletes are sent in one call, after every entry has been examined.
            if (_bIfUseAPI)
            {
                BatchRequest(batches, true);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Removes every lot/serial assignment entry on the given transfer order lines. It runs one
        /// OData query per line, keyed by the order number and that line's numeric lineNumber, and
        /// appends the results into one array; JArray.Merge concatenates arrays by default. Each
        /// entry is then deleted by an immediate DELETE. This method takes the OData path whatever
        /// _bIfUseAPI holds. For example, two lines with 2 and 3 entries give five DELETE calls.
        /// </summary>
        private void ClearLotSerialOnTO(string sNo, List<XmlNode> lstLineNode)
        {
            const string METHOD_NAME = "ClearLotSerialOnTO()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            string query = string.Empty;
            JArray lotSerial = new JArray();
            foreach (XmlNode lineNode in lstLineNode)
            {
                JArray lotSerialLine = new JArray();
                //clear all line's TO lot serial
                int lineNumber = (int.Parse(lineNode["lineNumber"].InnerText));
                query = string.Format("?$filter=sourceID eq '{0}' and sourceRefNo eq {1}&$select=entryNo,positive", Str.ToURLString(sNo), lineNumber);
                lotSerialLine = GetReturnJArray(query, WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL);
                lotSerial.Merge(lotSerialLine);
            }
            //delete all Lot serial from transfer order lines
            foreach (JToken serialObj in lotSerial)
            {
                string requestUrl = string.Format(REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM,
                                                             _sBaseUrl,
                                                             WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL,
                                                             string.Format("entryNo={0},positive={1}",
                                                             Str.ToURLString((((JObject)serialObj)[XML_ENTRYNO]).ToString()),
                                                             (((JObject)serialObj)[XML_POSITIVE]).ToString().ToLower())
                                                          );
                string delResult = SendRequest(_HttpClient, null, REQUEST_METHOD_DELETE, requestUrl).Result;
                CheckResponseAnyException(delResult);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Returns whether a package belongs to the given order. For the pack-then-item ASN types
        /// it is valid when at least one descendant Item carries this order's number. For the
        /// item-then-pack ASN types the enclosing Item must carry it. Any other transaction type is
        /// always valid. The comparisons are exact and case-sensitive, and the order-number element
        /// must exist on each Item checked.
        /// </summary>
        private bool ValidatePackageForASN(string sTxnType, XmlNode xmlPackageNode, string sOrderNo)
        {
            bool ifValidPackage = true;
            if (sTxnType.Equals(TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI) || sTxnType.Equals(TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI))
            {
                //the sender can send package of other order's items when ther is multiple orders in 945, so we skip that piece of pack for this order
                if (xmlPackageNode.SelectNodes("descendant::Item").Cast<XmlNode>().Where(n => n[XML_PO_LINE_SALES_ORDER_NUMBER].InnerText == sOrderNo).Count() == 0)
                {
                    ifValidPackage = false;
                }
            }
            else if (sTxnType.Equals(TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP) || sTxnType.Equals(TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP))
            {
                //the sender can send incorrect package info, current line does not match the package's itme, we skip that piece of pack
                if (xmlPackageNode.SelectSingleNode("ancestor::Item")[XML_PO_LINE_SALES_ORDER_NUMBER].InnerText != sOrderNo)
                {
                    ifValidPackage = false;
                }
            }

            return ifValidPackage;
        }

        /// <summary>
        /// Posts one pack header per valid package, together with its pack lines. Package IDs start
        /// at 1 and grow only for packages that pass validation, so packages A (valid), B
        /// (skipped), C (valid) get IDs 1 and 2. qtyFieldName names the quantity element read for
        /// each line, and that element is left out of the header.
        /// </summary>
        private void ProcessPackage(List<XmlNode> lstPackNode, string sShipNo, string sTxnType,
            Dictionary<string, string> dicDescWithItemNoOrLineNo, string sOrderNo, string qtyFieldName = "qtyToShip")
        {
            #region ProcessPackage in Pack_Header
            const string METHOD_NAME = "ProcessPackage()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            // Fetched once for the whole shipment; PreparePackLineLotSerialText lowers its
            // quantities as lines consume them.
            JArray lotArray = GetShipmentLotArray(sShipNo);
            int packageId = 1;
            List<ChildBatchRequest> batches = new List<ChildBatchRequest>();
            foreach (XmlNode packageNode in lstPackNode)
            {

                if (ValidatePackageForASN(sTxnType, packageNode, sOrderNo))
                {
                    JObject jsonObjPack_Header = new JObject();
                    ChildBatchRequest packHeaderBatch = null;
                    foreach (XmlNode packageEle in packageNode.ChildNodes)
                    {
                        // exclude ptr, hlCode, itemNo and qtyFieldName since we use itemID instead
                        if (packageEle.ChildNodes.Count <= 1 && packageEle.Name != qtyFieldName)
                        {
                            // ChildNodes.Count <= 1 keeps empty elements and elements with a
                            // single text child, and skips nested blocks such as Item. An element
                            // whose only child is another element also passes, and its InnerText
                            // is copied.
                            jsonObjPack_Header[packageEle.Name] = packageEle.InnerText;
                        }
                    }
                    //ID, shipNumber, palletID is required for BC, so we specify it
                    //without specify will get Invalide Request Exception
                    jsonObjPack_Header[XML_FIELD_PACKAGE_ID] = packageId;
                    jsonObjPack_Header[XML_FIELD_SHIPNUMBER] = sShipNo;
                    jsonObjPack_Header[XML_FIELD_WEBAPI] = true;

                    // Only the tare-based types nest packages inside a Tare element. For these,
                    // the pallet ID is copied from the nearest Tare ancestor, and the pallet UCC
                    // is copied only when the extension version is above 8.9.0.89. A package of
                    // these types must have a Tare ancestor, or tareNode is null.
                    if (sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOTPI
                        || sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOITP
                        || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI
                        || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                    {
                        XmlNode tareNode = packageNode.SelectSingleNode("ancestor::Tare");
                        if (tareNode[XML_FIELD_PALLET_ID] != null)
                        {
                            jsonObjPack_Header[XML_FIELD_PALLET_ID] = tareNode[XML_FIELD_PALLET_ID].InnerText;
                        }
                        if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.9.0.89") && tareNode[XML_PALLET_UCC] != null)
                        {
                            jsonObjPack_Header[XML_PALLET_UCC] = tareNode[XML_PALLET_UCC].InnerText;
                        }
                    }

                    // On BC 17 or later in API mode the header is held as a batch request so its
                    // lines can be nested in its body. Otherwise the header is created
                    // immediately, before its lines.
                    if (_bIfUseAPI && Extension.Validate(_vBCVersion, ">=", "17"))
                    {
                        packHeaderBatch = new ChildBatchRequest(jsonObjPack_Header, WEBSERVICE_API_PACK_HEADER, null, REQUEST_METHOD_POST);
                    }
                    else
                    {
                        CreateOrder(jsonObjPack_Header, WEBSERVICE_ODATA_PRIVARA_PACK_HEADER);
                    }
                    #endregion

                    #region ProcessPackage in Pack_Line
                    //If 945 then process for each pack first then item inside pack else process for item first then pack inside item
                    //In ASN we already split up multiple items into line separately in ProcessLineNodesforASN
                    if (sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOPI
                        || sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOTPI
                        || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI
                        || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI)
                    {
                        // In the pack-then-item layout every Item below the package, at any depth,
                        // becomes a pack line.
                        XmlNodeList packageLine = packageNode.SelectNodes("descendant::Item");
                        JArray packLinesArr = new JArray();
                        foreach (XmlNode itemNode in packageLine)
                        {
                            //the sender can send package of other order's items when ther is multiple orders in 945, so we skip that piece of pack for this order
                            if (sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI)
                            {
                                // ASN items of other orders are skipped here; warehouse shipping
                                // advice types keep every item in the package.
                                if (itemNode[XML_PO_LINE_SALES_ORDER_NUMBER]?.InnerText != sOrderNo)
                                {
                                    continue;
                                }
                            }
                            // A missing quantity element yields 0, which still produces a pack
                            // line with an empty lot/serial text.
                            decimal qty = itemNode[qtyFieldName] != null ? decimal.Parse(itemNode[qtyFieldName].InnerText) : 0;
                            JObject jsonObjPackId_Line = PreparePackLineJson(packageId.ToString(), sShipNo, dicDescWithItemNoOrLineNo, qty, itemNode, lotArray, sTxnType);
                            if (_bIfUseAPI && Extension.Validate(_vBCVersion, ">=", "17"))
                            {
                                packLinesArr.Add(jsonObjPackId_Line);
                            }
                            else
                            {
                                CreateOrder(jsonObjPackId_Line, WEBSERVICE_ODATA_PRIVARA_PACK_LINE);
                            }
                        }
                        if (_bIfUseAPI && Extension.Validate(_vBCVersion, ">=", "17"))
                        {
                            // Adds the collected lines as a nested array property of the header
                            // body. packHeaderBatch is set only under the same version and API
                            // condition, so the two checks must stay in step.
                            packHeaderBatch.Body.Add(new JProperty(WEBSERVICE_API_PACK_LINE, packLinesArr));
                        }
                    }
                    else if (sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOIP
                        || sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOITP
                        || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP
                        || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                    {
                        // In the item-then-pack layout the package sits inside its Item, so the
                        // quantity comes from the package node while item data comes from the
                        // enclosing Item.
                        XmlNode itemNode = packageNode.SelectSingleNode("ancestor::Item");

                        // && binds tighter than ||, so ASN types need a matching order number,
                        // while warehouse shipping advice types always create the line.
                        if ((sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                            && itemNode[XML_PO_LINE_SALES_ORDER_NUMBER]?.InnerText == sOrderNo
                            || (sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOIP || sTxnType == TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOITP))
                        {
                            decimal qty = packageNode[qtyFieldName] != null ? decimal.Parse(packageNode[qtyFieldName]?.InnerText) : 0;
                            JObject jsonObjPackId_Line = PreparePackLineJson(packageId.ToString(), sShipNo, dicDescWithItemNoOrLineNo, qty, itemNode, lotArray, sTxnType);
                            if (_bIfUseAPI && Extension.Validate(_vBCVersion, ">=", "17"))
                            {
                                // One package in this layout holds a single line, so the nested
                                // array has one element.
                                packHeaderBatch.Body.Add(new JProperty(WEBSERVICE_API_PACK_LINE, new JArray() { jsonObjPackId_Line }));
                            }
                            else
                            {
                                CreateOrder(jsonObjPackId_Line, WEBSERVICE_ODATA_PRIVARA_PACK_LINE);
                            }
                        }
                    }
                    // The header is queued even when no line was attached to it.
                    if (_bIfUseAPI && Extension.Validate(_vBCVersion, ">=", "17"))
                    {
                        batches.Add(packHeaderBatch);
                    }
                    // Incremented only inside the validation branch, so package IDs stay
                    // consecutive across the packages that were posted.
                    packageId = packageId + 1;
                    #endregion
                }
            }
            if (_bIfUseAPI && Extension.Validate(_vBCVersion, ">=", "17"))
            {
                BatchRequest(batches, true);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        #endregion

        #region Private functions for 856 Transactions
        /// <summary>
        /// Builds one pack line JSON object: item number, quantity, package ID, shipment number,
        /// shipment line, lot/serial text and, when found, a description. The lot/serial text is
        /// built by consuming quantity from the shared lot array.
        /// </summary>
        private JObject PreparePackLineJson(String sPackId, string sShipNo, Dictionary<string, string> dicDescWithItemNoOrLineNo,
            decimal dQty, XmlNode xmlItemNode, JArray jArrMergedLotSerial, string sTxnType)
        {
            const string METHOD_NAME = "PreparePackLineJson()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            JObject jsonObj_packLine = new JObject();
            //itemid per se only has item number, and applicable for both SO/TO
            jsonObj_packLine[BSP_FIELD_ITEM_ID] = xmlItemNode["number"].InnerText.ToUpper() == "NONUMBER"
                                                ? string.Empty
                                                : xmlItemNode["number"].InnerText;
            //Dynamics notice xml doc can not have more than 5 decimal place, otherwise will raise ? out of range xml exception
            if (Int32.TryParse(dQty.ToString(), System.Globalization.NumberStyles.AllowLeadingWhite 
                | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign 
                | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out int quantity))
            {
                jsonObj_packLine["quantity"] = quantity;
            }
            else
            {
                jsonObj_packLine["quantity"] = dQty;
            }
            jsonObj_packLine[XML_FIELD_PACKAGE_ID] = Int32.Parse(sPackId);
            jsonObj_packLine["documentNumber"] = sShipNo;
            jsonObj_packLine[XML_FIELD_WEBAPI] = true;

            // Defaults to 1 when no qtyPerUnitOfMeasure exists below the item. The lot quantity to
            // consume is the pack quantity times this factor: 2 packs at 12 per unit consume 24
            // from the lots.
            decimal qtyPerUOM = 1;
            if (xmlItemNode.SelectSingleNode("descendant::qtyPerUnitOfMeasure") != null)
            {
                qtyPerUOM = decimal.Parse(xmlItemNode.SelectSingleNode("descendant::qtyPerUnitOfMeasure").InnerText);
            }

            // Types whose name starts with "Advance" take the shipment line from the sales order
            // line number, which must be present and numeric. Other types use lineNumber only when
            // it exists.
            if (sTxnType.StartsWith("Advance"))
            {
                jsonObj_packLine[XML_ITEM_SHIPMENTLINE] = Int32.Parse(xmlItemNode[XML_PO_LINE_SALES_ORDER_LINE_NUMBER].InnerText);
                jsonObj_packLine["lotSerial"] = PreparePackLineLotSerialText(sShipNo, xmlItemNode[XML_PO_LINE_SALES_ORDER_LINE_NUMBER]?.InnerText, dQty * qtyPerUOM, jArrMergedLotSerial);
            }
            else
            {
                //WSO flow do not need to send "shipmentLine" to BC for Pack Lines
                //210 flow we moved this filed to 945 header merge back here for backword compatibility
                if (xmlItemNode["lineNumber"] != null)
                {
                    jsonObj_packLine[XML_ITEM_SHIPMENTLINE] = Int32.Parse(xmlItemNode["lineNumber"].InnerText);
                }
                jsonObj_packLine["lotSerial"] = PreparePackLineLotSerialText(sShipNo, xmlItemNode["lineNumber"]?.InnerText, dQty * qtyPerUOM, jArrMergedLotSerial);
            }

            // The description is looked up first by "LN|" plus the line number, then by "NM|" plus
            // the item number. A missing line number gives the key "LN|".
            if (dicDescWithItemNoOrLineNo.ContainsKey("LN|" + xmlItemNode["lineNumber"]?.InnerText))
            {
                jsonObj_packLine["description"] = dicDescWithItemNoOrLineNo["LN|" + xmlItemNode["lineNumber"]?.InnerText];
            }
            else if (dicDescWithItemNoOrLineNo.ContainsKey("NM|" + xmlItemNode["number"]?.InnerText))
            {
                // An "NM|" entry holds description and shipment line joined by the last '|'. For
                // "Blue Widget|10000" the description is "Blue Widget" and shipmentLine becomes
                // the string "10000", replacing any value set above. The entry must contain a '|'.
                jsonObj_packLine["description"] = dicDescWithItemNoOrLineNo["NM|"
                                                                    + xmlItemNode["number"]?.InnerText]
                                                                    .Substring(0, dicDescWithItemNoOrLineNo["NM|" + xmlItemNode["number"]?.InnerText]
                                                                                                              .LastIndexOf("|"));
                jsonObj_packLine[XML_ITEM_SHIPMENTLINE] = dicDescWithItemNoOrLineNo["NM|"
                                                                                     + xmlItemNode["number"]?.InnerText]
                                                                                     .Substring(dicDescWithItemNoOrLineNo["NM|" + xmlItemNode["number"]?.InnerText]
                                                                                                                                   .LastIndexOf("|") + 1);
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return jsonObj_packLine;
        }

        /// <summary>
        /// Allocates the required quantity across the lot entries of one shipment line, in array
        /// order, and returns text such as "L1/S1:(Qty:10);L2/S2:(Qty:2)". Each entry's remaining
        /// quantity is written back into jArrLot, so a later call for the same line starts from
        /// what is left. The shipment number is matched case-insensitively; the line number is
        /// matched as exact text.
        /// </summary>
        private string PreparePackLineLotSerialText(string sShipNo, string sLineNo, decimal dQtyMultiplyByUOM, JArray jArrLot)
        {
            var filterlots = jArrLot.Where(line => line[FIELD_SOURCEID].ToString().ToLower() == sShipNo.ToLower()
                                                    && line[FIELD_SOURCE_REF_NO].ToString() == sLineNo);
            var lotSerials = new List<string>();

            foreach (JObject lot in filterlots)
            {
                // Stops once the requirement is fully met, leaving the remaining entries unchanged
                // for later lines.
                if (dQtyMultiplyByUOM == 0)
                {
                    break;
                }

                // The stored quantity is taken as an absolute value, so negative entries are
                // treated as positive amounts.
                decimal qty = Math.Abs(decimal.Parse(lot["quantity"].ToString()));
                decimal consumedQtyTotal;
                //reset consumed quantity due to loop for each line
                consumedQtyTotal = 0;
                // For lots of 10 and 5 and a need of 12, the first lot is used up (set to 0, need
                // drops to 2) and the second gives 2 and keeps 3.
                if (dQtyMultiplyByUOM >= qty)
                {
                    lot["quantity"] = 0;
                    dQtyMultiplyByUOM -= qty;
                    consumedQtyTotal = qty;
                }
                else
                {
                    lot["quantity"] = qty - dQtyMultiplyByUOM;
                    consumedQtyTotal = dQtyMultiplyByUOM;
                    dQtyMultiplyByUOM = 0;
                }
                // An entry already used up yields 0 consumed and is left out of the text.
                if (consumedQtyTotal > 0)
                {
                    string lotSerial = string.Format("{0}/{1}:(Qty:{2})", lot[XML_LOTNO].ToString(), lot[XML_SERIALNO].ToString(), consumedQtyTotal);
                    lotSerials.Add(lotSerial);
                }
            }
            var result = string.Join(";", lotSerials);
            // For BC versions not above 14 the text is cut to its first 250 characters, so a
            // 300-character text loses its last 50.
            if (!Extension.Validate(_vBCVersion, ">", "14"))
            {
                return result.Substring(0, result.Count() < 250 ? result.Count() : 250);
            }
            //BC15 and above longer string is supported
            else
            {
                return result;
            }
        }

        /// <summary>
        /// In this version, we only process one ASN corresponding to a generated 945, 
        /// If Calculate the item level aggregates and merge into one BC line 
        /// Warehouse shipping advice is the only legacy 945, added by 20200312
        /// This function is also applicable for sales to transfer process
        /// </summary>
        private List<XmlNode> Sum945OrASNLineByKey(List<XmlNode> lstLineNode, bool bIfWhse945 = false, bool bIfASN = false)
        {
            // Each line's first occurrence is stored as a deep clone, so the input nodes are not
            // changed. Later lines with the same key add their quantity to the clone and append
            // copies of their Pack and Lot elements to it. The item number and the quantity are
            // checked on every line, including the first, and an empty one throws.
            const string METHOD_NAME = "Sum945OrASNLineByKey()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            // ASN lines carry their quantity in "quantity"; the other flows use the qty-to-ship
            // field.
            string sQtyFieldName = bIfASN ? "quantity" : FIELD_QTY_TO_SHIP;
            Dictionary<string, XmlNode> dicOpenLineWithAggregates = new Dictionary<string, XmlNode>();
            foreach (XmlNode lineNode in lstLineNode)
            {
                string documentNumber = GetNodeValue(lineNode, "documentNumber");
                string sLineNumber = GetNodeValue(lineNode, "lineNumber");
                string sItemNo = GetNodeValue(lineNode, "number");
                if (String.IsNullOrEmpty(sItemNo))
                {
                    throw new Exception("Item Number can not be empty!");
                }
                else if (lineNode[sQtyFieldName] == null || String.IsNullOrEmpty(lineNode[sQtyFieldName].InnerText))
                {
                    throw new Exception(sQtyFieldName + " can not be empty!");
                }
                string sMergeKey = String.Concat(sLineNumber, "|", sItemNo);
                if (bIfWhse945) sMergeKey = String.Concat(documentNumber, "|", sMergeKey);
                //add current line
                if (dicOpenLineWithAggregates.ContainsKey(sMergeKey))
                {
                    //get ordered qty, and accumulated qty
                    decimal dOrderedQty = decimal.Parse(lineNode[sQtyFieldName].InnerText);
                    // Quantities are summed as decimals, so 2.5 and 1.25 give 3.75 in the kept
                    // node.
                    decimal dAccumulatedQty = decimal.Parse(dicOpenLineWithAggregates[sMergeKey][sQtyFieldName].InnerText);
                    //calculate the BC required UOM value
                    dicOpenLineWithAggregates[sMergeKey][sQtyFieldName].InnerText = (dOrderedQty + dAccumulatedQty).ToString();
                    // merge pack info
                    if (lineNode[XML_PO_PACK] != null)
                    {
                        // The new element is created from the clone's own document so it can be
                        // appended there. Only the first Pack and the first Lot child of the
                        // repeated line are copied.
                        XmlNode mergePack = dicOpenLineWithAggregates[sMergeKey].OwnerDocument.CreateNode(XmlNodeType.Element, XML_PO_PACK, null);
                        mergePack.InnerXml = lineNode[XML_PO_PACK].InnerXml;
                        dicOpenLineWithAggregates[sMergeKey].AppendChild(mergePack);
                    }
                    if (lineNode[XML_PO_LOT] != null)
                    {
                        XmlNode mergeLot = dicOpenLineWithAggregates[sMergeKey].OwnerDocument.CreateNode(XmlNodeType.Element, XML_PO_LOT, null);
                        mergeLot.InnerXml = lineNode[XML_PO_LOT].InnerXml;
                        dicOpenLineWithAggregates[sMergeKey].AppendChild(mergeLot);
                    }
                }
                else
                {
                    dicOpenLineWithAggregates.Add(sMergeKey, lineNode.Clone());
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return dicOpenLineWithAggregates.Values.ToList();
        }

        /// <summary>
        /// Several transactions will need to merge lines with same item number into one single line
        /// </summary>
        [Obsolete("Buy side need to support decimal quantity, this method was replaced by Sum945OrASNLineByKey()")]
        private List<XmlNode> MergeLinesASN(List<XmlNode> xmlItemList)
        {
            // Merges lines by "lineNumber|item number" and adds their quantities as integers, so a
            // decimal quantity makes Int32.Parse throw. Pack and lot elements of repeated lines
            // are not carried over.
            const string METHOD_NAME = "MergeLinesASN()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            //We need to merge the same order line ID for qty, cuz Dynamics 365 BC ASN doesn't support split lines
            Dictionary<string, XmlNode> dicLines = new Dictionary<string, XmlNode>();
            foreach (XmlNode lineNode in xmlItemList)
            {
                string sLineNumber = GetNodeValue(lineNode, "lineNumber");
                string sItemNo = GetNodeValue(lineNode, "number");
                if (String.IsNullOrEmpty(sItemNo))
                {
                    throw new Exception("Item Number could not be empty!");
                }
                string sMergeKey = String.Concat(sLineNumber, "|", sItemNo);
                if (dicLines.ContainsKey(sMergeKey))
                {
                    // The quantity is checked only when a key repeats.
                    if (lineNode["quantity"] == null)
                    {
                        throw new Exception("quantity could not be empty!");
                    }
                    //add quantity
                    int iQty = Int32.Parse(lineNode["quantity"].InnerText);
                    int iOriginalQty = Int32.Parse(dicLines[sMergeKey]["quantity"].InnerText);
                    dicLines[sMergeKey]["quantity"].InnerText = (iQty + iOriginalQty).ToString();
                }
                else
                {
                    dicLines.Add(sMergeKey, lineNode.Clone());
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return dicLines.Values.ToList();
        }
        #endregion
    }
}
