/*
 * Plain data classes for transfer headers and lines, sales headers and lines, sales comment lines,
 * default dimensions and a minimal item line. None has a constructor or validation, so an unset
 * property keeps its CLR default: null for strings, 0 for numbers, false for bools. Six of the
 * seven classes carry the same reflection helper, which maps a property name to the short CLR name
 * of that property's declared type. TxnSalesLine calls it FindTypeByName, and TxnLine has none.
 * The helper reads no property values, so its answer depends only on the declarations here.
 */
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    //d365bc
    public class TxnTransferHeader
    {
        /// <summary>
        /// Every property of this header is declared string, dates, status and IDs included.
        /// FindType therefore returns "String" for any matching name, and values such as
        /// postingDate are kept as raw text with no format check.
        /// </summary>
        public string number { get; set; }

        public string transferfromCode { get; set; }
        public string transferfromName { get; set; }
        public string transferfromName2 { get; set; }
        public string transferfromAddress { get; set; }
        public string transferfromAddress2 { get; set; }
        public string transferfromPostCode { get; set; }
        public string transferfromCity { get; set; }
        public string transferfromCounty { get; set; }
        public string transferfromCountryRegionCode { get; set; }
        public string transfertoCode { get; set; }
        public string transfertoName { get; set; }
        public string transfertoName2 { get; set; }
        public string transfertoAddress { get; set; }
        public string transfertoAddress2 { get; set; }
        public string transfertoPostCode { get; set; }
        public string transfertoCity { get; set; }
        public string transfertoCounty { get; set; }
        public string transferCountryRegionCode { get; set; }
        public string postingDate { get; set; }
        public string shipmentDate { get; set; }
        public string receiptDate { get; set; }

        public string status { get; set; }
        public string shortcutDimension1Code { get; set; }
        public string shortcutDimension2Code { get; set; }
        public string InTransitCode { get; set; }
        public string noSeries { get; set; }
        public string lastShipmentNo { get; set; }
        public string lastReceiptNo { get; set; }
        public string transferfromContact { get; set; }
        public string transfertoContact { get; set; }
        public string externalDocumentNo { get; set; }
        public string shippingAgentCode { get; set; }
        public string shippingAgentServiceCode { get; set; }
        public string shippingTime { get; set; }
        public string shipmentMethodCode { get; set; }
        public string transactionType { get; set; }
        public string transportMethod { get; set; }
        public string entry_ExitPoint { get; set; }
        public string area { get; set; }
        public string transactionSpecification { get; set; }
        public string directTransfer { get; set; }
        /// <summary>
        /// Lookups are case-sensitive, so FindType("dimensionSetId") on this class returns the
        /// fallback "string", not a type, because the property here ends in "ID".
        /// </summary>
        public string dimensionSetID { get; set; }
        public string shippingAdvice { get; set; }
        public string postingfromWhseRef { get; set; }
        public string outboundWhseHandlingTime { get; set; }
        public string inboundWhseHandlingTime { get; set; }
        public string assignedUserID { get; set; }
        /// <summary>
        /// Looks up a public instance property by exact name and returns its Type.Name, e.g.
        /// "String" for "number". An unmatched name returns the lowercase fallback "string", so
        /// "Number" yields "string" and callers comparing results must allow both spellings. A null
        /// name makes GetProperty throw ArgumentNullException.
        /// </summary>
        public string FindType(string name)
        {
            string val = "string";
            // GetType() is the runtime type, so properties declared on a derived class would also
            // be found.
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                // Type.Name is the short CLR name, so decimal reports "Decimal", bool "Boolean"
                // and int "Int32", never the C# keyword.
                val = prop.PropertyType.Name;
            }
            return val;
        }


    }

    //d365bc
    public class TxnTransferLine
    {
        /// <summary>
        /// Keys are strings on transfer lines, while TxnSalesLine.lineNumber is int, so the same
        /// name "lineNumber" reports "String" here and "Int32" there.
        /// </summary>
        public string documentNumber { get; set; }
        public string lineNumber { get; set; }
        public string number { get; set; }
        public decimal quantity { get; set; }
        public string unitofMeasure { get; set; }
        public string status { get; set; }
        public string shortcutDimension1Code { get; set; }
        /// <summary>
        /// Unlike shortcutDimension1Code this is decimal, so FindType returns "Decimal" for it, and
        /// an unset value reads 0 rather than null.
        /// </summary>
        public decimal shortcutDimension2Code { get; set; }
        public string description { get; set; }
        public string genProdPostingGroup { get; set; }
        public string inventoryPostingGroup { get; set; }
        public string unitofMeasureCode { get; set; }
        public decimal grossWeight { get; set; }
        public decimal netWeight { get; set; }
        public decimal unitVolume { get; set; }
        public string variantCode { get; set; }
        public decimal unitsperParcel { get; set; }
        public string inTransitCode { get; set; }
        public string transferfromCode { get; set; }
        public string transfertoCode { get; set; }
        public string shipmentDate { get; set; }
        public string receiptDate { get; set; }
        public string derivedFromLineNo { get; set; }
        public string shippingAgentCode { get; set; }
        public string transferToBinCode { get; set; }
        public string itemCategoryCode { get; set; }
        public string shippingAgentServiceCode { get; set; }
        /// <summary>
        /// Spelled with a lowercase "to", so FindType("qtyToShip") on this class returns the
        /// fallback "string", even though Component and TxnSalesLine use qtyToShip.
        /// </summary>
        public decimal qtytoShip { get; set; }
        public decimal qtytoReceive { get; set; }
        /// <summary>
        /// Same lookup as the header's FindType. Here "quantity" gives "Decimal", "lineNumber"
        /// gives "String", and an unknown name gives "string".
        /// </summary>
        public string FindType(string name)
        {
            string val = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                val = prop.PropertyType.Name;
            }
            return val;
        }
    }

    //d365bc
    public class TxnSalesHeader
    {
        /// <summary>
        /// This header mixes string, decimal, bool and int properties. An unset amount reads 0 and
        /// an unset flag reads false, so such a value cannot be told apart from one that was
        /// assigned.
        /// </summary>
        public string documentType { get; set; }
        public string number { get; set; }
        public string id { get; set; }
        public string orderDate { get; set; }
        public string postingDate { get; set; }
        public string shipmentDate { get; set; }
        public string dueDate { get; set; }
        public string customerPostingGroup { get; set; }
        public string customerPriceGroup { get; set; }
        public string salespersonCode { get; set; }
        /// <summary>
        /// amountIncludingVAT ends in capital VAT, so FindType("amountIncludingVat") returns
        /// "string" here, while TxnSalesLine spells its property amountIncludingVat.
        /// </summary>
        public decimal amount { get; set; }
        public decimal amountIncludingVAT { get; set; }
        public string genBusPostingGroup { get; set; }
        public string vatCountryRegionCode { get; set; }
        public string documentDate { get; set; }
        public string prepaymentDueDate { get; set; }
        public decimal paymentDiscountPercent { get; set; }
        public string pmtDiscountDate { get; set; }
        public string currencyCode { get; set; }
        public decimal currencyFactor { get; set; }
        public bool pricesIncludingVat { get; set; }
        public string invoiceDiscCode { get; set; }
        /// <summary>
        /// This comment property is a bool and holds no text; comment text is the string property
        /// of TxnSalesComment.
        /// </summary>
        public bool comment { get; set; }
        public bool recalculateInvoiceDisc { get; set; }
        public bool ship { get; set; }
        public bool invoice { get; set; }
        public bool combineShipments { get; set; }
        public bool eu3PartyTrade { get; set; }
        public string balAccountType { get; set; }
        public bool correction { get; set; }
        public string paymentMethodCode { get; set; }
        public string taxAreaCode { get; set; }
        public bool taxLiable { get; set; }
        public string reserve { get; set; }
        public decimal vatBaseDiscountPercent { get; set; }
        public string invoiceDiscountCalculation { get; set; }
        public decimal invoiceDiscountValue { get; set; }
        public bool sendIcDocument { get; set; }
        public string icStatus { get; set; }
        public string icDirection { get; set; }
        public decimal prepaymentPercent { get; set; }
        public bool compressPrepayment { get; set; }
        public string prepmtPmtDiscountDate { get; set; }
        public string prepmtPaymentTermsCode { get; set; }
        public decimal prepmtPaymentDiscountPercent { get; set; }
        public string quoteValidUntilDate { get; set; }
        public bool quoteAccepted { get; set; }
        public string quoteAcceptedDate { get; set; }
        public string jobQueueEntryId { get; set; }
        /// <summary>
        /// These three ints make FindType return "Int32", and an unset value reads 0.
        /// </summary>
        public int incomingDocumentEntryNumber { get; set; }
        public int dimensionSetId { get; set; }
        public int paymentServiceSetId { get; set; }
        public decimal invoiceDiscountAmount { get; set; }
        public string shippingAdvice { get; set; }
        public bool shippedNotInvoiced { get; set; }
        public bool completelyShipped { get; set; }
        public bool shipped { get; set; }
        public string requestedDeliveryDate { get; set; }
        public string promisedDeliveryDate { get; set; }
        public bool lateOrderShipping { get; set; }
        public bool receive { get; set; }
        public bool allowLineDisc { get; set; }
        public bool getShipmentUsed { get; set; }
        public string sellToCustomerNumber { get; set; }
        public string billToCustomerNumber { get; set; }
        public string billToName { get; set; }
        public string billToName2 { get; set; }
        public string billToAddress { get; set; }
        public string billToAddress2 { get; set; }
        public string billToCity { get; set; }
        public string billToContact { get; set; }
        public string billToPostCode { get; set; }
        public string billToCounty { get; set; }
        public string billToCountryRegionCode { get; set; }
        public string billToContactNumber { get; set; }
        public string shipToCode { get; set; }
        public string shipToName { get; set; }
        public string shipToName2 { get; set; }
        public string shipToAddress { get; set; }
        public string shipToAddress2 { get; set; }
        public string shipToCity { get; set; }
        public string shipToContact { get; set; }
        public string shipToPostCode { get; set; }
        public string shipToCounty { get; set; }
        public string shipToCountryRegionCode { get; set; }
        public string sellToCustomerName { get; set; }
        public string sellToCustomerName2 { get; set; }
        public string sellToAddress { get; set; }
        public string sellToAddress2 { get; set; }
        public string sellToCity { get; set; }
        public string sellToContact { get; set; }
        public string sellToPostCode { get; set; }
        public string sellToCounty { get; set; }
        public string sellToCountryRegionCode { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string TRCStoreCode { get; set; }
        public string TRCDistributionCenterCode { get; set; }
        public string TRCDepartmentNumber { get; set; }
        public string TRCPONumber { get; set; }
        public string ASNType { get; set; }
        public string TRC3PL { get; set; }
        public string shipmentMethodCode { get; set; }
        public string shipmentAgentCode { get; set; }
        public string ShipToType { get; set; }
        public string locationCode { get; set; }
        /// <summary>
        /// Underscored names must be passed to FindType exactly, e.g. "Location_Filter";
        /// "LocationFilter" returns "string".
        /// </summary>
        public string Location_Filter { get; set; }
        public string Date_Filter { get; set; }
        public string TRCLocationCode { get; set; }
        public bool numberPrinted { get; set; }
        public bool printPostedDocuments { get; set; }
        public decimal amountShippedNotInvoicedInclVat { get; set; }
        public decimal amountShippedNotInvoiced { get; set; }
        /// <summary>
        /// All three are decimal, so FindType gives "Decimal". TxnTransferHeader's
        /// postingfromWhseRef is a string and differs in letter case, so it is a separate name for
        /// lookups.
        /// </summary>
        public decimal numberOfArchivedVersions { get; set; }
        public decimal docNumberOccurrence { get; set; }
        public decimal postingFromWhseRef { get; set; }

        /// <summary>
        /// Same case-sensitive lookup as the other FindType methods. Example: "pricesIncludingVat"
        /// gives "Boolean", "dimensionSetId" gives "Int32", and "currencyCode" gives "String".
        /// </summary>
        public string FindType(string name)
        {
            string val = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                val = prop.PropertyType.Name;
            }
            return val;
        }
    }

    //d365bc
    public class TxnSalesLine
    {
        /// <summary>
        /// Sales lines declare most quantities int and money amounts decimal; int properties hold
        /// only whole numbers, while decimal ones keep exact fractions.
        /// </summary>
        public string documentType { get; set; }
        public string documentNumber { get; set; }
        /// <summary>
        /// lineNumber is int here, so FindTypeByName("lineNumber") returns "Int32".
        /// </summary>
        public int lineNumber { get; set; }
        public string type { get; set; }
        public string number { get; set; }
        public string postingGroup { get; set; }
        public string shipmentDate { get; set; }
        public string description { get; set; }
        public string description2 { get; set; }
        public string unitOfMeasure { get; set; }
        /// <summary>
        /// quantity, qtyToInvoice and qtyToShip are int, so a quantity such as 2.5 has no place
        /// here, while unitPrice below is decimal.
        /// </summary>
        public int quantity { get; set; }
        public int qtyToInvoice { get; set; }
        public int qtyToShip { get; set; }
        public decimal unitPrice { get; set; }
        public decimal unitCostLcy { get; set; }
        public decimal vatPercent { get; set; }
        public decimal lineDiscountPercent { get; set; }
        public decimal lineDiscountAmount { get; set; }
        public decimal amount { get; set; }
        public decimal amountIncludingVat { get; set; }
        public bool allowInvoiceDisc { get; set; }
        public decimal grossWeight { get; set; }
        public decimal netWeight { get; set; }
        public decimal unitsPerParcel { get; set; }
        public decimal unitVolume { get; set; }
        public int applToItemEntry { get; set; }
        public bool recalculateInvoiceDisc { get; set; }
        public decimal outstandingAmount { get; set; }
        public int qtyShippedNotInvoiced { get; set; }
        public int shippedNotInvoiced { get; set; }
        public int quantityShipped { get; set; }
        public int quantityInvoiced { get; set; }
        public int shipmentLineNumber { get; set; }
        public decimal profitPercent { get; set; }
        public string billToCustomerNumber { get; set; }
        public decimal invDiscountAmount { get; set; }
        public bool dropShipment { get; set; }
        public string genBusPostingGroup { get; set; }
        public string genProdPostingGroup { get; set; }
        public string vatCalculationType { get; set; }
        public int attachedToLineNumber { get; set; }
        public string taxAreaCode { get; set; }
        public bool taxLiable { get; set; }
        public string taxGroupCode { get; set; }
        public decimal outstandingAmountLcy { get; set; }
        /// <summary>
        /// This is int, whereas shippedNotInvLcyNoVat is decimal, so FindTypeByName returns "Int32"
        /// and "Decimal" for them.
        /// </summary>
        public int shippedNotInvoicedLcy { get; set; }
        public decimal vatBaseAmount { get; set; }
        public decimal unitCost { get; set; }
        public decimal lineAmount { get; set; }
        public decimal invDiscAmountToInvoice { get; set; }
        public string prepaymentTaxAreaCode { get; set; }
        public bool prepaymentTaxLiable { get; set; }
        public string postingDate { get; set; }
        public string returnsDeferralStartDate { get; set; }
        /// <summary>
        /// qtyPerUnitOfMeasure is int here, while TxnLine.QtyPerUom is decimal.
        /// </summary>
        public int qtyPerUnitOfMeasure { get; set; }
        public string unitOfMeasureCode { get; set; }
        /// <summary>
        /// The Base quantities are int like the plain quantities above, so every quantity field on
        /// this class reports "Int32".
        /// </summary>
        public int quantityBase { get; set; }
        public int outstandingQtyBase { get; set; }
        public int qtyToInvoiceBase { get; set; }
        public int qtyToShipBase { get; set; }
        public int qtyShippedNotInvdBase { get; set; }
        public int qtyShippedBase { get; set; }
        public int qtyInvoicedBase { get; set; }
        public int reservedQtyBase { get; set; }
        public string faPostingDate { get; set; }
        public string itemCategoryCode { get; set; }
        public bool nonstock { get; set; }
        public bool completelyShipped { get; set; }
        public string requestedDeliveryDate { get; set; }
        public string promisedDeliveryDate { get; set; }
        public string shippingTime { get; set; }
        public string plannedDeliveryDate { get; set; }
        public string plannedShipmentDate { get; set; }
        public string shippingAgentCode { get; set; }
        public string shippingAgentServiceCode { get; set; }
        public bool allowItemChargeAssignment { get; set; }
        public string customerDiscGroup { get; set; }
        public string priceDescription { get; set; }
        public string locationCode { get; set; }
        public bool allowLineDisc { get; set; }
        public int returnReceiptLineNumber { get; set; }
        public int applFromItemEntry { get; set; }
        public int returnQtyReceivedBase { get; set; }
        public int returnQtyReceived { get; set; }
        public int returnRcdNotInvdLcy { get; set; }
        public int returnRcdNotInvd { get; set; }
        public int retQtyRcdNotInvdBase { get; set; }
        public int returnQtyRcdNotInvd { get; set; }
        public int returnQtyToReceiveBase { get; set; }
        public int returnQtyToReceive { get; set; }
        public int qtyAssigned { get; set; }
        public int qtyToAssign { get; set; }
        public bool specialOrder { get; set; }
        public bool substitutionAvailable { get; set; }
        public bool outOfStockSubstitution { get; set; }
        public bool useDuplicationList { get; set; }
        public bool deprUntilFaPostingDate { get; set; }
        public bool planned { get; set; }
        public bool prepaymentLine { get; set; }
        public bool systemCreatedEntry { get; set; }
        public int whseOutstandingQtyBase { get; set; }
        public int whseOutstandingQty { get; set; }
        public int specialOrderPurchLineNumber { get; set; }
        public int qtyToAssembleToOrder { get; set; }
        public int qtyToAsmToOrderBase { get; set; }
        public int atoWhseOutstandingQty { get; set; }
        public int jobContractEntryNumber { get; set; }
        public int atoWhseOutstdQtyBase { get; set; }
        /// <summary>
        /// dimensionSetId is int here but a string named dimensionSetID on TxnTransferHeader; the
        /// lookup sees these as different names with different types.
        /// </summary>
        public int dimensionSetId { get; set; }
        public decimal prepmtVatDiffDeducted { get; set; }
        public decimal prepmtVatDiffToDeduct { get; set; }
        public decimal prepaymentVatDifference { get; set; }
        public decimal prepmtVatAmountInvLcy { get; set; }
        public decimal prepmtAmountInvLcy { get; set; }
        public decimal prepmtAmountInvInclVat { get; set; }
        public decimal prepmtAmtDeducted { get; set; }
        public decimal prepmtAmtToDeduct { get; set; }
        public decimal prepaymentVatPercent { get; set; }
        public decimal prepmtVatBaseAmt { get; set; }
        public decimal prepaymentAmount { get; set; }
        public decimal prepmtAmtInclVat { get; set; }
        public decimal prepmtAmtInv { get; set; }
        public decimal prepmtLineAmount { get; set; }
        public decimal prepaymentPercent { get; set; }
        public decimal vatDifference { get; set; }
        public int purchOrderLineNumber { get; set; }
        public int blanketOrderLineNumber { get; set; }
        public int reservedQuantity { get; set; }
        public decimal shippedNotInvLcyNoVat { get; set; }


        /// <summary>
        /// Same logic as FindType on the other classes, but under a different name, so code calling
        /// FindType across these types must handle sales lines separately. Example: "vatPercent"
        /// gives "Decimal", while "VatPercent" gives "string".
        /// </summary>
        public string FindTypeByName(string name)
        {
            string val = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                val = prop.PropertyType.Name;
            }
            return val;
        }
    }

    /// <summary>
    /// A minimal item line with string identifiers and two decimal quantities; unlike the other
    /// classes it has no type-lookup method.
    /// </summary>
    public class TxnLine
    {

        public string ItemNo { get; set; }
        public string DocNo { get; set; }
        public string LineNo { get; set; }
        /// <summary>
        /// Qty and QtyPerUom are decimal, unlike TxnSalesLine's int quantity and
        /// qtyPerUnitOfMeasure, so fractional values such as 0.5 fit.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal QtyPerUom { get; set; }

    }


    /// <summary>
    /// A comment line keyed by a string number and an int lineNumber, with documentLineNo as a
    /// separate int; date is kept as unparsed text.
    /// </summary>
    public class TxnSalesComment
    {
        public string number { get; set; }
        public int lineNumber { get; set; }
        public string date { get; set; }
        public string code { get; set; }
        public string comment { get; set; }
        public int documentLineNo { get; set; }
        /// <summary>
        /// Example: "lineNumber" and "documentLineNo" give "Int32", "comment" gives "String", and
        /// "Comment" falls back to "string".
        /// </summary>
        public string FindType(string name)
        {
            string val = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                val = prop.PropertyType.Name;
            }
            return val;
        }
    }

    /// <summary>
    /// Property names use underscores, such as Dimension_Code, which FindType must receive exactly;
    /// Table_ID is the only property that is not a string.
    /// </summary>
    public class DefaultDimension
    {
        public int Table_ID { get; set; }
        public string No { get; set; }
        public string Dimension_Code { get; set; }
        public string Dimension_Value_Code { get; set; }
        public string Value_Posting { get; set; }
        /// <summary>
        /// Example: FindType("Table_ID") returns "Int32", FindType("No") returns "String", and
        /// FindType("TableID") returns the fallback "string".
        /// </summary>
        public string FindType(string name)
        {
            string val = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                val = prop.PropertyType.Name;
            }
            return val;
        }
    }

}
