/*
 * Pairs an XML shipment-line node with its sales order line from a JSON array, fills a
 * ShipmentLine from both, and later turns it into a JSON body of updatable fields. The constructor
 * finds the order line. BoxShipmentLine copies required fields from that order line, checks that
 * quantity is left to ship, overlays the XML values, then stores the etag. The updateAttribute
 * flags on each property decide which of these steps read or write it. The other classes are plain
 * data holders and string constants with no link to this flow.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    /// Built only through the public constructor, which runs the whole fill sequence, so a
    /// constructed instance already holds order values overlaid by shipment values.
    /// </summary>
    public class ShipmentLine
    {
        /// <summary>
        /// Backing field for locationCode, kept so the setter can compare the old and new values.
        /// </summary>
        private string _locationCode;

        public delegate void LogTraceHandler(string sMessage);
        public delegate void LogMethodStartedHandler(string sFullClassName, string sMethodName, params object[] args);
        public delegate void LogMethodEndedHandler(string sFullClassName, string sMethodName, params object[] args);
        public delegate void LogExceptionHandler(Exception ex);

        /// <summary>
        /// The public constructor assigns these from its arguments, replacing any earlier handler,
        /// and every method calls LogMethodStarted and LogMethodEnded around its work.
        /// </summary>
        public event LogTraceHandler LogTrace;
        public event LogMethodStartedHandler LogMethodStarted;
        public event LogMethodEndedHandler LogMethodEnded;
        public event LogExceptionHandler LogException;

        private const string _sCLASS_NAME = "BSPDynamics365BC.ShipmentLine";

        [updateAttribute(allowUpdate = false, requiredField = true)]
        public string documentNumber { get; set; }

        [updateAttribute(allowUpdate = false, requiredField = true)]
        public string documentType { get; set; }

        /// <summary>
        /// Set from the order line, then raised by FillFieldByShipment by any shortfall when
        /// qtyToShip exceeds what remains.
        /// </summary>
        [updateAttribute(allowUpdate = true, requiredField = true, preventComment = true)]
        public decimal quantity { get; set; }

        [updateAttribute(allowUpdate = true, requiredField = true, preventComment = true)]
        public decimal qtyToShip { get; set; }

        [updateAttribute(allowUpdate = false, requiredField = true)]
        public int lineNumber { get; set; }

        [updateAttribute(allowUpdate = false, requiredField = true)]
        public decimal quantityShipped { get; set; }

        [updateAttribute(allowUpdate = false)]
        public bool partialShipped { get; set; }

        [updateAttribute(allowUpdate = false, requiredField = true)]
        public string number { get; set; }

        [updateAttribute(allowUpdate = false, requiredField = true)]
        public string type { get; set; }

        public bool isComment { get; set; }

        [updateAttribute(allowUpdate = false, requiredField = true, preventComment = true)]
        public decimal qtyPerUnitOfMeasure { get; set; }

        /// <summary>
        /// Marked preventComment, so ConvertToPOSTJObject leaves it out for comment lines.
        /// </summary>
        [updateAttribute(allowUpdate = true, requiredField = true, preventComment = true)]
        public string locationCode {
            get 
            {
                return _locationCode; 
            }
            set 
            {
                // Only the first non-empty value written over a null or empty one sets
                // locationChanged. For example, null then "MAIN" sets it, while "MAIN" then "EAST"
                // does not. Because FillFieldsBySO writes this through reflection, an order line
                // with a location already sets the flag.
                if(!String.IsNullOrEmpty(value) && String.IsNullOrEmpty(_locationCode) && !value.Equals(_locationCode))
                {
                    locationChanged = true;
                }

                _locationCode = value;
            }
        }

        /// <summary>
        /// With preventPartial, FillFieldByShipment leaves the order's date in place when the order
        /// is partially shipped.
        /// </summary>
        [updateAttribute(allowUpdate = true, requiredField = false, preventPartial = true)]
        public DateTime shipmentDate { get; set; }

        public JObject otherProperties { get; set; }

        /// <summary>
        /// Quantity still open on the order line, for example 10 ordered and 4 shipped gives 6. A
        /// quantity of zero or less gives 0.
        /// </summary>
        [updateAttribute(allowUpdate = false, requiredField = false)]
        public decimal unShippedQty { get { return quantity <= 0 ? 0 : (quantity - quantityShipped); } }

        /// <summary>
        /// Quantity left open after this shipment, for example 10 - 4 - 8 = -2. FillFieldByShipment
        /// reads the sign to flag over-shipment or an incomplete line.
        /// </summary>
        public decimal afterShippedQty { get { return quantity <= 0 ? 0 : (quantity - quantityShipped - qtyToShip); } }

        [updateAttribute(allowUpdate = true, requiredField = true)]
        public string description { get; set; }

        [updateAttribute(allowUpdate = true, requiredField = true, preventComment = true)]
        public decimal lineDiscountPercent { get; set; }

        public bool locationChanged { get; set; }

        public bool isOverShip { get; set; }

        public bool isInCompleted { get; set; }

        [updateAttribute(allowUpdate = true, requiredField = true)]
        public bool PRIVARALineProcessed { get; set; }

        public string etag { get; set; }

        /// <summary>
        /// Each read with isNewAdded set appends "|" and lineNumber to description again, for
        /// example "Bolt" becomes "Bolt|20000", and the key returned is "NM|" plus number.
        /// Otherwise the key is "LN|" plus lineNumber.
        /// </summary>
        public string descDicKey
        {
            get
            {
                if (isNewAdded)
                {
                    description += "|" + lineNumber;
                    return "NM|" + number;
                }
                else
                    return "LN|" + lineNumber;
            }
        }

        public bool isNewAdded { get; set; }

        private const string MESSAGE_FULLY_SHIP = "Line {0}, Item {1} has already been fully shipped.";
        private const string MESSAGE_OVERSHIP_FOR_PARTIAL = "Error: Unable to create shipment.Item {0} cannot be overshipped for a partial shipped Sales Order.";

        /// <summary>
        /// Leaves the log delegates null, so the methods that call them cannot run on such an
        /// instance.
        /// </summary>
        private ShipmentLine() { }

        /// <summary>
        /// The shipment node must have a number child. The matched order line is removed from
        /// SOItemArr, so the caller's array shrinks with each line built from it.
        /// </summary>
        public ShipmentLine(XmlNode shipmentLineNode, JArray SOItemArr, string sOrderNumber, bool SOPartialShipped, LogTraceHandler logTrace, LogMethodStartedHandler logMethodStarted, LogMethodEndedHandler logMethodEnded, LogExceptionHandler logException)
        {
            this.LogTrace = logTrace;
            this.LogMethodStarted = logMethodStarted;
            this.LogMethodEnded = logMethodEnded;
            this.LogException = logException;

            string sMETHOD_NAME = "ShipmentLine()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // An order item matches when its lineNumber text equals the node's lineNumber text and
            // its number equals the node's number. An empty order number also matches the node
            // text "NONumber". For example, {number:"", lineNumber:30000} matches a node with
            // "NONumber" and "30000". A node without lineNumber matches nothing.
            var matchLine = SOItemArr.Select(i => new { i, soItemNo = i["number"].ToString() })
                .Select(d => new { nr = d, shmtNo = shipmentLineNode["number"].InnerText })
                .Where(d => shipmentLineNode["lineNumber"] != null && d.nr.i["lineNumber"].ToString().Equals(shipmentLineNode["lineNumber"].InnerText) 
                    && (d.nr.soItemNo.Equals(d.shmtNo) || (string.IsNullOrEmpty(d.nr.soItemNo) && d.shmtNo.Equals("NONumber"))))
                .Select(d => d.nr.i as JObject).FirstOrDefault();

            if (matchLine != null)
            {
                // The node is appended as the last child of the shipment line, so
                // FillFieldByShipment reads qtyToShip while PRIVARALineProcessed still holds the
                // order's value from FillFieldsBySO.
                if (matchLine["PRIVARALineProcessed"] != null)
                {
                    // The copied value rides in the XML so the FillFieldByShipment loop sees it
                    // like any other shipment field.
                    XmlNode element = shipmentLineNode.OwnerDocument.CreateNode(XmlNodeType.Element, "PRIVARALineProcessed", null);
                    shipmentLineNode.AppendChild(element);
                    element.InnerText = matchLine["PRIVARALineProcessed"].ToString();
                }

                BoxShipmentLine(matchLine, SOPartialShipped,shipmentLineNode);
            }
            else
            {
                // Thrown when no order line matches, so no half-filled line is returned.
                throw new Exception(string.Format("Error: Unable to create shipment.  Sales Order {0} does not contain {1} or LineNumber mismatched. ", sOrderNumber, shipmentLineNode["number"].InnerText));
            }

            // Only reached with a match, and it stops a later shipment line from pairing with the
            // same order line.
            matchLine.Remove();
            LogMethodEnded(_sCLASS_NAME,sMETHOD_NAME);
        } 

        public ShipmentLine BoxShipmentLine(JObject matchLine, bool SOPartialShipped, XmlNode shipmentLineNode)
        {
            string sMETHOD_NAME = "BoxShipmentLine()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Fills and returns the current instance rather than a new object.
            ShipmentLine shmtLine = this;

            FillFieldsBySO(shmtLine, matchLine);

            // An order line whose type equals Str.WhiteSpace is treated as a comment line. It
            // skips the fulfilment check, and its preventComment fields are later left out of the
            // POST body.
            if (!matchLine["type"].ToString().Equals(Str.WhiteSpace))
            {
                CheckFullfillment(shmtLine);
            }
            else
            {
                shmtLine.isComment = true;
            }

            // Runs after FillFieldsBySO, so any value in the XML node overwrites the order value
            // for the same property.
            FillFieldByShipment(shmtLine, shipmentLineNode,matchLine,SOPartialShipped);

            // The order line must carry @odata.etag, or this lookup throws.
            shmtLine.etag = matchLine["@odata.etag"].ToString();

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return shmtLine;
        }

        private void CheckFullfillment(ShipmentLine shmtLine)
        {
            string sMETHOD_NAME = "CheckFullfillment()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // A fully shipped line throws, for example 5 ordered and 5 shipped. A quantity of 0 or
            // less also throws, because unShippedQty is then 0.
            if (shmtLine.unShippedQty <= 0)
            {
                throw new Exception(string.Format(MESSAGE_FULLY_SHIP, shmtLine.lineNumber, shmtLine.number));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        private void FillFieldsBySO(ShipmentLine shmtLine, JObject matchLine)
        {
            string sMETHOD_NAME = "FillFieldsBySO()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Only properties marked requiredField are copied from the order line. Every one of
            // them must exist in matchLine and convert to the property type, except
            // PRIVARALineProcessed, which may be absent.
            PropertyInfo[] pInfoArr = shmtLine.GetType().GetProperties();

            foreach (PropertyInfo prop in pInfoArr)
            {
                if(prop.Name == "PRIVARALineProcessed" && matchLine[prop.Name] == null)
                {
                    continue;
                }

                // Setting locationCode here goes through its setter, so locationChanged can
                // already be true before the shipment values are applied.
                updateAttribute atr = prop.GetCustomAttribute<updateAttribute>();
                if (atr != null && atr.requiredField)
                {
                    prop.SetValue(shmtLine, Convert.ChangeType(matchLine[prop.Name], prop.PropertyType), null);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Walks the node's children in document order. A child named like a public property sets
        /// it, and any other child goes to otherProperties through TrySetShipmentField. Afterwards
        /// the quantities are reconciled and the flags are set.
        /// </summary>
        private void FillFieldByShipment(ShipmentLine shmtLine, XmlNode shipmentLineNode, JObject matchLine,bool SOPartialShipped)
        {
            string sMETHOD_NAME = "FillFieldByShipment()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Recreated on every fill, so only extra fields from the current node are merged into
            // the POST body.
            shmtLine.otherProperties = new JObject();
            IEnumerator enumerator = shipmentLineNode.ChildNodes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                XmlNode xmlNode = (XmlNode)enumerator.Current;
                string key = xmlNode.Name;
                string value = xmlNode.InnerText;
                PropertyInfo prop = shmtLine.GetType().GetProperty(key);

                if (prop != null){
                    // For a line the order already marks processed, the shipment quantity is added
                    // to the order's qtyToShip instead of replacing it. For example, 3 from the
                    // order plus "2" in the node gives 5.
                    if(shipmentLineNode["PRIVARALineProcessed"] != null && key == "qtyToShip" && shmtLine.PRIVARALineProcessed)
                    {
                        value = (shmtLine.qtyToShip + decimal.Parse(xmlNode.InnerText)).ToString();
                    }

                    // Skips preventPartial properties before conversion, so the order value is
                    // kept for partially shipped orders.
                    if (SOPartialShipped)
                    {
                        updateAttribute atr = prop.GetCustomAttribute<updateAttribute>();
                        if (atr != null &&atr.preventPartial)
                            continue;
                    }

                    // The text is converted to the property type with Convert.ChangeType, so badly
                    // formed numbers, dates or booleans throw here.
                    prop.SetValue(shmtLine, Convert.ChangeType(value, prop.PropertyType), null);
                }
                else
                {
                    // Children without a matching property are kept only when the order line has a
                    // field of the same name.
                    TrySetShipmentField(shmtLine, key, value, matchLine);
                }
            }

            // Over-shipment raises quantity by the excess. For example, quantity 10, shipped 4 and
            // qtyToShip 8 give -2, so quantity becomes 12 and afterShippedQty returns to 0.
            if (shmtLine.afterShippedQty < 0)
            {
                shmtLine.quantity += -shmtLine.afterShippedQty;
                isOverShip = true;
            }

            // Checked after any over-shipment change, so an over-shipped line never also counts as
            // incomplete.
            if(shmtLine.afterShippedQty > 0)
            {
                isInCompleted = true;
            }

            // Any line whose node carries the field ends marked processed, whatever value the loop
            // set from the text.
            if (shipmentLineNode["PRIVARALineProcessed"] != null && !shmtLine.PRIVARALineProcessed)
            {
                shmtLine.PRIVARALineProcessed = true;
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        private void TrySetShipmentField(ShipmentLine shmtLine, string propName, string value, JToken matchLine)
        {
            if (matchLine[propName] != null)
            {
                // The text is typed after the order line's JSON token, so the extra field keeps
                // the order's JSON type in the POST body.
                shmtLine.otherProperties[propName] = (dynamic)ConverJTypeValue(matchLine[propName].Type, value);
            }
        }

        private object ConverJTypeValue(JTokenType jType,string value)
        {
            object val = null;

            switch(jType)
            {
                // Integer text that fits Int32 becomes an int. Anything else becomes a decimal, so
                // "12" gives 12 and "3000000000" or "3.5" gives a decimal. Text that is not a
                // number throws FormatException.
                case JTokenType.Integer:
                    int n = 0;
                    if (Int32.TryParse(value,out n))
                    {
                        val = n;
                    }
                    else
                    {
                        val = Decimal.Parse(value);
                    }
                    break;
                case JTokenType.Float:
                    val = Convert.ChangeType(value, typeof(decimal));
                    break;
                case JTokenType.Boolean:
                    val = Convert.ChangeType(value, typeof(bool));
                    break;
                // Both token kinds are parsed as DateTime from the text.
                case JTokenType.Date:
                case JTokenType.TimeSpan:
                    val = Convert.ChangeType(value, typeof(DateTime));
                    break;
                // Any other token type keeps the text unchanged.
                default:
                    val = Convert.ChangeType(value, typeof(string));
                    break;
            }
            return val;
        }

        /// <summary>
        /// Builds the update body from properties with allowUpdate and a non-null value, then adds
        /// the extra fields gathered from the XML node.
        /// </summary>
        public JObject ConvertToPOSTJObject() {
            string sMETHOD_NAME = "ConvertToPOSTJObject()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            JObject json = new JObject();
            
            foreach (PropertyInfo prop in this.GetType().GetProperties())
            {
                updateAttribute atr = prop.GetCustomAttribute<updateAttribute>();
                // For comment lines, quantity, qtyToShip, locationCode and lineDiscountPercent are
                // dropped by preventComment. That leaves shipmentDate, description and
                // PRIVARALineProcessed.
                if (atr != null && atr.allowUpdate && (!isComment || !atr.preventComment) && prop.GetValue(this) != null)
                {
                    if (prop.PropertyType != typeof(DateTime))
                    {
                        json[prop.Name] = (dynamic)prop.GetValue(this);
                    }
                    else
                    {
                        // DateTime.MinValue is the unset default, so a shipment date that was
                        // never assigned is left out. Other dates are sent as "yyyy-MM-dd".
                        DateTime dInit = DateTime.MinValue;
                        if (!dInit.Equals(prop.GetValue(this)))
                        {
                            json[prop.Name] = ((DateTime)prop.GetValue(this)).ToString("yyyy-MM-dd");
                        }
                    }
                }
            }

            // otherProperties is set in FillFieldByShipment, so this relies on the constructor
            // having run.
            json.Merge(this.otherProperties);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return json;
        }

        /// <summary>
        /// Flags read through reflection. allowUpdate puts a property in the POST body,
        /// preventComment drops it for comment lines, requiredField copies it from the order line,
        /// and preventPartial keeps it from being overwritten by shipment values on partially
        /// shipped orders.
        /// </summary>
        internal class updateAttribute : Attribute
        {
            public bool allowUpdate { get; set; }

            public bool preventComment { get; set; }

            public bool requiredField { get; set; }

            public bool preventPartial { get; set; }
        }
    }

    /// <summary>
    /// The constructor stores the given list reference itself, so later changes to the caller's
    /// list show through RelatedSalesOrderNo.
    /// </summary>
    public class ImportTxnWhseShip
    {
        public string WhseShipNo { get; set; }
        public string LocationCode { get; set; }
        public string Status { get; set; }
        public string ShippingAgentCode { get; set; }
        public List<string> RelatedSalesOrderNo { get; set; }
        public ImportTxnWhseShip(string sWhseShipNoTxnId, string sLocationCode, string sStatus, List<string> lstRelatedSalesOrderNo, string sShippingAgentCode = null)
        {
            this.WhseShipNo = sWhseShipNoTxnId;
            this.LocationCode = sLocationCode;
            this.Status = sStatus;
            this.ShippingAgentCode = sShippingAgentCode;
            this.RelatedSalesOrderNo = lstRelatedSalesOrderNo;
        }
    }

    /// <summary>
    /// Inside this namespace the name resolves to this class rather than
    /// System.Reflection.FieldInfo, because types in the enclosing namespace take precedence over
    /// using-imported ones.
    /// </summary>
    public class FieldInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }

        public FieldInfo() { }

        public FieldInfo(string sName,string sType)
        {
            Name = sName;
            Type = sType;
        }
    }

    public static class Constants
    {
    public static class ItemLedgerEntryType
    {
        public static string Transfer = "Transfer";
        public static string PositiveAdjustment = "Positive Adjmt.";
        public static string NegativeAdjustment = "Negative Adjmt.";
    }

    public static class ItemJournalTemplateType
    {
        public static string Item = "Item";
        public static string Transfer = "Transfer";
    }
    }

    public class TxnItemJournalLine
    {
        public string Journal_Template_Name { get; set; }
        public string Journal_Batch_Name { get; set; }
        public string Posting_Date { get; set; }
        public string Document_Date { get; set; }
        public string Entry_Type { get; set; }
        public string Price_Calculation_Method { get; set; }
        public string Document_No { get; set; }
        public string External_Document_No { get; set; }
        public int Line_No { get; set; }
        public string Item_No { get; set; }
        public string Variant_Code { get; set; }
        public string Description { get; set; }
        public string Location_Code { get; set; }
        public string New_Location_Code { get; set; }
        public string Bin_Code { get; set; }
        public string Salespers_Purch_Code { get; set; }
        public string Gen_Bus_Posting_Group { get; set; }
        public string Gen_Prod_Posting_Group { get; set; }
        public decimal Quantity { get; set; }
        public string Unit_of_Measure_Code { get; set; }
        public decimal Unit_Amount { get; set; }
        public decimal Amount { get; set; }
        public decimal Discount_Amount { get; set; }
        public decimal Indirect_Cost_Percent { get; set; }
        public decimal Unit_Cost { get; set; }
        public decimal Applies_to_Entry { get; set; }
        public decimal Applies_from_Entry { get; set; }
        public string Transaction_Type { get; set; }
        public string Transport_Method { get; set; }
        public string Country_Region_Code { get; set; }
        public string Reason_Code { get; set; }
        public string Shortcut_Dimension_1_Code { get; set; }
        public string Shortcut_Dimension_2_Code { get; set; }

        /// <summary>
        /// Returns the CLR short type name of a public property: "Quantity" gives "Decimal",
        /// "Line_No" gives "Int32" and "Item_No" gives "String". An unknown name falls back to
        /// lower-case "string", and the match is case-sensitive.
        /// </summary>
        public string FindTypeByName(string name)
        {
            string sType = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                sType = prop.PropertyType.Name;
            }
            return sType;
        }
    }

    public class ItemCatalog
    {
        public string Entry_No { get; set; }
        public string Manufacturer_Code { get; set; }
        public string Vendor_Item_No { get; set; }
        public string Description { get; set; }
        public string Unit_of_Measure { get; set; }
        public decimal Published_Cost { get; set; }
        public decimal Negotiated_Cost { get; set; }
        public decimal Unit_Price { get; set; }
        public decimal Gross_Weight { get; set; }
        public decimal Net_Weight { get; set; }
        public string Item_Templ_Code { get; set; }
        public string Bar_Code { get; set; }
    }
}
