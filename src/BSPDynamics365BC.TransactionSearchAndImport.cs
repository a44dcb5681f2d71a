/*
 * Converts JSON transaction records into XML search results and handles the import request entry
 * point. WriteTxnSearchXml first narrows warehouse documents with FilterWhseDocBySourceDoc. It
 * then keeps each record that passes both MatchShipAddressFilter and MatchShipAgentOrMethodCode,
 * which read the filter fields _sShipAddrValue, _sShipAddrCriteria and _sShipAgentOrMethodCode.
 * For each kept record it writes one transaction element whose key, id, date, amount and customer
 * name come from fields chosen by TransactionType and, for transport booking, by ObjectType.
 * ImportTransactions sets the request state first and then builds the framework response through a
 * callback.
 */
using System;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;
using System.Net.Http;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Appends one XML_TRANSACTIONS element to xmlWriter for each record that survives
        /// filtering. A record that is skipped writes nothing, so the output may hold fewer
        /// elements than jArrResponse had.
        /// </summary>
        private void WriteTxnSearchXml(JArray jArrResponse, XmlTextWriter xmlWriter, ImportTxnInfo objImportTxnInfo)
        {
            string sLogPrefix = "WriteTxnSearchXml()";
            LogMethodStarted(_sCLASS_NAME, sLogPrefix);

            //Filter the warehouse document based on Source document with version check
            FilterWhseDocBySourceDoc(objImportTxnInfo, ref jArrResponse);
            XElement xe;
            XmlDocument xDoc;
            // Computed once per call, so every key written in this call carries the same suffix.
            string suffixStarDel = GetTxnSearchResponseSuffix(objImportTxnInfo);

            // Walks a list snapshot of the array as FilterWhseDocBySourceDoc left it; the cast to
            // JObject throws if an item is not an object.
            foreach (JObject jResponse in jArrResponse.ToList())
            {
                // Parsing the string form gives a separate JObject that the two filter checks
                // read.
                var jObjResponse = JObject.Parse(jResponse.ToString());
                if (MatchShipAddressFilter(jObjResponse, objImportTxnInfo.TransactionType) && this.MatchShipAgentOrMethodCode(jObjResponse, objImportTxnInfo.TransactionType))
                {
                    // For the two purchase order types, a record whose XML_PO_DATE equals
                    // "0001-01-01" is skipped, and the property must exist because its value is
                    // read with no null check; every other type passes this test.
                    if ((objImportTxnInfo.TransactionType != TRANSACTION_PURCHASE_ORDER
                        && objImportTxnInfo.TransactionType != "Purchase Order Change")
                        || (objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER || objImportTxnInfo.TransactionType == "Purchase Order Change") && (jObjResponse[XML_PO_DATE]).ToString() != "0001-01-01")
                    {
                        // Wraps the record's properties as child elements under a root named
                        // XML_TRANSACTIONLIST_NODE, then loads an XElement so fields can be read
                        // by child name with Element().
                        xDoc = JsonConvert.DeserializeXmlNode(jResponse.ToString(), XML_TRANSACTIONLIST_NODE);
                        if (xDoc == null) continue;
                        xe = XElement.Load(new XmlNodeReader(xDoc));
                        if (xe == null) continue;
                        // Opened here and closed at the end of this block, so the key, id, date,
                        // amount and customer name all land inside the same element.
                        xmlWriter.WriteStartElement(XML_TRANSACTIONS);
                        xmlWriter.WriteElementString("TransactionType", objImportTxnInfo.TransactionType);

                        // The first matching branch picks the key. A revision is appended only
                        // when TRCRevision is present and not blank, for example number "1001" and
                        // revision "3" give "1001" + suffix + "-3".
                        if ((objImportTxnInfo.TransactionType == "Purchase Order Change" || objImportTxnInfo.TransactionType == "Purchase Order Acknowledgement" || objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE) && !string.IsNullOrEmpty(xe.Element("TRCRevision")?.Value.ToString().Trim()))
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, xe.Element("number").Value.ToString().Trim() + suffixStarDel + "-" + xe.Element("TRCRevision")?.Value.ToString().Trim());
                        }
                        else if ((objImportTxnInfo.TransactionType == "Warehouse Order - Shipment" || objImportTxnInfo.TransactionType == "Transfer Order - Warehouse Shipment" ||
                            (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == "Warehouse Order - Shipment") ||
                            (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == XML_SALESORDER)) &&
                            (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14") && !string.IsNullOrEmpty(xe.Element("TRCRevision")?.Value.ToString().Trim())))
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, xe.Element("number").Value.ToString().Trim() + suffixStarDel + "-" + xe.Element("TRCRevision")?.Value.ToString().Trim());
                        }
                        else if ((objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER ||
                            (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)) &&
                            (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14") && !string.IsNullOrEmpty(xe.Element("TRCRevision")?.Value.ToString().Trim())))
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, xe.Element("No").Value.ToString().Trim() + suffixStarDel + "-" + xe.Element("TRCRevision")?.Value.ToString().Trim());
                        }
                        else if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                        {
                            //Writing second key without revision
                            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, xe.Element("No").Value.ToString().Trim() + suffixStarDel);
                        }
                        else
                        {
                            // Default key, the trimmed "number" plus the suffix with no revision;
                            // a missing "number" element makes .Value throw.
                            xmlWriter.WriteElementString(XML_TRANSACTION_KEY, xe.Element("number").Value.ToString().Trim() + suffixStarDel);
                        }

                        // The id reads the same field as the key ("No" or "number") but never
                        // carries the suffix or revision; the same operator precedence as above
                        // applies.
                        if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER
                            || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER
                            || objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING
                            && objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                            xmlWriter.WriteElementString(XML_TRANSACTION_ID, xe.Element("No").Value.ToString().Trim());
                        else
                            xmlWriter.WriteElementString(XML_TRANSACTION_ID, xe.Element("number").Value.ToString().Trim());

                        // The date field depends on the type: PO date, posting date, shipment
                        // date, a receipt-specific date, or the sales document date by default.
                        if (objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER || objImportTxnInfo.TransactionType == "Purchase Order Change")
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(XML_PO_DATE).Value.ToString().Trim());
                        }
                        else if (objImportTxnInfo.TransactionType == "Transfer Order" || objImportTxnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT)
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(XML_POSTING_DATE).Value.ToString().Trim());
                        }
                        else if (objImportTxnInfo.TransactionType == "Transfer Shipment" ||
                            objImportTxnInfo.TransactionType == "Warehouse Order - Shipment" ||
                            objImportTxnInfo.TransactionType == "Transfer Order - Warehouse Shipment")
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(FIELD_SHIPMENT_DATE).Value.ToString().Trim());
                        }
                        else if (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING)
                        {
                            // For transport booking with any ObjectType other than the three
                            // tested here, no date element is written at all.
                            if (objImportTxnInfo.ObjectType == XML_SALESORDER)
                                xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(XML_SALESDOCUMENT_DATE).Value.ToString().Trim());
                            else if (objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
                                xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(FIELD_SHIPMENT_DATE).Value.ToString().Trim());
                            else if (objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                                xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(FIELD_PRIVARA_SHIPMENT_DATE).Value.ToString().Trim());
                        }
                        else if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
                        {
                            // Both warehouse receipt types take their date from
                            // XML_POSTING_DATE_NATIVE.
                            xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(XML_POSTING_DATE_NATIVE).Value.ToString().Trim());
                        }
                        else
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_DATE, xe.Element(XML_SALESDOCUMENT_DATE).Value.ToString().Trim());
                        }

                        // These types always write a literal "0" amount and put a location or
                        // transfer code, not a customer, into the customer name element.
                        if (objImportTxnInfo.TransactionType == "Transfer Order" || objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_WHS_SPL ||
                            objImportTxnInfo.TransactionType == "Transfer Shipment" ||
                            objImportTxnInfo.TransactionType == "Warehouse Order - Shipment" ||
                            objImportTxnInfo.TransactionType == "Transfer Order - Warehouse Shipment" || objImportTxnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT
                            || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER
                            || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
                        {
                            xmlWriter.WriteElementString(XML_TRANSACTION_AMOUNT, "0");
                            // Warehouse shipments use XML_PO_LOCATION_CODE, transfer order
                            // shipment uses the transfer-from code, receipts use
                            // FIELD_LOCATION_CODE_NATIVE, and the remaining types use the
                            // transfer-to code.
                            if (objImportTxnInfo.TransactionType == "Warehouse Order - Shipment" || objImportTxnInfo.TransactionType == "Transfer Order - Warehouse Shipment")
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(XML_PO_LOCATION_CODE).Value.ToString().Trim());
                            else if (objImportTxnInfo.TransactionType == TRANSACTION_TRANSFER_ORDER_SHIPMENT)
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(XML_TRANSFER_FROM_CODE).Value.ToString().Trim());
                            else if (objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || objImportTxnInfo.TransactionType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
                            {
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(FIELD_LOCATION_CODE_NATIVE).Value.ToString().Trim());
                            }
                            else
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(XML_TRANSFER_TO_CODE).Value.ToString().Trim());
                        }
                        else if (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING)
                        {
                            // Transport booking on a sales order reports the real amount and the
                            // shipment agent code; with an ObjectType matching none of the three
                            // branches, neither amount nor customer name is written.
                            if (objImportTxnInfo.ObjectType == XML_SALESORDER)
                            {
                                xmlWriter.WriteElementString(XML_TRANSACTION_AMOUNT, xe.Element(FIELD_AMOUNT).Value.ToString().Trim());
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(FIELD_SHIPMENT_AGENT_CODE).Value.ToString().Trim());
                            }
                            else if (objImportTxnInfo.ObjectType == "Warehouse Order - Shipment")
                            {
                                xmlWriter.WriteElementString(XML_TRANSACTION_AMOUNT, "0");
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(FIELD_SHIPMENT_AGENT_CODE).Value.ToString().Trim());
                            }
                            else if (objImportTxnInfo.ObjectType == IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT)
                            {
                                xmlWriter.WriteElementString(XML_TRANSACTION_AMOUNT, "0");
                                // Warehouse receipt bookings read the agent from
                                // FIELD_PRIVARA_SHIPPING_AGENT_CODE rather than
                                // FIELD_SHIPMENT_AGENT_CODE.
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element(FIELD_PRIVARA_SHIPPING_AGENT_CODE).Value.ToString().Trim());
                            }
                        }
                        else
                        {
                            // All remaining types report FIELD_AMOUNT; purchase order types name
                            // the vendor and every other type names the sell-to customer.
                            xmlWriter.WriteElementString(XML_TRANSACTION_AMOUNT, xe.Element(FIELD_AMOUNT).Value.ToString().Trim());
                            if (objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER || objImportTxnInfo.TransactionType == "Purchase Order Change")
                            {
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element("buyFromVendorNumber").Value.ToString().Trim());
                            }
                            else
                                xmlWriter.WriteElementString(XML_TRANSACTION_CUSTOMER_NAME, xe.Element("sellToCustomerNumber").Value.ToString().Trim());
                        }
                        // Closes the element opened for this record, keeping the writer balanced
                        // before the next record.
                        xmlWriter.WriteEndElement();
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sLogPrefix);
        }

        /// <summary>
        /// Replaces the contents of jArrResponse with only the documents whose source document
        /// matches the warehouse transaction type. Types other than the four mapped ones return at
        /// once and leave the array untouched.
        /// </summary>
        private void FilterWhseDocBySourceDoc(ImportTxnInfo objImportTxnInfo, ref JArray jArrResponse)
        {
            var sSourceDoc = string.Empty;
            // Maps each warehouse transaction type to the source document text its records must
            // carry.
            switch (objImportTxnInfo.TransactionType)
            {
                case "Warehouse Order - Shipment":
                    sSourceDoc = TRANSACTION_SALESORDER;
                    break;
                case "Transfer Order - Warehouse Shipment":
                    sSourceDoc = "Outbound Transfer";
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                    sSourceDoc = TRANSACTION_PURCHASE_ORDER;
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                    sSourceDoc = "Inbound Transfer";
                    break;
                default:
                    return;
            }

            switch (objImportTxnInfo.TransactionType)
            {
                case "Warehouse Order - Shipment":
                case "Transfer Order - Warehouse Shipment":
                    if (Extension.Validate(_vPRIVARAExtVersion, ">", "8.6.0.69"))
                    {
                        // Exact string comparison on FIELD_SOURCE_DOCUMENT; a record lacking that
                        // property makes ToString throw.
                        var jFilteredWhseDoc = jArrResponse.Where(jResponse => ((JObject)jResponse)[FIELD_SOURCE_DOCUMENT].ToString() == sSourceDoc).ToList();
                        // The array is cleared and refilled through a temporary array and Merge,
                        // so the caller's JArray instance ends up holding only the matches.
                        jArrResponse.Clear();
                        var jFilteredWhseArray = new JArray();
                        jFilteredWhseArray.Add(jFilteredWhseDoc);
                        jArrResponse.Merge(jFilteredWhseArray);
                    }
                    break;
                case TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER:
                case TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER:
                    // Receipts are judged by their first receipt line only. No lines, or a line
                    // without FIELD_SOURCE_DOCUMENT_NATIVE, gives null, which never equals
                    // sSourceDoc, so the receipt is dropped; the lines property itself must be
                    // present.
                    var jFilterWhseRecDoc = jArrResponse.Where(jResponse => ((JObject)jResponse)["WarehouseReceiptWhseReceiptLines"]
                                            .FirstOrDefault()?[FIELD_SOURCE_DOCUMENT_NATIVE]?.ToString() == sSourceDoc).ToList();
                    jArrResponse.Clear();
                    var jFilterWhseRecArray = new JArray();
                    jFilterWhseRecArray.Add(jFilterWhseRecDoc);
                    jArrResponse.Merge(jFilterWhseRecArray);
                    break;
            }
        }

        /// <summary>
        /// Returns true when the ship address filter is off or does not apply, or when any of
        /// eleven ship-to fields matches _sShipAddrValue under _sShipAddrCriteria.
        /// </summary>
        private bool MatchShipAddressFilter(JObject jResponse, string sTxnType)
        {
            bool bMatchShipAddressFilter = false;

            // Shipment, transport booking and warehouse receipt types are never filtered by ship
            // address.
            if (sTxnType == "Transfer Shipment" || sTxnType == "Warehouse Order - Shipment" || sTxnType == "Transfer Order - Warehouse Shipment" || sTxnType == TRANSACTION_TRANSPORT_BOOKING || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER || sTxnType == TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER)
                return true;

            // Each value is upper-cased by GetJObjectValue and is null when the property is
            // absent; null fields are skipped by the checks below.
            var sShipToCode = GetJObjectValue(jResponse, "shipToCode");
            var sShipToName = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTONAME1);
            var sShipToName2 = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTONAME2);
            var sShipToAddress = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOADDRESS1);
            var sShipToAddress2 = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOADDRESS2);
            var sShipToCity = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCITY);
            var sShipToContact = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCONTACT);
            var sShipToZip = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOZIP);
            var sShipToCounty = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTY);
            var sShipToCountry = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTRY);
            var sShipToUPSZone = GetJObjectValue(jResponse, BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOUPSZONE);

            // Credit memos and an empty filter value bypass the check and always match.
            if (!sTxnType.Equals("Credit Memo") && !string.IsNullOrEmpty(_sShipAddrValue))
            {
                // An unrecognised criterion matches no case, so the result stays false and the
                // record is dropped. For example, "CONTAINS" with "MAIN" matches an address of "12
                // MAIN ST".
                switch (_sShipAddrCriteria)
                {
                    case "STARTSWITH":
                        if ((sShipToCode != null && sShipToCode.StartsWith(_sShipAddrValue)) ||
                            (sShipToName != null && sShipToName.StartsWith(_sShipAddrValue)) ||
                            (sShipToName2 != null && sShipToName2.StartsWith(_sShipAddrValue)) ||
                            (sShipToAddress != null && sShipToAddress.StartsWith(_sShipAddrValue)) ||
                            (sShipToAddress2 != null && sShipToAddress2.StartsWith(_sShipAddrValue)) ||
                            (sShipToCity != null && sShipToCity.StartsWith(_sShipAddrValue)) ||
                            (sShipToContact != null && sShipToContact.StartsWith(_sShipAddrValue)) ||
                            (sShipToZip != null && sShipToZip.StartsWith(_sShipAddrValue)) ||
                            (sShipToCounty != null && sShipToCounty.StartsWith(_sShipAddrValue)) ||
                            (sShipToCountry != null && sShipToCountry.StartsWith(_sShipAddrValue)) ||
                            (sShipToUPSZone != null && sShipToUPSZone.StartsWith(_sShipAddrValue)))
                        {
                            bMatchShipAddressFilter = true;
                        }
                        break;
                    case "ENDSWITH":
                        if ((sShipToCode != null && sShipToCode.EndsWith(_sShipAddrValue)) ||
                            (sShipToName != null && sShipToName.EndsWith(_sShipAddrValue)) ||
                            (sShipToName2 != null && sShipToName2.EndsWith(_sShipAddrValue)) ||
                            (sShipToAddress != null && sShipToAddress.EndsWith(_sShipAddrValue)) ||
                            (sShipToAddress2 != null && sShipToAddress2.EndsWith(_sShipAddrValue)) ||
                            (sShipToCity != null && sShipToCity.EndsWith(_sShipAddrValue)) ||
                            (sShipToContact != null && sShipToContact.EndsWith(_sShipAddrValue)) ||
                            (sShipToZip != null && sShipToZip.EndsWith(_sShipAddrValue)) ||
                            (sShipToCounty != null && sShipToCounty.EndsWith(_sShipAddrValue)) ||
                            (sShipToCountry != null && sShipToCountry.EndsWith(_sShipAddrValue)) ||
                            (sShipToUPSZone != null && sShipToUPSZone.EndsWith(_sShipAddrValue)))
                        {
                            bMatchShipAddressFilter = true;
                        }
                        break;
                    case "CONTAINS":
                        if ((sShipToCode != null && sShipToCode.Contains(_sShipAddrValue)) ||
                            (sShipToName != null && sShipToName.Contains(_sShipAddrValue)) ||
                            (sShipToName2 != null && sShipToName2.Contains(_sShipAddrValue)) ||
                            (sShipToAddress != null && sShipToAddress.Contains(_sShipAddrValue)) ||
                            (sShipToAddress2 != null && sShipToAddress2.Contains(_sShipAddrValue)) ||
                            (sShipToCity != null && sShipToCity.Contains(_sShipAddrValue)) ||
                            (sShipToContact != null && sShipToContact.Contains(_sShipAddrValue)) ||
                            (sShipToZip != null && sShipToZip.Contains(_sShipAddrValue)) ||
                            (sShipToCounty != null && sShipToCounty.Contains(_sShipAddrValue)) ||
                            (sShipToCountry != null && sShipToCountry.Contains(_sShipAddrValue)) ||
                            (sShipToUPSZone != null && sShipToUPSZone.Contains(_sShipAddrValue)))
                        {
                            bMatchShipAddressFilter = true;
                        }
                        break;
                    // "NONE" accepts every record even when a filter value is set.
                    case "NONE":
                        bMatchShipAddressFilter = true;
                        break;
                }
            }
            else
            {
                bMatchShipAddressFilter = true;
            }

            return bMatchShipAddressFilter;
        }

        /// <summary>
        /// Returns the property's string form upper-cased, or null when the property is absent.
        /// </summary>
        public string GetJObjectValue(JObject joTemp, string sJOName)
        {
            return  (joTemp[sJOName])?.ToString().ToUpper();
        }

        /// <summary>
        /// Returns true when the record's shipment method code or shipping agent code equals
        /// _sShipAgentOrMethodCode exactly, or when the filter is empty or the type is exempt.
        /// </summary>
        private bool MatchShipAgentOrMethodCode(JObject jResponse, string sTxnType)
        {
            // Transfer shipments are exempt and always match.
            if (sTxnType == "Transfer Shipment")
                return true;

            bool bMatchShipAgentOrMethodCode = false;

            var svShipmentMethodCode = (jResponse[FIELD_SHIPMENT_METHOD_CODE])?.ToString();
            // The agent code comes from FIELD_SHIPMENT_AGENT_CODE when that property exists,
            // otherwise from FIELD_SHIPPING_AGENT_CODE.
            var svShipmentAgentCode = jResponse[FIELD_SHIPMENT_AGENT_CODE] != null
                    ? (jResponse[FIELD_SHIPMENT_AGENT_CODE])?.ToString()
                    : (jResponse[FIELD_SHIPPING_AGENT_CODE])?.ToString();

            // If neither gave a non-empty value, FIELD_PRIVARA_SHIPPING_AGENT_CODE is the last
            // fallback.
            if (string.IsNullOrEmpty(svShipmentAgentCode))
                svShipmentAgentCode = (jResponse[FIELD_PRIVARA_SHIPPING_AGENT_CODE])?.ToString();

            // Credit memos, posted credit memos and an empty filter skip the comparison and match.
            if (sTxnType != "Credit Memo" && sTxnType != "Posted Credit Memo" && !string.IsNullOrEmpty(_sShipAgentOrMethodCode))
            {
                // The comparison is exact and case-sensitive, so a filter of "UPS" does not match
                // a code of "ups".
                if ((svShipmentMethodCode != null && svShipmentMethodCode == _sShipAgentOrMethodCode) ||
                    (svShipmentAgentCode != null && svShipmentAgentCode == _sShipAgentOrMethodCode))
                {
                    bMatchShipAgentOrMethodCode = true;
                }
            }
            else
            {
                bMatchShipAgentOrMethodCode = true;
            }

            return bMatchShipAgentOrMethodCode;
        }

        #region AbstractPluginMethods

        /// <summary>
        /// Handles the import request by setting the request state, then delegating response
        /// construction to WriteFrameworkResponseXml with WriteImportTransactionResponseData as the
        /// callback.
        /// </summary>
        public override XmlNode ImportTransactions(XmlNode xmlRequest)
        {
            string sLogPrefix = "ImportTransactions()";
            LogTrace(String.Format(REQUEST_STRING, sLogPrefix, ReqParamToString(xmlRequest, "Import")));
            // ProcessingMode, the request parameters and _XmlRequest are all set before the
            // response is built, so the callback runs after they are in place.
            ProcessingMode = base.GetProcessingMode(xmlRequest);
            ReadRequestParams(xmlRequest);
            _XmlRequest = xmlRequest;
            XmlNode xmlnode;

            try
            {
                // Builds the response with the shared _ResponseStatusList and the import callback.
                xmlnode = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList, WriteImportTransactionResponseData);
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown with throw, which keeps its stack trace, so
                // the caller sees the original failure and the response log below is skipped.
                LogException(e);
                throw;
            }

            // Logs the full outgoing XML before returning it.
            LogTrace(String.Format(RESPONSE_STRING, sLogPrefix, xmlnode.OuterXml));
            LogMethodEnded(_sCLASS_NAME, sLogPrefix);
            return xmlnode;
        }
        #endregion AbstractPluginMethods
    }
}
