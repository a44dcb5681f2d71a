/*
 * Turns transaction data read from Business Central into the plugin's import form.
 * InitImportTxnHeaderObj builds a TxnHeader, works out the ASN variant and the trading partner,
 * and then loads that partner's settings and the paging size into shared fields. CheckAsnType maps
 * an ASN code to one of five ASN transaction types. AddContactInfo looks up a contact by number
 * and appends its extra fields, renamed with a prefix, to an address element. WriteTxnDataXmlASN
 * streams one Transaction element for a set of shipments, nesting packages, pallets (Tare) and
 * lines under each Order in a layout chosen by the ASN type, and then records a success status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Globalization;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region member methods

        /// <summary>
        /// Appends to xPayToAddress every field of the matching contact that is not already one of
        /// the standard address fields, each renamed with sPrifix. If the lookup returns nothing,
        /// xPayToAddress is left unchanged.
        /// </summary>
        void AddContactInfo(XElement xPayToAddress, string sContactNo, string sPrifix)
        {
            const string sMETHOD_NAME = "AddContactInfo()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Fields that the pay-to address already carries, or that are not wanted; these are
            // skipped so that only the contact's extra fields are copied.
            List<String> lstEntryField = new List<string>() { "number", "name", BSP_FIELD_SEARCH_NAME, "contactType", "address", "address2", "city", "postCode", "county", "countryRegionCode" };
            // OData filter on the contact number. Single quotes are doubled so that a value such
            // as O'Brien becomes 'O''Brien' and does not end the literal early. A null number
            // gives an empty literal, ''.
            String sEntry = String.Format(@"?$filter=number eq '{0}'", sContactNo?.Replace("'", "''"));
            JToken jResultToken = GetReturnJTokenByEntry(sEntry, XML_PARTNER_CONTACTLIST);
            if (jResultToken != null)
            {
                // The JSON result is wrapped under an XML_HEADER root so that each JSON property
                // becomes one child element that can be walked below.
                XmlDocument xConvertedResult = JsonConvert.DeserializeXmlNode(jResultToken.ToString(), XML_HEADER);

                foreach (var xEle in XElement.Load(new XmlNodeReader(xConvertedResult)).Elements())
                {
                    if (!lstEntryField.Contains(xEle.Name.ToString()))
                    {
                        // The prefix keeps the added fields apart from the address's own elements.
                        // For example, with prefix "Contact", phoneNo is added as ContactphoneNo.
                        xEle.Name = sPrifix + xEle.Name?.ToString();
                        // The element still has a parent in the converted result, so LINQ to XML
                        // adds a clone of it to xPayToAddress.
                        xPayToAddress.Add(xEle);
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

        }

        /// <summary>
        /// Builds the header for one imported transaction and settles the partner-level
        /// configuration used for the rest of the import. For ASN transactions,
        /// txnInfo.TransactionType may be replaced by the specific ASN type, and the caller sees
        /// that change through the ref parameter.
        /// </summary>
        private TxnHeader InitImportTxnHeaderObj(XElement xTransactionEle, ref ImportTxnInfo txnInfo)
        {
            const string sMETHOD_NAME = "InitImportTxnHeaderObj()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            var header = new TxnHeader(xTransactionEle);
            string sPartner = null;
            // Seeded with the header's own value. CheckAsnType overwrites it only when it
            // recognises the type.
            string sAsnType = header.ASNType;
            if (txnInfo.TransactionType.Contains("Advance Ship Notice"))
            {
                string sASNTypeOnImport = _oConfigSettings.GetValue(FRAMEWORK_PARAM_ASN_TYPE_ON_IMPORT, string.Empty, false);
                // When the header carries no ASN type, the configured import default is used. With
                // no default configured, the transaction is rejected with an exception.
                if (header.ASNType == Str.WhiteSpace)
                {
                    if (string.IsNullOrEmpty(sASNTypeOnImport))
                    {
                        throw new Exception("Invaild ASN Type");
                    }
                    else
                    {
                        header.ASNType = sASNTypeOnImport;
                    }
                }

                // A valid type swaps in the specific ASN transaction type, so every later step,
                // including the switch and the partner settings, works with that type. An unknown
                // type leaves both the header and txnInfo as they were, with ASNTypeIsValid set to
                // false.
                header.ASNTypeIsValid = CheckAsnType(header.ASNType, ref sAsnType);
                if (header.ASNTypeIsValid)
                {
                    header.ASNType = sAsnType;
                    txnInfo.TransactionType = sAsnType;
                }
            }

            header.TxnType = txnInfo.TransactionType;
            // Picks the partner whose settings apply. Warehouse shipping orders read it from an
            // element of the transaction and expect that element to be present. Purchase orders
            // use the vendor. Transport bookings use the shipping agent code, and any other object
            // type leaves the partner null. All other types, including the ASN types, use the
            // sell-to customer.
            switch (txnInfo.TransactionType)
            {
                case TRANSACTION_WAREHOUSE_SHIPPING_ORDER:
                    if (txnInfo.WebServiceName == "TRCTransferOrder")
                    {
                        sPartner = xTransactionEle.Descendants(XML_TRANSFER_FROM_CODE).FirstOrDefault().Value;
                    }
                    else
                    {
                        sPartner = xTransactionEle.Descendants(FIELD_PRIVARA_3PL).FirstOrDefault().Value;
                    }
                    break;

                case TRANSACTION_PURCHASE_ORDER:
                case "Purchase Order Change":
                    sPartner = header.BuyFromVendorNo;
                    break;

                case TRANSACTION_TRANSPORT_BOOKING:
                    if (txnInfo.ObjectType == XML_SALESORDER)
                    {
                        sPartner = xTransactionEle.Descendants(FIELD_SHIPPING_AGENT_CODE).FirstOrDefault().Value;
                    }
                    else if (txnInfo.ObjectType == "Warehouse Order - Shipment")
                    {
                        sPartner = txnInfo.WhseShipShippingAgentCode;
                    }
                    break;

                default:
                    sPartner = header.SellToCustomerNo;
                    break;
            }

            // Partner settings are loaded before any value is read, so each read below that passes
            // bPartnerLevelConfigs can pick up the partner's override.
            GetPartnerLevelConfigSettings(sPartner, txnInfo.TransactionType);
            bool bPartnerLevelConfigs = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL, false);
            bool bIncludeComponents = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_INCLUDE_COMPONENTS, false, bPartnerLevelConfigs);
            string sConsolidatedBy = _oConfigSettings.GetValue(FRAMEWORK_PARAM_CONSOLIDATEDBY, string.Empty, bPartnerLevelConfigs);
            _bIfPullItemXRef = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_IF_PULL_ITEM_XREF, false, bPartnerLevelConfigs);
            // A missing or non-numeric setting fails to parse and leaves the field at 0, which the
            // range check below then replaces.
            int.TryParse(_oConfigSettings.GetValue(FRAMEWORK_PARAM_PULL_RECORD_EACH_TIME, string.Empty, bPartnerLevelConfigs), out _iPullRecordEachTime);
            // Accepts 1 to 20000 records per pull. Anything else falls back to a default.
            if (_iPullRecordEachTime <= 0 || _iPullRecordEachTime > 20000)
            {
                // The default is 20000 when the API import is enabled and either the type is an
                // ASN other than SOI or the extension version is at least the one named; otherwise
                // it is 5000. For example, with the API disabled and no setting, the size is 5000.
                // header.TxnType and txnInfo.TransactionType are equal here because both were set
                // from the resolved type.
                _iPullRecordEachTime = (((header.TxnType.StartsWith("Advance Ship Notice")) && (txnInfo.TransactionType != TRANSACTION_ADVANCE_SHIP_NOTICE_SOI) && _bIfEnableApiForImport) || (_bIfEnableApiForImport && _vPRIVARAExtVersion.Validate(">=", "8.10.0.134"))) ? 20000 : 5000;
            }
            header.IncludeComponents = bIncludeComponents;
            header.ConsolidateBy = sConsolidatedBy;

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return header;
        }


        /// <summary>
        /// Maps an ASN code to its transaction type. The plain code and its ADDON form give the
        /// same type; for example, either SOIP code yields TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP.
        /// The input is upper-cased before it is compared. It returns false and leaves
        /// sTransactionType untouched when nothing matches, and a null sType throws.
        /// </summary>
        bool CheckAsnType(string sType, ref string sTransactionType)
        {
            bool bResult = true;
            switch (sType.ToUpper())
            {
                case ASN_SOIP:
                case ASN_ADDON_SOIP:
                    sTransactionType = TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP;
                    break;
                case ASN_SOPI:
                case ASN_ADDON_SOPI:
                    sTransactionType = TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI;
                    break;
                case ASN_SOI:
                case ASN_ADDON_SOI:
                    sTransactionType = TRANSACTION_ADVANCE_SHIP_NOTICE_SOI;
                    break;
                case ASN_SOITP:
                case ASN_ADDON_SOITP:
                    sTransactionType = TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP;
                    break;
                case ASN_SOTPI:
                case ASN_ADDON_SOTPI:
                    sTransactionType = TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI;
                    break;
                default:
                    bResult = false;
                    break;
            }
            return bResult;
        }


        /// <summary>
        /// Writes one Transaction for all the shipments in arrShipNo. Its key and id come from the
        /// first shipment number, so the array must hold at least one entry. Under each shipment's
        /// Order, the header fields are copied and then the packing is nested according to
        /// sTxnType. The elements are opened and closed in strict pairs on the shared writer, so
        /// every branch below has to balance its WriteEndElement calls.
        /// </summary>
        void WriteTxnDataXmlASN(XmlTextWriter xmlWriter, XElement xTransactionsEle, XElement xPackagesEle, XElement xLinesEle, string sTxnType, string[] arrShipNo)
        {
            const String sMETHOD_NAME = "WriteTxnDataXmlASN()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            string sTxnSuffix = string.Empty;
            string currentPackId = string.Empty;
            List<string> lstPalletId = new List<string>();


            string sTransactionShipmentId = null;
            sTxnSuffix = GetTxnSuffix(null, sTxnType);
            xmlWriter.WriteStartElement(XML_TRANSACTION);
            xmlWriter.WriteAttributeString(XML_TRANSACTION_KEY, arrShipNo[0] + sTxnSuffix);
            xmlWriter.WriteAttributeString(XML_TRANSACTION_ID, arrShipNo[0]);
            // The element name is the transaction type with its spaces removed, since an XML name
            // cannot contain spaces.
            xmlWriter.WriteStartElement(sTxnType.Replace(Str.WhiteSpace, string.Empty));
            xmlWriter.WriteStartElement("Shipment");
            xmlWriter.WriteElementString("number", arrShipNo[0] + sTxnSuffix);
            // Each shipment number becomes one Order under the single Shipment.
            foreach (string sShipNo in arrShipNo)
            {
                // Reset for each shipment so that pallets from one shipment are not carried into
                // the next.
                lstPalletId = new List<string>();
                if (sTransactionShipmentId == null)// Just get the first shipment id and use it as a reference
                {
                    sTransactionShipmentId = sShipNo;
                }
                xmlWriter.WriteStartElement("Order");
                // Header records are matched to the shipment by documentNumber; records without
                // one are skipped.
                List<XElement> lstTransactions = xTransactionsEle.Elements().Where(x => x.Element("documentNumber") != null && x.Element("documentNumber").Value == sShipNo).ToList();
                foreach (var xTransactionEle in lstTransactions)
                {
                    foreach (var xEle in xTransactionEle.Elements())
                    {
                        // Elements with no child, or with a single child, are written as plain
                        // text using their combined Value. Deeper structures are handed to
                        // ProcessChildNode.
                        if (xEle.Elements().Count() <= 1)
                        {
                            // An empty date arrives as 0001-01-01, the minimum date, and is
                            // written as an empty element instead.
                            if (xEle.Name.ToString().StartsWith("Date"))
                                xmlWriter.WriteElementString(xEle.Name.ToString(), xEle.Value == "0001-01-01" ? string.Empty : xEle.Value);
                            else
                                xmlWriter.WriteElementString(xEle.Name.ToString(), xEle.Value);
                        }
                        else
                        {
                            ProcessChildNode(xmlWriter, xEle);
                        }
                    }

                }

                // SOPI layout: Order > Package > Item.
                if (sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI)
                {
                    if (xPackagesEle != null)
                    {
                        foreach (var xPackEle in xPackagesEle.Elements())
                        {
                            if (xPackEle.Element(XML_FIELD_SHIPNUMBER) != null)
                            {
                                // The package id is remembered before the match test so that the
                                // item loop below can compare line package ids against it.
                                currentPackId = xPackEle.Element(XML_FIELD_PACKAGE_ID).Value;
                                // Add element Package
                                if (sShipNo == xPackEle.Element(XML_FIELD_SHIPNUMBER).Value)
                                {
                                    // The Package opened here stays open so that its Items nest
                                    // inside it; it is closed further down.
                                    WriteElement(xmlWriter, XML_FIELD_PACKAGE, xPackEle);
                                }
                            }
                            // Add element item
                            if (xLinesEle != null && sShipNo == xPackEle.Element(XML_FIELD_SHIPNUMBER).Value)
                            {
                                foreach (var xLineEle in xLinesEle.Elements())
                                {
                                    // An item belongs under the package when both its
                                    // documentNumber and its package id match. Lines missing
                                    // either element are skipped.
                                    if ((xLineEle.Element("documentNumber") != null) && (xLineEle.Element(XML_FIELD_PACKAGE_ID) != null) && sShipNo == xLineEle.Element("documentNumber").Value && currentPackId == xLineEle.Element(XML_FIELD_PACKAGE_ID).Value)
                                    {
                                        WriteElement(xmlWriter, "Item", xLineEle);
                                        xmlWriter.WriteEndElement();
                                    }
                                }

                            }
                            // Close Package
                            if (sShipNo == xPackEle.Element(XML_FIELD_SHIPNUMBER).Value)
                            {
                                // Closes the Package opened above. It uses the same shipment test,
                                // so the open and close stay paired.
                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                }


                // SOTPI layout: Order > Tare > Package > Item, with one Tare for each distinct
                // pallet id among the shipment's packages.
                if (sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI)
                {
                    if (xPackagesEle != null)
                    {
                        lstPalletId = xPackagesEle.Elements().Where(x => x.Element(XML_FIELD_SHIPNUMBER) != null && x.Element(XML_FIELD_SHIPNUMBER).Value == sShipNo).Select(x => x.Element(XML_FIELD_PALLET_ID).Value).Distinct().ToList();
                        if (lstPalletId.Any())
                        {
                            foreach (var palletId in lstPalletId)
                            {
                                // Add element Tare
                                xmlWriter.WriteStartElement(XML_FIELD_TARE);
                                // The pallet id NA marks packages without a pallet and is written
                                // as an empty id.
                                xmlWriter.WriteElementString(XML_FIELD_PALLET_ID, palletId != "NA" ? palletId : string.Empty);
                                WritePalletUcc(xmlWriter, xPackagesEle, sShipNo, palletId);
                                foreach (var xPackEle in xPackagesEle.Elements())
                                {
                                    currentPackId = xPackEle.Element(XML_FIELD_PACKAGE_ID).Value;
                                    // Add element Package
                                    if (palletId == xPackEle.Element(XML_FIELD_PALLET_ID).Value && sShipNo == xPackEle.Element(XML_FIELD_SHIPNUMBER).Value)
                                    {
                                        WriteElement(xmlWriter, XML_FIELD_PACKAGE, xPackEle);
                                    }
                                    // Add element item
                                    if (xLinesEle != null && sShipNo == xPackEle.Element(XML_FIELD_SHIPNUMBER).Value && palletId == xPackEle.Element(XML_FIELD_PALLET_ID).Value)
                                    {
                                        foreach (var xLineEle in xLinesEle.Elements())
                                        {
                                            if ((xLineEle.Element("documentNumber") != null) && (xLineEle.Element(XML_FIELD_PACKAGE_ID) != null) && sShipNo == xLineEle.Element("documentNumber").Value && currentPackId == xLineEle.Element(XML_FIELD_PACKAGE_ID).Value)
                                            {
                                                WriteElement(xmlWriter, "Item", xLineEle);
                                                xmlWriter.WriteEndElement();
                                            }
                                        }

                                    }
                                    // Close Package
                                    if (palletId == xPackEle.Element(XML_FIELD_PALLET_ID).Value && sShipNo == xPackEle.Element(XML_FIELD_SHIPNUMBER).Value)
                                    {
                                        xmlWriter.WriteEndElement();
                                    }
                                }
                                // Close tare
                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                }


                // SOIP and SOITP layouts are item-first: Order > Item > (Tare >) Package. Both the
                // lines and the packages are required; without them the Order gets no packing
                // detail.
                if (sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP || sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                {
                    if (xLinesEle != null && xPackagesEle != null)
                    {
                        // Temporary holder for this shipment's lines only. Adding a line that
                        // already has a parent stores a clone, so the source lines are not
                        // re-parented.
                        XElement xLineListEle = new XElement(XML_ITEMLIST_NODE);
                        foreach (var xLine in xLinesEle.Elements())
                        {
                            if ((xLine.Element("documentNumber") != null) && (sShipNo == xLine.Element("documentNumber").Value))
                            {
                                xLineListEle.Add(xLine);
                            }
                        }
                        Dictionary<string, XElement> dtLines = new Dictionary<string, XElement>();
                        foreach (var xLineEle in xLineListEle.Elements())
                        {
                            var lineNo = xLineEle.Element(XML_LINENO).Value;
                            if (!dtLines.ContainsKey(lineNo))
                            {
                                var xLineEleTemp = xLineEle.Copy();
                                xLineEleTemp.Elements(XML_PO_LOT)?.Remove();
                                dtLines.Add(lineNo, xLineEleTemp);
                            }
                            else
                            {
                                // The quantities are XML text, so they are read with the
                                // invariant culture whatever the process's culture is.
                                decimal intQuantity = decimal.Parse(dtLines[lineNo].Element("quantity").Value.ToString(), CultureInfo.InvariantCulture) + decimal.Parse(xLineEle.Element("quantity").Value.ToString(), CultureInfo.InvariantCulture);
                                dtLines[lineNo].Element("quantity").SetValue(intQuantity);
                            }
                        }

                        if (sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP)
                        {
                            foreach (var xLineEle in dtLines.Values)
                            {
                                // All the original, unmerged lines for this line number. Their
                                // package ids and per-package quantities are used to build the
                                // nested Packages.
                                List<XElement> lineList = xLineListEle.Elements().Where(x => x.Element(XML_LINENO).Value == xLineEle.Element(XML_LINENO).Value).Distinct().ToList();
                                List<string> lstPakageIdByLineEle = lineList.Select(x => x.Element(XML_FIELD_PACKAGE_ID).Value).ToList();
                                // Pallets of this shipment that hold at least one package
                                // containing this line. Each pallet yields one Tare under the
                                // Item.
                                List<string> lstItemPalletId = xPackagesEle.Elements().Where(x => (x.Element(XML_FIELD_SHIPNUMBER) != null) && x.Element(XML_FIELD_SHIPNUMBER).Value == sShipNo && x.Element(XML_FIELD_PACKAGE_ID) != null && lstPakageIdByLineEle.Contains(x.Element(XML_FIELD_PACKAGE_ID).Value)).Select(x => x.Element(XML_FIELD_PALLET_ID).Value).Distinct().ToList();
                                if (xLineEle.Element("documentNumber") != null && sShipNo == xLineEle.Element("documentNumber").Value)
                                {
                                    // The Item is left open so that its Tares nest inside it. It
                                    // is closed by the matching test further down.
                                    WriteElement(xmlWriter, "Item", xLineEle);
                                }

                                if (lstItemPalletId.Any())
                                {
                                    // Continuing the example, with P1 on pallet A and P2 on pallet
                                    // B, the output is Item(5) > Tare A > Package P1 with quantity
                                    // 3, then Tare B > Package P2 with quantity 2.
                                    foreach (var palletId in lstItemPalletId)
                                    {
                                        // Add element Tare
                                        xmlWriter.WriteStartElement(XML_FIELD_TARE);
                                        xmlWriter.WriteElementString(XML_FIELD_PALLET_ID, palletId != "NA" ? palletId : string.Empty);
                                        WritePalletUcc(xmlWriter, xPackagesEle, sShipNo, palletId);

                                        if (sShipNo == xLineEle.Element("documentNumber").Value)
                                        {
                                            foreach (var pack in lstPakageIdByLineEle)
                                            {
                                                #region WritePackage
                                                foreach (var xPackEle in xPackagesEle.Elements())
                                                {
                                                    // The package is handled through its copy, so the
                                                    // source package is not changed when quantity and
                                                    // lots are added to it.
                                                    XElement xNewPackage = xPackEle.Copy();
                                                    if (xNewPackage.Element(XML_FIELD_SHIPNUMBER) != null && xNewPackage.Element(XML_FIELD_PACKAGE_ID) != null && xNewPackage.Element(XML_FIELD_PALLET_ID) != null &&
                                                        sShipNo == xNewPackage.Element(XML_FIELD_SHIPNUMBER).Value &&
                                                        xNewPackage.Element(XML_FIELD_PACKAGE_ID).Value == pack &&
                                                        xNewPackage.Element(XML_FIELD_PALLET_ID).Value == palletId
                                                    )
                                                    {
                                                        // The quantity and lots come from this line's own
                                                        // entry in the package, not from the merged total on
                                                        // the Item.
                                                        var singleLine = lineList.Where(z => z.Element(XML_FIELD_PACKAGE_ID).Value == pack).FirstOrDefault();
                                                        if (singleLine != null)
                                                        {
                                                            xNewPackage.Add(new XElement("quantity", singleLine.Element("quantity").Value));
                                                            if (singleLine.Elements(XML_PO_LOT).Count() > 0)
                                                            {
                                                                xNewPackage.Add(singleLine.Elements(XML_PO_LOT));
                                                            }
                                                        }
                                                        WriteElement(xmlWriter, XML_FIELD_PACKAGE, xNewPackage);
                                                        xmlWriter.WriteEndElement();
                                                    }
                                                }
                                                #endregion
                                            }
                                        }

                                        // Close tare
                                        if (sShipNo == xLineEle.Element("documentNumber").Value)
                                        {
                                            xmlWriter.WriteEndElement();
                                        }
                                    }
                                }
                                if (sShipNo == xLineEle.Element("documentNumber").Value)
                                {
                                    xmlWriter.WriteEndElement();
                                }
                            }
                        }
                        else
                        {
                            // SOIP: the same item-first nesting, but the packages go directly
                            // under the Item, with no Tare level.
                            foreach (var xLineEle in dtLines.Values)
                            {
                                List<XElement> lineList = xLineListEle.Elements().Where(x => x.Element(XML_LINENO).Value == xLineEle.Element(XML_LINENO).Value).Distinct().ToList();
                                List<string> lstPakageIdByLineEle = lineList.Select(x => x.Element(XML_FIELD_PACKAGE_ID).Value).ToList();
                                if (xLineEle.Element("documentNumber") != null && sShipNo == xLineEle.Element("documentNumber").Value)
                                {
                                    WriteElement(xmlWriter, "Item", xLineEle);
                                }

                                // The shipment test matches the one used to open the Item, so
                                // Packages are written only inside an open Item.
                                if (xPackagesEle != null && sShipNo == xLineEle.Element("documentNumber").Value)
                                {
                                    foreach (var pack in lstPakageIdByLineEle)
                                    {
                                        foreach (var xPackEle in xPackagesEle.Elements())
                                        {
                                            // The package is handled through its copy, so the
                                            // source package keeps none of the quantity or lots
                                            // added here.
                                            XElement xNewPackage = xPackEle.Copy();
                                            if (xNewPackage.Element(XML_FIELD_SHIPNUMBER) != null && xNewPackage.Element(XML_FIELD_PACKAGE_ID) != null &&
                                                sShipNo == xNewPackage.Element(XML_FIELD_SHIPNUMBER).Value &&
                                                xNewPackage.Element(XML_FIELD_PACKAGE_ID).Value == pack)
                                            {
                                                // As in SOITP, each Package carries the quantity and
                                                // lots of this line's entry in that package.
                                                var singleLine = lineList.Where(z => z.Element(XML_FIELD_PACKAGE_ID).Value == pack).FirstOrDefault();
                                                if (singleLine != null)
                                                {
                                                    xNewPackage.Add(new XElement("quantity", singleLine.Element("quantity").Value));
                                                    if (singleLine.Elements(XML_PO_LOT).Count() > 0)
                                                    {
                                                        xNewPackage.Add(singleLine.Elements(XML_PO_LOT));
                                                    }
                                                }
                                                WriteElement(xmlWriter, XML_FIELD_PACKAGE, xNewPackage);
                                                xmlWriter.WriteEndElement();
                                            }
                                        }
                                    }
                                }

                                // Closes the Item opened above; the condition is the same as the
                                // one used to open it.
                                if (sShipNo == xLineEle.Element("documentNumber").Value)
                                {
                                    xmlWriter.WriteEndElement();
                                }
                            }
                        }
                    }
                }

                if (sTxnType == TRANSACTION_ADVANCE_SHIP_NOTICE_SOI)
                {
                    if (xLinesEle != null)
                    {
                        foreach (var xLineEle in xLinesEle.Elements())
                        {
                            if (xLineEle.Element("documentNumber") != null && sShipNo == xLineEle.Element("documentNumber").Value)
                            {
                                // For this type, lines are written flat under the Order, with no
                                // package or pallet nesting.
                                WriteElement(xmlWriter, XML_PO_LINE, xLineEle);
                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                }
                // Closes this shipment's Order.
                xmlWriter.WriteEndElement();
            }
            // Closes, in order, Shipment, the element named after the type, and Transaction.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            // One success status is recorded for the whole Transaction. It is keyed on the first
            // shipment number plus the suffix, which matches the transaction key written above.
            this._ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_TRANSACTION_SUCCESSFUL, TransactionMode.Import, sTxnType, sTransactionShipmentId + sTxnSuffix, sTransactionShipmentId, string.Empty));


            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        #endregion
    }
}
