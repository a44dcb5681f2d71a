using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// The suffix of an imported transaction's key. It matches the suffix the transaction search
        /// gave the same document, so the key written back is the key that was requested.
        /// </summary>
        private string GetTxnSuffix(ImportTxnInfo info, string sTxnType)
        {
            // The ASN variants ("Advance Ship Notice SOI", ...) all share the ASN suffix. The ASN
            // writer passes no info, only the variant.
            if ((info?.TransactionType ?? sTxnType).StartsWith(TRANSACTION_ADVANCE_SHIP_NOTICE))
            {
                return TransactionSuffix.ASN;
            }

            // A 940 read through a warehouse shipment was searched under the object type, so it
            // takes that type's suffix rather than the plain shipping order one.
            if (info.TransactionType == TRANSACTION_WAREHOUSE_SHIPPING_ORDER
                && (info.ObjectType == TRANSACTION_WAREHOUSE_SHIPMENT || info.ObjectType == TRANSACTION_WAREHOUSE_SHIPMENT_TO))
            {
                return TransactionSuffix.WAREHOUSESHIPMENT + TransactionSuffix.WAREHOUSESHIPPINGORDER;
            }

            return GetTxnSearchResponseSuffix(info);
        }

        /// <summary>
        /// Writes one transaction record per queried document: Header with the document's fields
        /// and everything the queries attached to it, then Lines with the document's lines (matched
        /// by documentNumber) and their lots and comments.
        /// </summary>
        private void WriteTxnDataXml(XmlTextWriter xmlWriter, XElement xTransactionsEle, XElement xLinesEle, ImportTxnInfo objImportTxnInfo)
        {
            const string sMETHOD_NAME = "WriteTxnDataXml()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            string sTxnSuffix = GetTxnSuffix(objImportTxnInfo, string.Empty);
            // Only letters and digits are kept so the type is a valid element name, e.g.
            // "Purchase Order Acknowledgement (Quote)" gives "PurchaseOrderAcknowledgementQuote".
            string sTxnType = new string(objImportTxnInfo.TransactionType.Where(char.IsLetterOrDigit).ToArray());

            // Consolidated invoices were already written and removed by WriteConsoTxnDataXml.
            xTransactionsEle.Elements().ToList().ForEach(xTransactionEle =>
            {
                string sTxnId = xTransactionEle.Element(FIELD_NUMBER).Value;
                string sTxnSuffixNew = sTxnSuffix;

                // The key carries the revision where the transaction search put it into the listed key.
                string sRevision = xTransactionEle.Element("TRCRevision")?.Value.Trim();
                if (!string.IsNullOrEmpty(sRevision) && (objImportTxnInfo.TransactionType == "Purchase Order Change" || objImportTxnInfo.TransactionType == "Purchase Order Acknowledgement"
                    || objImportTxnInfo.TransactionType == TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE
                    || (objImportTxnInfo.TransactionType == TRANSACTION_TRANSPORT_BOOKING && objImportTxnInfo.ObjectType == XML_SALESORDER && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14"))))
                {
                    sTxnSuffixNew = sTxnSuffix + "-" + sRevision;
                }

                XElement xTransaction = new XElement(XML_TRANSACTION,
                    new XAttribute(XML_TRANSACTION_KEY, sTxnId + sTxnSuffixNew),
                    new XAttribute(XML_TRANSACTION_ID, sTxnId),
                    new XElement(sTxnType,
                        new XElement(sTxnType,
                            new XElement(XML_HEADER, xTransactionEle.Elements()),
                            new XElement(XML_PURCHASE_ORDER_LINES,
                                xLinesEle.Elements().Where(xLineEle => xLineEle.Element("documentNumber")?.Value == sTxnId)
                                    .Select(xLineEle => new XElement(XML_PO_LINE, xLineEle.Elements()))))));

                xTransaction.WriteTo(xmlWriter);

                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL,
                                                            TransactionMode.Import, objImportTxnInfo.TransactionType, sTxnId + sTxnSuffixNew, sTxnId, string.Empty));
                _dicResponseData.Add(_iResponseIndex++, sTxnId + sTxnSuffixNew);
            });

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Writes one transaction record for the warehouse shipment in objImportTxnInfo. It holds
        /// the shipment-level data the queries put beside the orders (ship-from address, shipment
        /// comments) and one Order per related source document, with the shipment lines whose
        /// sourceNo is that document.
        /// </summary>
        private void WriteTxnDataXmlWhseShip940(XmlTextWriter xmlWriter, XElement xTransactionsEle, XElement xLinesEle, ImportTxnInfo objImportTxnInfo)
        {
            const string sMETHOD_NAME = "WriteTxnDataXmlWhseShip940()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<XElement> lstOrderEle = xTransactionsEle.Elements(XML_TRANSACTION).ToList();
            if (lstOrderEle.Any())
            {
                string sTxnId = objImportTxnInfo.WhseShipNo;
                string sTxnSuffixNew = GetTxnSuffix(objImportTxnInfo, string.Empty);
                string sTxnType = new string(objImportTxnInfo.TransactionType.Where(char.IsLetterOrDigit).ToArray());

                // The revision is the warehouse shipment's, which every order carries in its Shipment
                // element; the transaction search puts it into the listed key the same way.
                string sRevision = lstOrderEle.First().Element("Shipment")?.Element("TRCRevision")?.Value.Trim();
                if (Extension.Validate(_vPRIVARAExtVersion, ">=", "8.9.0.14") && !string.IsNullOrEmpty(sRevision))
                {
                    sTxnSuffixNew = sTxnSuffixNew + "-" + sRevision;
                }

                XElement xTransaction = new XElement(XML_TRANSACTION,
                    new XAttribute(XML_TRANSACTION_KEY, sTxnId + sTxnSuffixNew),
                    new XAttribute(XML_TRANSACTION_ID, sTxnId),
                    new XElement(sTxnType,
                        new XElement(sTxnType,
                            xTransactionsEle.Elements().Where(xEle => xEle.Name != XML_TRANSACTION),
                            lstOrderEle.Select(xOrderEle =>
                                new XElement("Order",
                                    new XElement(XML_HEADER, xOrderEle.Elements()),
                                    new XElement(XML_PURCHASE_ORDER_LINES,
                                        xLinesEle.Elements().Where(xLineEle => xLineEle.Element(XML_SOURCE_NO)?.Value == xOrderEle.Element(FIELD_NUMBER).Value)
                                            .Select(xLineEle => new XElement(XML_PO_LINE, xLineEle.Elements()))))))));

                xTransaction.WriteTo(xmlWriter);

                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL,
                                                            TransactionMode.Import, objImportTxnInfo.TransactionType, sTxnId + sTxnSuffixNew, sTxnId, string.Empty));
                _dicResponseData.Add(_iResponseIndex++, sTxnId + sTxnSuffixNew);
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Reads the requested warehouse shipments (number, location code, status, shipping agent)
        /// and, from their lines, the distinct source order numbers each one ships.
        /// </summary>
        private IEnumerable<ImportTxnWhseShip> GetDocsFromWarehouseShipment(List<string> lstWhseShipNo)
        {
            const string sMETHOD_NAME = "GetDocsFromWarehouseShipment()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<ImportTxnWhseShip> lstImportTxnWhseShip = new List<ImportTxnWhseShip>();
            List<string> lstLineSelect = new List<string>() { "documentNumber", XML_SOURCE_NO };

            JArray jArrWhseShip = QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST, lstWhseShipNo, FIELD_NUMBER);
            JArray jArrWhseShipLine = _bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134") ?
                QueryApiObjByFilter(WEBSERVICE_API_WHSE_SHIP_LINE, lstWhseShipNo, "documentNumber", null, lstLineSelect) :
                QueryObjectByFilter(WEBSERVICE_ODATA_PRIVARA_WHSE_SHIP_LINE, lstWhseShipNo, "documentNumber", null, lstLineSelect);

            foreach (JObject jWhseShip in jArrWhseShip)
            {
                string sWhseShipNo = jWhseShip[FIELD_NUMBER].ToString();
                List<string> lstSourceNo = jArrWhseShipLine.Where(jLine => jLine["documentNumber"].ToString() == sWhseShipNo)
                                                           .Select(jLine => jLine[XML_SOURCE_NO].ToString()).Distinct().ToList();

                lstImportTxnWhseShip.Add(new ImportTxnWhseShip(sWhseShipNo, jWhseShip[XML_PO_LOCATION_CODE]?.ToString(), jWhseShip[XML_STATUS]?.ToString(),
                                                               lstSourceNo, jWhseShip[FIELD_SHIPMENT_AGENT_CODE]?.ToString()));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return lstImportTxnWhseShip;
        }

        /// <summary>
        /// Starts sElementName and writes xEle's child elements into it. The element is left open;
        /// the caller closes it, after writing any nested elements.
        /// </summary>
        private void WriteElement(XmlTextWriter xmlWriter, string sElementName, XElement xEle)
        {
            xmlWriter.WriteStartElement(sElementName);
            foreach (XElement xChildEle in xEle.Elements())
            {
                xChildEle.WriteTo(xmlWriter);
            }
        }

        /// <summary>
        /// Writes the pallet UCC of the pallet sPalletId in shipment sShipNo, taken from the first
        /// of its packages. It is written empty when the packages carry none.
        /// </summary>
        private void WritePalletUcc(XmlTextWriter xmlWriter, XElement xPackagesEle, string sShipNo, string sPalletId)
        {
            XElement xPackEle = xPackagesEle.Elements().FirstOrDefault(xEle => xEle.Element(XML_FIELD_SHIPNUMBER)?.Value == sShipNo
                                                                            && xEle.Element(XML_FIELD_PALLET_ID)?.Value == sPalletId);
            xmlWriter.WriteElementString(XML_PALLET_UCC, xPackEle?.Element(XML_PALLET_UCC)?.Value ?? string.Empty);
        }

        /// <summary>
        /// Writes a nested element as its caller does: a child with at most one child element is
        /// written as its text ("0001-01-01" in a Date field as empty), deeper ones recursively.
        /// </summary>
        private void ProcessChildNode(XmlTextWriter xmlWriter, XElement xEle)
        {
            xmlWriter.WriteStartElement(xEle.Name.ToString());
            foreach (XElement xChildEle in xEle.Elements())
            {
                if (xChildEle.Elements().Count() <= 1)
                {
                    if (xChildEle.Name.ToString().StartsWith("Date"))
                        xmlWriter.WriteElementString(xChildEle.Name.ToString(), xChildEle.Value == "0001-01-01" ? string.Empty : xChildEle.Value);
                    else
                        xmlWriter.WriteElementString(xChildEle.Name.ToString(), xChildEle.Value);
                }
                else
                {
                    ProcessChildNode(xmlWriter, xChildEle);
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Adds one line per assembly component of sItemNo after the item's own line. A component
        /// line is a copy of xLine (so it keeps the document keys) with the component's number,
        /// description and quantities; it carries no price.
        /// </summary>
        private void QueryComponentData(string sItemNo, decimal decLineQty, List<XElement> lstLineEle, ref int iLineCounter, XElement xLine)
        {
            const string sMETHOD_NAME = "QueryComponentData()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            JArray jArrComponent = GetReturnJArray(string.Format(ODATA_FILTER_1_EQUAL, "parentItemNo", sItemNo.ToURLString()), WEBSERVICE_ASSEMBLIES);

            foreach (JObject jComponent in jArrComponent)
            {
                // Quantities per parent unit, scaled by the parent line: 2 per unit on a line of
                // 5 gives 10.
                decimal decQtyPer = decimal.Parse(jComponent["quantityPer"].ToString(), NumberStyles.Float);
                Component objComponent = new Component()
                {
                    number = jComponent["number"]?.ToString(),
                    description = jComponent["description"]?.ToString(),
                    quantity = decQtyPer * decLineQty,
                    qtyToShip = decQtyPer * decimal.Parse(xLine.Element(FIELD_QTY_TO_SHIP)?.Value ?? "0", NumberStyles.Float),
                    outstandingQuantity = decQtyPer * decimal.Parse(xLine.Element("outstandingQuantity")?.Value ?? "0", NumberStyles.Float)
                };

                lstLineEle.Add(new XElement(XML_PO_LINE, xLine.Elements()));
                lstLineEle[iLineCounter].SetElementValue("number", objComponent.number);
                lstLineEle[iLineCounter].SetElementValue("description", objComponent.description);
                lstLineEle[iLineCounter].SetElementValue("quantity", objComponent.quantity);
                lstLineEle[iLineCounter].SetElementValue(FIELD_QTY_TO_SHIP, objComponent.qtyToShip);
                lstLineEle[iLineCounter].SetElementValue("outstandingQuantity", objComponent.outstandingQuantity);
                lstLineEle[iLineCounter].SetElementValue("unitPrice", objComponent.unitPrice);
                lstLineEle[iLineCounter].SetElementValue(FIELD_LINE_AMOUNT, objComponent.lineAmount);
                iLineCounter++;
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Returns through the ref parameter a copy of jUpdating that keeps only the keys also
        /// present on jSource and not listed in lstInvalidField.
        /// </summary>
        private void CorrectFieldFor945(JObject jSource, ref JObject jUpdating, List<string> lstInvalidField)
        {
            const string sMETHOD_NAME = "CorrectFieldFor945()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            JObject jTemp = jUpdating.DeepClone() as JObject;
            foreach (var jUpdatingDetail in jUpdating)
            {
                if (jSource[jUpdatingDetail.Key] == null || lstInvalidField.Contains(jUpdatingDetail.Key))
                {
                    jTemp.Remove(jUpdatingDetail.Key);
                }
            }
            jUpdating = jTemp;

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
    }
}
