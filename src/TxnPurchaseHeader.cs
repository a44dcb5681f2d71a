/*
 * Holds one purchase document header as a flat set of public properties and gives callers two
 * reflection helpers for moving data in by field name. Dates are kept as strings and amounts as
 * decimals. GetCustomizedFieldName turns an external, underscore-separated field name into the
 * name of one of these properties. FindType then reports that property's CLR type name. FindType
 * matches names case-sensitively, so it expects the exact name the mapper returns, and neither
 * helper reads or changes property values, as both work only from the type's metadata.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    using System;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Every property is an auto-property with no validation, so whatever a caller assigns is kept
    /// as is; an unset string stays null and an unset number, flag or Guid keeps its default.
    /// </summary>
    public class TxnPurchaseHeader    
    {
        /// <summary>
        /// Target of a bare "No": it cleans to NO, loses its last two letters and gains NUMBER,
        /// giving NUMBER, which matches this property.
        /// </summary>
        public string number { get; set; }
        public string documentType { get; set; }
        public string buyFromVendorNumber { get; set; }
        public string buyFromVendorName { get; set; }
        public string buyFromAddress { get; set; }
        /// <summary>
        /// The mapper compares letters exactly after upper-casing, so an external name reaches this
        /// property only if it cleans to BUYFROMADRESS2; "Buy_from_Address_2" cleans to
        /// BUYFROMADDRESS2 and finds no property.
        /// </summary>
        public string buyFromAdress2 { get; set; }
        public string buyFromCity { get; set; }
        public string buyFromCounty { get; set; }
        public string buyFromPostCode { get; set; }
        public string buyFromContactNo { get; set; }
        public string buyFromContact { get; set; }
        /// <summary>
        /// Dates here and in the other date properties are plain strings, so no parsing or format
        /// check happens when they are set.
        /// </summary>
        public string documentDate { get; set; }
        public string postingDate { get; set; }
        public string dueDate { get; set; }
        public string vendorInvoiceNo { get; set; }
        public string purchaseCode { get; set; }
        public int noOfArchivedVersions { get; set; }
        public string postingDescription { get; set; }
        public string orderDate { get; set; }
        public string quoteNo { get; set; }
        public string vendorOrderNo { get; set; }
        public string vendorShipmentNo { get; set; }
        public string orderAddressCode { get; set; }
        public string responsibilityCenter { get; set; }
        public string assignedUserID { get; set; }
        public string status { get; set; }
        public string jobQueueStatus { get; set; }
        public string currencyCode { get; set; }
        public string expectedReceiptDate { get; set; }
        public string paymentTermsCode { get; set; }
        public string transactionType { get; set; }
        public string shortcutDimension1Code { get; set; }
        public string shortcutDimension2Code { get; set; }
        public decimal paymentDiscountPercent { get; set; }
        public string pmtDiscountDate { get; set; }
        public bool taxLiable { get; set; }
        public string taxAreaCode { get; set; }
        public string taxExemptionNo { get; set; }
        public string provincialTaxAreaCode { get; set; }
        public string shipmentMethodCode { get; set; }
        public string paymentReference { get; set; }
        public string creditorNo { get; set; }
        public string onHold { get; set; }
        public string inboundWhseHandlingTime { get; set; }
        public string leadTimeCalculation { get; set; }
        public string requestedReceiptDate { get; set; }
        public string promisedReceiptDate { get; set; }
        public string locationCode { get; set; }
        public string sellToCustomerNumber { get; set; }
        public string shipToCode { get; set; }
        public string shipToName { get; set; }
        public string shipToAddress { get; set; }
        public string shipToAddress2 { get; set; }
        public string shipToCity { get; set; }
        public string shipToCounty { get; set; }
        public string shipToPostCode { get; set; }
        public string shipToCountryRegionCode { get; set; }
        public string shipToContact { get; set; }
        public string shipToUPSZone { get; set; }
        public string payToName { get; set; }
        public string payToAddress { get; set; }
        public string payToAddress2 { get; set; }
        public string payToCity { get; set; }
        public string payToCountry { get; set; }
        public string payToPostCode { get; set; }
        public string payToContactNo { get; set; }
        public string payToContact { get; set; }
        public string transactionSpecification { get; set; }
        public string transportMethod { get; set; }
        public string entryPoint { get; set; }
        public string area { get; set; }
        public decimal prepaymentPercent { get; set; }
        public bool compressPrepayment { get; set; }
        public string prepmtPaymentTermsCode { get; set; }
        public string prepaymentDueDate { get; set; }
        public decimal prepmtPaymentDiscountPercent { get; set; }
        public string prepmtPaymentDiscountDate { get; set; }
        public string vendorCrMemoNo { get; set; }
        public bool prepmtIncludeTax { get; set; }
        public string fiscalInvoiceNumberPAC { get; set; }
        public string IRS1099Code { get; set; }
        /// <summary>
        /// Differs from steTransactionId only by letter case. FindType tells the two apart because
        /// GetProperty matches case-sensitively, but GetCustomizedFieldName upper-cases both sides
        /// and returns whichever one GetProperties lists first.
        /// </summary>
        public string STETransactionId { get; set; }
        public bool closed { get; set; }
        public bool Cancelled { get; set; }
        public bool Corrective { get; set; }
        /// <summary>
        /// Same case-only pairing as with correction further down; a mapped external name can
        /// resolve to either of the two.
        /// </summary>
        public bool Correction { get; set; }
        public string yourReference { get; set; }
        public bool comment { get; set; }
        public int noPrinted { get; set; }
        public string appliesToDocType { get; set; }
        public string appliesToDocNo { get; set; }
        public string balAccountNo { get; set; }
        public decimal amount { get; set; }
        /// <summary>
        /// Shares its upper-cased name with amountIncludingVAT, so "Amount_Including_VAT" maps to
        /// whichever of the pair GetProperties yields first.
        /// </summary>
        public decimal amountIncludingVat { get; set; }
        public string vatRegistrationNo { get; set; }
        public string reasonCode { get; set; }
        public string genBusPostingGroup { get; set; }
        public string vatCountryRegionCode { get; set; }
        public string balAccountType { get; set; }
        public string paymentMethodCode { get; set; }
        public string preAssignedNoSeries { get; set; }
        public string noSeries { get; set; }
        public string orderNoSeries { get; set; }
        public string preAssignedNo { get; set; }
        public string userId { get; set; }
        public string sourceCode { get; set; }
        public string vatBusPostingGroup { get; set; }
        public decimal vatBaseDiscountPer { get; set; }
        public string prepaymentNoSeries { get; set; }
        public string orderNo { get; set; }
        public bool prepaymentInvoice { get; set; }
        public string prepaymentOrderNo { get; set; }
        public decimal remainingAmount { get; set; }
        public int vendorLedgerEntryNo { get; set; }
        public decimal invoiceDiscountAmount { get; set; }
        public string campaignNo { get; set; }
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
        public string TRCStatus { get; set; }
        public string ShipToType { get; set; }
        public bool receive { get; set; }
        public bool invoice { get; set; }
        public bool correction { get; set; }
        public string receivingNo { get; set; }
        public string postingNo { get; set; }
        public string vendorPostingGroup { get; set; }
        public decimal currencyFactor { get; set; }
        public bool pricesIncludingVAT { get; set; }
        public bool recalculateInvoiceDisc { get; set; }
        public bool printPostedDocuments { get; set; }
        public decimal amountIncludingVAT { get; set; }
        public string lastReceivingNo { get; set; }
        public string lastPostingNo { get; set; }
        public string postingNoSeries { get; set; }
        public string receivingNoSeries { get; set; }
        public string appliesToId { get; set; }
        public decimal invoiceDiscountValue { get; set; }
        public string invoiceDiscountCalculation { get; set; }
        public bool sendIcDocument { get; set; }
        public string icStatus { get; set; }
        public string buyFromIcPartnerCode { get; set; }
        public string payToIcPartnerCode { get; set; }
        public string icDirection { get; set; }
        public string prepaymentNo { get; set; }
        public string lastPrepaymentNo { get; set; }
        public string prepmtCrMemoNo { get; set; }
        public string lastprepmtCrMemoNo { get; set; }
        public string prepmtCrMemoNoSeries { get; set; }
        public string prepmtPostingDescription { get; set; }
        /// <summary>
        /// FindType reports "Guid" for this and for id.
        /// </summary>
        public Guid jobQueueEntryID { get; set; }
        public int incomingDocumentEntryNo { get; set; }
        public decimal aRcdNotInvExVATLCY { get; set; }
        public decimal amtRcdNotInvoicedLCY { get; set; }
        public int dimensionSetId { get; set; }
        public int docNoOccurrence { get; set; }
        public bool completelyReceived { get; set; }
        public int postingFromWhseRef { get; set; }
        public string locationFilter { get; set; }
        public string dateFilter { get; set; }
        public string vendorAuthorizationNo { get; set; }
        public string returnShipmentNo { get; set; }
        public string returnShipmentNoSeries { get; set; }
        public bool ship { get; set; }
        public string lastReturnShipmentNo { get; set; }
        public Guid id { get; set; }
        public int pendingApprovals { get; set; }
        public string steTransactionId { get; set; }

        public string FindType(string name)
        {
            // Default when no public property has this exact name. It is lower-case, while a found
            // string property yields "String", so callers comparing the result must allow for both
            // spellings.
            string type = "string";
            // GetProperty searches public properties with a case-sensitive match; a null name
            // throws ArgumentNullException.
            var propertyValueType = this.GetType().GetProperty(name);
            if (propertyValueType != null)
            {
                // The CLR short name, such as "String", "Int32", "Decimal", "Boolean" or "Guid"
                // for the properties of this class.
                type = propertyValueType.PropertyType.Name;
            }
            return type;
        }
        /// <summary>
        /// Maps an external field name to a property name on this class. It drops underscores,
        /// compares case-insensitively, and turns a trailing "No" into "Number", falling back to the
        /// name with "No" kept when the "Number" form matches nothing. For example,
        /// "Buy_from_Vendor_No" becomes "BUYFROMVENDORNUMBER" and matches buyFromVendorNumber. It
        /// returns false and sets customFieldName to null when nothing matches. A null name throws
        /// on Replace.
        /// </summary>
        public bool GetCustomizedFieldName(string name,out string customFieldName)
        {
            customFieldName = string.Empty;
            // Underscores are removed and letters upper-cased so the name can be compared with
            // property names upper-cased the same way; "Posting_Date" becomes POSTINGDATE.
            string tempFieldName = name.Replace("_", string.Empty).ToUpper();
            // Keeps the cleaned name from before any No-to-Number rewrite, for the second search.
            string cleanedFieldName = tempFieldName;
            PropertyInfo[] properties = this.GetType().GetProperties();
            // The test runs on the raw upper-cased name; the raw and cleaned names end alike
            // unless the raw one ends in an underscore, as "Doc_No_" does, which then skips the
            // rewrite.
            if (name.ToUpper().EndsWith("NO"))
            {
                // Any name ending in those two letters is rewritten, whether or not they form a
                // separate word; the second search covers names where the rewritten form finds
                // nothing.
                tempFieldName = tempFieldName.Substring(0, tempFieldName.Length - 2) + "NUMBER";
            }
            // Ordinal comparison of upper-cased text; when two properties differ only by case,
            // FirstOrDefault keeps the first one GetProperties yields.
            customFieldName = (from e in properties where e.Name.ToUpper() == tempFieldName select e.Name).FirstOrDefault();
            if (string.IsNullOrEmpty(customFieldName))
            {
                // Example: "Pre_Assigned_No" first becomes PREASSIGNEDNUMBER, which matches
                // nothing, then the cleaned PREASSIGNEDNO finds preAssignedNo; "Vendor_Invoice_No"
                // reaches vendorInvoiceNo the same way.
                customFieldName = (from e in properties where e.Name.ToUpper() == cleanedFieldName select e.Name).FirstOrDefault();
            }
            // Both a null from FirstOrDefault and an empty string count as no match.
            return !string.IsNullOrEmpty(customFieldName);
        }
    }
}
