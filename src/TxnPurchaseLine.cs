/*
 * Holds one purchase document line as flat public properties and maps OData-style field names onto
 * them by reflection. FindFieldFromODataToAPI strips underscores, upper-cases the name, applies at
 * most one rewrite rule and looks for a property with the same upper-cased name. FindFieldType
 * then gives a property's CLR type name by its exact, case-sensitive name, which is the form the
 * mapper returns. Unlike GetCustomizedFieldName on the header type, the mapper tries a single
 * candidate with no second search, and adds cases for one underscored property and for names with
 * a TRCUDF prefix.
 */
namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Auto-properties with no validation; dates such as expectedReceiptDate and orderDate are
    /// strings and quantities and amounts are decimals, so nothing is converted on assignment.
    /// </summary>
    public class TxnPurchaseLine
    {
            public string documentType { get; set; }
            /// <summary>
            /// Properties ending in Number are the targets of external names ending in No:
            /// "Document_No" cleans to DOCUMENTNO, becomes DOCUMENTNUMBER and matches here.
            /// </summary>
            public string documentNumber { get; set; }
            public int lineNumber { get; set; }
            public string type { get; set; }
            public string number { get; set; }
            public string locationCode { get; set; }
            public string postingGroup { get; set; }
            public string expectedReceiptDate { get; set; }
            public string description { get; set; }
            public string description2 { get; set; }
            public string unitOfMeasure { get; set; }
            public decimal quantity { get; set; }
            public decimal outstandingQuantity { get; set; }
            public decimal qtyToInvoice { get; set; }
            public decimal qtyToReceive { get; set; }
            public decimal directUnitCost { get; set; }
            public decimal unitCostLcy { get; set; }
            public decimal vatPercent { get; set; }
            public decimal lineDiscountPercent { get; set; }
            public decimal lineDiscountAmount { get; set; }
            public decimal amount { get; set; }
            public decimal amountIncludingVat { get; set; }
            public decimal unitPriceLcy { get; set; }
            public bool allowInvoiceDisc { get; set; }
            public decimal grossWeight { get; set; }
            public decimal netWeight { get; set; }
            public decimal unitsPerParcel { get; set; }
            public decimal unitVolume { get; set; }
            /// <summary>
            /// Names without a No ending need only underscore removal: "Appl_to_Item_Entry" becomes
            /// APPLTOITEMENTRY and matches directly.
            /// </summary>
            public int applToItemEntry { get; set; }
            public string shortcutDimension1Code { get; set; }
            public string shortcutDimension2Code { get; set; }
            public string jobNumber { get; set; }
            public decimal indirectCostPercent { get; set; }
            public bool recalculateInvoiceDisc { get; set; }
            public decimal outstandingAmount { get; set; }
            public decimal qtyRcdNotInvoiced { get; set; }
            public decimal amtRcdNotInvoiced { get; set; }
            public decimal quantityReceived { get; set; }
            public decimal quantityInvoiced { get; set; }
            public string receiptNumber { get; set; }
            public int receiptLineNumber { get; set; }
            public decimal profitPercent { get; set; }
            public string payToVendorNumber { get; set; }
            public decimal invDiscountAmount { get; set; }
            public string vendorItemNumber { get; set; }
            public string salesOrderNumber { get; set; }
            public int salesOrderLineNumber { get; set; }
            public bool dropShipment { get; set; }
            public string genBusPostingGroup { get; set; }
            public string genProdPostingGroup { get; set; }
            public string vatCalculationType { get; set; }
            public string transactionType { get; set; }
            public string transportMethod { get; set; }
            public int attachedToLineNumber { get; set; }
            public string entryPoint { get; set; }
            public string area { get; set; }
            public string transactionSpecification { get; set; }
            public string taxAreaCode { get; set; }
            public bool taxLiable { get; set; }
            public string taxGroupCode { get; set; }
            public bool useTax { get; set; }
            public string vatBusPostingGroup { get; set; }
            public string vatProdPostingGroup { get; set; }
            public string currencyCode { get; set; }
            public decimal outstandingAmountLcy { get; set; }
            /// <summary>
            /// Letter case in the external name does not matter, since both sides are upper-cased:
            /// "Amt_Rcd_Not_Invoiced_LCY" matches this property.
            /// </summary>
            public decimal amtRcdNotInvoicedLcy { get; set; }
            public decimal reservedQuantity { get; set; }
            public string blanketOrderNumber { get; set; }
            public int blanketOrderLineNumber { get; set; }
            public decimal vatBaseAmount { get; set; }
            public decimal unitCost { get; set; }
            public bool systemCreatedEntry { get; set; }
            public decimal lineAmount { get; set; }
            public decimal vatDifference { get; set; }
            public decimal invDiscAmountToInvoice { get; set; }
            public string vatIdentifier { get; set; }
            public string icPartnerRefType { get; set; }
            public string icPartnerReference { get; set; }
            public decimal prepaymentPercent { get; set; }
            public decimal prepmtLineAmount { get; set; }
            public decimal prepmtAmtInv { get; set; }
            public decimal prepmtAmtInclVat { get; set; }
            public decimal prepmtAmount { get; set; }
            public decimal prepmtVatBaseAmt { get; set; }
            public decimal prepaymentVatPercent { get; set; }
            public string prepmtVatCalcType { get; set; }
            public string prepaymentVatIdentifier { get; set; }
            public string prepaymentTaxAreaCode { get; set; }
            public bool prepaymentTaxLiable { get; set; }
            public string prepaymentTaxGroupCode { get; set; }
            public decimal prepmtAmtToDeduct { get; set; }
            public decimal prepmtAmtDeducted { get; set; }
            public bool prepaymentLine { get; set; }
            public decimal prepmtAmountInvInclVat { get; set; }
            public decimal prepmtAmountInvLcy { get; set; }
            public string icPartnerCode { get; set; }
            public decimal prepmtVatAmountInvLcy { get; set; }
            public decimal prepaymentVatDifference { get; set; }
            public decimal prepmtVatDiffToDeduct { get; set; }
            public decimal prepmtVatDiffDeducted { get; set; }
            public decimal outstandingAmtExVatLcy { get; set; }
            public decimal aRcdNotInvExVatLcy { get; set; }
            public int dimensionSetId { get; set; }
            public string jobTaskNumber { get; set; }
            public string jobLineType { get; set; }
            public decimal jobUnitPrice { get; set; }
            public decimal jobTotalPrice { get; set; }
            public decimal jobLineAmount { get; set; }
            public decimal jobLineDiscountAmount { get; set; }
            public decimal jobLineDiscountPercent { get; set; }
            public decimal jobUnitPriceLcy { get; set; }
            public decimal jobTotalPriceLcy { get; set; }
            public decimal jobLineAmountLcy { get; set; }
            public decimal jobLineDiscAmountLcy { get; set; }
            public decimal jobCurrencyFactor { get; set; }
            public string jobCurrencyCode { get; set; }
            public int jobPlanningLineNumber { get; set; }
            public decimal jobRemainingQty { get; set; }
            public decimal jobRemainingQtyBase { get; set; }
            public string deferralCode { get; set; }
            public string returnsDeferralStartDate { get; set; }
            public string prodOrderNumber { get; set; }
            public string variantCode { get; set; }
            public string binCode { get; set; }
            public decimal qtyPerUnitOfMeasure { get; set; }
            public string unitOfMeasureCode { get; set; }
            public decimal quantityBase { get; set; }
            public decimal outstandingQtyBase { get; set; }
            public decimal qtyToInvoiceBase { get; set; }
            public decimal qtyToReceiveBase { get; set; }
            public decimal qtyRcdNotInvoicedBase { get; set; }
            public decimal qtyReceivedBase { get; set; }
            public decimal qtyInvoicedBase { get; set; }
            public decimal reservedQtyBase { get; set; }
            public string faPostingDate { get; set; }
            public string faPostingType { get; set; }
            public string depreciationBookCode { get; set; }
            public decimal salvageValue { get; set; }
            public bool deprUntilFaPostingDate { get; set; }
            public bool deprAcquisitionCost { get; set; }
            public string maintenanceCode { get; set; }
            public string insuranceNumber { get; set; }
            public string budgetedFaNumber { get; set; }
            public string duplicateInDepreciationBook { get; set; }
            public bool useDuplicationList { get; set; }

            public string responsibilityCenter { get; set; }
            /// <summary>
            /// Reached from "Cross_Reference_No", which becomes CROSSREFERENCENUMBER.
            /// </summary>
            public string crossReferenceNumber { get; set; }
            /// <summary>
            /// The only property whose name keeps underscores. The general No rule would turn
            /// "Item_Reference_No" into ITEMREFERENCENUMBER, which no property has, so the mapper
            /// special-cases this name to ITEM_REFERENCE_NO, equal to this property's upper-cased
            /// name.
            /// </summary>
            public string Item_Reference_No { get; set; }
            public string itemCategoryCode { get; set; }
            public bool nonstock { get; set; }
            public string purchasingCode { get; set; }
            public bool specialOrder { get; set; }
            public string specialOrderSalesNumber { get; set; }
            public int specialOrderSalesLineNumber { get; set; }
            public decimal whseOutstandingQtyBase { get; set; }
            public bool completelyReceived { get; set; }
            public string requestedReceiptDate { get; set; }
            public string promisedReceiptDate { get; set; }
            public string leadTimeCalculation { get; set; }
            public string inboundWhseHandlingTime { get; set; }
            public string plannedReceiptDate { get; set; }
            public string orderDate { get; set; }
            public bool allowItemChargeAssignment { get; set; }
            public decimal qtyToAssign { get; set; }
            public decimal qtyAssigned { get; set; }
            public decimal returnQtyToShip { get; set; }
            public decimal returnQtyToShipBase { get; set; }
            public decimal returnQtyShippedNotInvd { get; set; }
            public decimal retQtyShpdNotInvdBase { get; set; }
            public decimal returnShpdNotInvd { get; set; }
            public decimal returnShpdNotInvdLcy { get; set; }
            public decimal returnQtyShipped { get; set; }
            public decimal returnQtyShippedBase { get; set; }
            public string returnShipmentNumber { get; set; }
            public int returnShipmentLineNumber { get; set; }
            public string returnReasonCode { get; set; }
            public string subtype { get; set; }
            public string routingNumber { get; set; }
            public string operationNumber { get; set; }
            public string workCenterNumber { get; set; }
            public bool finished { get; set; }
            public int prodOrderLineNumber { get; set; }
            public decimal overheadRate { get; set; }
            public bool mpsOrder { get; set; }
            public string planningFlexibility { get; set; }
            public string safetyLeadTime { get; set; }
            public int routingReferenceNumber { get; set; }
            /// <summary>
            /// Reached from names with a TRC prefix: "TRCUDF1" has its first three letters cut to
            /// give UDF1. A plain "UDF1" also matches directly, as no rule touches it.
            /// </summary>
            public string UDF1 { get; set; }
            public string UDF2 { get; set; }
            public string UDF3 { get; set; }
            public string UDF4 { get; set; }
            public string UDF5 { get; set; }
            /// <summary>
            /// Keeps its TRC prefix, since only names starting with TRCUDF lose it:
            /// "TRC_Item_Status" cleans to TRCITEMSTATUS and matches here.
            /// </summary>
            public string TRCItemStatus { get; set; }
            /// <summary>
            /// FindFieldType reports "Int32" for this int property, as for the other int fields.
            /// </summary>
            public int TRCQtyStatus { get; set; }

            public string FindFieldType(string sField)
            {
                // Default when no public property has this exact name; a found string property
                // gives "String" instead, so callers comparing the result must allow for both
                // spellings.
                string type = "string";
                // Case-sensitive lookup among public properties; a null name throws
                // ArgumentNullException.
                var propertyValueType = this.GetType().GetProperty(sField);
                if (propertyValueType != null)
                {
                    // The CLR short name, for example "Decimal" for quantity or "Boolean" for
                    // dropShipment.
                    type = propertyValueType.PropertyType.Name;
                }
                return type;
            }

            public bool FindFieldFromODataToAPI(string sODataField,out string sAPIField)
            {
                sAPIField = string.Empty;
                // Underscore removal and upper-casing come before any rule, so "Qty_to_Receive"
                // becomes QTYTORECEIVE and matches qtyToReceive. A null name throws here.
                string sCleanedODataField = sODataField.Replace("_", string.Empty).ToUpper();

                PropertyInfo[] properties = this.GetType().GetProperties();
                // Compared on the raw name with underscores, so only the underscored spelling, in
                // any letter case, takes this branch; "ItemReferenceNo" instead falls to the No
                // rule and becomes ITEMREFERENCENUMBER. This check has to come first because the
                // name also ends in NO.
                if (sODataField.ToUpper() == "Item_Reference_No".ToUpper())
                {
                    sCleanedODataField = "Item_Reference_No".ToUpper();
                }
                else if(sODataField.ToUpper().EndsWith("NO"))
                {
                    // Example: "Receipt_Line_No" cleans to RECEIPTLINENO, then becomes
                    // RECEIPTLINENUMBER and matches receiptLineNumber.
                    sCleanedODataField = sCleanedODataField.Substring(0, sCleanedODataField.Length - 2) + "NUMBER";
                }
                else if(sODataField.ToUpper().StartsWith("TRCUDF"))
                {
                    // Drops the first three letters of the cleaned name: TRCUDF3 becomes UDF3. The
                    // raw name's first six characters hold no underscore, so the cleaned name
                    // starts with the same prefix.
                    sCleanedODataField = sCleanedODataField.Substring(3, sCleanedODataField.Length - 3);
                }
                // Compares against every public property upper-cased; FirstOrDefault yields null
                // when none matches, leaving sAPIField null.
                sAPIField = (from prop in properties where prop.Name.ToUpper() == sCleanedODataField select prop.Name).FirstOrDefault();
                // False for both null and empty, so a caller gets false exactly when sAPIField
                // holds no property name.
                return !string.IsNullOrEmpty(sAPIField);
            }
    }
}
