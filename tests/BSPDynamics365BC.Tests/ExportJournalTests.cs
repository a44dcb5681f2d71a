using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// Exports of 180 return receipts, 947 item journals and reclassifications and 832 item catalogs
    /// through the example host; the checks read the ERP stand-in's records.
    /// </summary>
    public class ExportJournalTests : IClassFixture<ErpFixture>
    {
        private static readonly (string, string)[] CatalogCounter = { ("NextCatalogEntryNo.NEXTDOCUMENTNUMBER", "9501"), ("NextCatalogEntryNo.NEXTDOCNUMPREFIX", "VI-") };

        /// <summary>
        /// IClassFixture gives every test in this class the same server, so records persist between
        /// tests; each test therefore uses its own return order number, batch name or vendor item
        /// number.
        /// </summary>
        private readonly ErpFixture _erp;

        public ExportJournalTests(ErpFixture erp)
        {
            _erp = erp;
        }

        [Fact]
        public void ReturnReceiptAndCreditMemoArePostedFromTheReceivedQuantities()
        {
            XElement xResponse = Export("Sales Return Receipt", "<Order><number>SR9501</number><sellToCustomerNumber>C20000</sellToCustomerNumber>" +
                "<Item><number>1200</number><lineNumber>10000</lineNumber><returnQtyToReceive>4</returnQtyToReceive></Item>" +
                "<Item><number>1100</number><lineNumber>20000</lineNumber><returnQtyToReceive>2</returnQtyToReceive></Item></Order>",
                ("UpdatedReleaseSalesOrder", "true"), ("PostReturnToCreditMemo", "true"));

            // Both keys come from Info statuses, so the call fails if either the receipt or the
            // credit memo posting produced no Info status.
            string sReceipt = Key(xResponse, "Posted Return Receipt"), sCreditMemo = Key(xResponse, "Posted Sales Credit Memo");
            Assert.Single(Records("PostedReturnReceipt", r => (string)r["No"] == sReceipt && (string)r["Return_Order_No"] == "SR9501"));
            // The lines carry no lot, so each ledger string has two spaces between item and
            // quantity.
            Assert.Equal(new[] { "1200  4 MAIN", "1100  2 MAIN" }, Ledger(sReceipt));
            Assert.Equal(new[] { "4", "2" }, Records("PRIVARASalesDocumentLines", r => (string)r["documentNumber"] == "SR9501").Select(r => D(r["returnQtyReceived"])));
            // The credit memo lines below amount to 40 + 50 = 90, and the total including VAT is
            // 108.
            Assert.Equal("108", D(Records("PRIVARAPostedCreditMemo", r => (string)r["number"] == sCreditMemo && (string)r["returnOrderNumber"] == "SR9501").Single()["amountIncludingVAT"]));
            Assert.Equal(new[] { "1200 4 40", "1100 2 50" }, Records("PRIVARAPostedCreditMemoLine", r => (string)r["documentNumber"] == sCreditMemo)
                .Select(r => r["number"] + " " + D(r["quantity"]) + " " + D(r["amount"])));
        }

        [Fact]
        public void ReturnQuantityOverWhatIsOpenIsRejectedAndTheUpdatedLinesAreRestored()
        {
            XElement xResponse = Export("Sales Return Receipt", "<Order><number>SR9502</number><sellToCustomerNumber>C20000</sellToCustomerNumber>" +
                "<Item><number>1000</number><lineNumber>10000</lineNumber><returnQtyToReceive>2</returnQtyToReceive></Item>" +
                "<Item><number>1200</number><lineNumber>20000</lineNumber><returnQtyToReceive>2</returnQtyToReceive></Item></Order>");

            Assert.Equal("Line '20000' Item '1200' is already fully received.", Error(xResponse));
            Assert.Equal(new[] { "0", "0" }, Records("PRIVARASalesDocumentLines", r => (string)r["documentNumber"] == "SR9502").Select(r => D(r["returnQtyToReceive"])));
            Assert.Empty(Records("PostedReturnReceipt", r => (string)r["Return_Order_No"] == "SR9502"));
        }

        [Fact]
        public void ItemJournalIsPostedIntoItemLedgerEntriesWithItsLots()
        {
            XElement xResponse = Export("Item Journal", "<ItemJournal><Journal_Batch_Name>ADJ9501</Journal_Batch_Name>" +
                "<Item><Item_No>1000</Item_No><Location_Code>MAIN</Location_Code><Quantity>5</Quantity>" +
                "<Lot><itemNo>1000</itemNo><lotNo>BAG-9501</lotNo><quantity>3</quantity></Lot><Lot><itemNo>1000</itemNo><lotNo>BAG-9502</lotNo><quantity>2</quantity></Lot></Item>" +
                "<Item><Item_No>1200</Item_No><Location_Code>MAIN</Location_Code><Quantity>-2</Quantity></Item></ItemJournal>", ("PostItemJournal", "true"));

            // Item 1000's quantity of 5 is split over its two lots as 3 + 2, and each lot gets its
            // own ledger entry; item 1200 has no lot and posts a single -2 entry.
            Assert.Equal(new[] { "1000 BAG-9501 3 MAIN", "1000 BAG-9502 2 MAIN", "1200  -2 MAIN" }, Ledger(Key(xResponse, "Item Journal")));
            // Posting the journal removes its lines and their lot assignments from the batch.
            Assert.Empty(Records("PRIVARAItemJournalLine", r => (string)r["Journal_Batch_Name"] == "ADJ9501"));
            Assert.Empty(Records("PRIVARAAssginLotSerial", r => (string)r["sourceBatchName"] == "ADJ9501"));
        }

        [Fact]
        public void ItemJournalIntoABatchOfAnotherTemplateTypeIsRejected()
        {
            XElement xResponse = Export("Item Journal", "<ItemJournal><Journal_Batch_Name>ADJ9502</Journal_Batch_Name>" +
                "<Item><Item_No>1000</Item_No><Location_Code>MAIN</Location_Code><Quantity>1</Quantity></Item></ItemJournal>", ("PostItemJournal", "true"));

            Assert.Equal("Batch Name: ADJ9502 does not exist.", Error(xResponse));
            // The filter narrows to item 1000, so the reclassification line for item 1100 that
            // shares this batch does not affect the check.
            Assert.Empty(Records("PRIVARAItemJournalLine", r => (string)r["Journal_Batch_Name"] == "ADJ9502" && (string)r["Item_No"] == "1000"));
        }

        [Fact]
        public void ItemJournalWithAnUnknownItemRollsBackTheLinesCreated()
        {
            XElement xResponse = Export("Item Journal", "<ItemJournal><Journal_Batch_Name>ADJ9503</Journal_Batch_Name>" +
                "<Item><Item_No>1000</Item_No><Location_Code>MAIN</Location_Code><Quantity>1</Quantity></Item>" +
                "<Item><Item_No>9599</Item_No><Location_Code>MAIN</Location_Code><Quantity>1</Quantity></Item></ItemJournal>", ("PostItemJournal", "true"));

            Assert.Contains("The Item does not exist. Identification fields and values: No.='9599'", Error(xResponse));
            // The line for item 1000, written before item 9599 failed, is deleted again.
            Assert.Empty(Records("PRIVARAItemJournalLine", r => (string)r["Journal_Batch_Name"] == "ADJ9503"));
        }

        [Fact]
        public void ItemJournalRollbackKeepsTheLinesOfTheSameDocumentThatItDidNotCreate()
        {
            // Without PostItemJournal the lines stay in the batch, so the check below can see
            // which ones the rollback left.
            XElement xResponse = Export("Item Journal", "<ItemJournal><Journal_Batch_Name>ADJ9505</Journal_Batch_Name>" +
                "<Item><Item_No>1000</Item_No><Location_Code>MAIN</Location_Code><Quantity>1</Quantity></Item>" +
                "<Item><Item_No>9599</Item_No><Location_Code>MAIN</Location_Code><Quantity>1</Quantity></Item></ItemJournal>");

            Assert.Contains("No.='9599'", Error(xResponse));
            Assert.Equal(new[] { "10000 IJ-9505" }, Records("PRIVARAItemJournalLine", r => (string)r["Journal_Batch_Name"] == "ADJ9505").Select(r => r["Line_No"] + " " + r["Document_No"]));
        }

        [Fact]
        public void ReclassificationIsPostedFromTheOldLocationAndLotToTheNewOnes()
        {
            XElement xResponse = Export("Item Reclassification", "<ItemReclassification><Journal_Batch_Name>ADJ9502</Journal_Batch_Name>" +
                "<Item><Item_No>1100</Item_No><Location_Code>MAIN</Location_Code><New_Location_Code>EAST</New_Location_Code><Quantity>3</Quantity>" +
                "<Lot><itemNo>1100</itemNo><lotNo>LAN-0042</lotNo><newLotNo>LAN-9502</newLotNo><quantity>3</quantity></Lot></Item></ItemReclassification>",
                ("PostItemReclassificationJournal", "true"));

            // A reclassification posts two entries: -3 out of MAIN under the old lot and +3 into
            // EAST under the new lot.
            Assert.Equal(new[] { "1100 LAN-0042 -3 MAIN", "1100 LAN-9502 3 EAST" }, Ledger(Key(xResponse, "Item Reclassification")));
            Assert.Empty(Records("PRIVARAItemJournalLine", r => (string)r["Journal_Batch_Name"] == "ADJ9502"));
        }

        [Fact]
        public void ReclassificationNotConfiguredToPostLeavesTheLineWithItsLotAndWarns()
        {
            XElement xResponse = Export("Item Reclassification", "<ItemReclassification><Journal_Batch_Name>ADJ9504</Journal_Batch_Name>" +
                "<Item><Item_No>1000</Item_No><Location_Code>MAIN</Location_Code><New_Location_Code>EAST</New_Location_Code><Quantity>2</Quantity>" +
                "<Lot><itemNo>1000</itemNo><lotNo>BAG-7</lotNo><quantity>2</quantity></Lot></Item></ItemReclassification>");

            string sDocumentNo = Key(xResponse, "Item Reclassification");
            // Single fails if there is no Warning status or more than one.
            XElement xWarning = xResponse.Elements("ResponseStatus").Single(s => (string)s.Attribute("StatusSeverity") == "Warning");
            Assert.Equal("Item Reclassification Line has been created but not posted.", (string)xWarning.Attribute("StatusMessage"));
            Assert.Equal(sDocumentNo, (string)xWarning.Attribute("TransactionKey"));
            JObject jLine = Records("PRIVARAItemJournalLine", r => (string)r["Journal_Batch_Name"] == "ADJ9504").Single();
            Assert.Equal(new[] { sDocumentNo, "Transfer", "EAST" }, new[] { (string)jLine["Document_No"], (string)jLine["Entry_Type"], (string)jLine["New_Location_Code"] });
            // The input gives no newLotNo, and the stored assignment repeats BAG-7 as the new lot;
            // its quantity is stored as -2 against the 2 in the input.
            Assert.Equal("BAG-7 BAG-7 -2", string.Join("|", Records("PRIVARAAssginLotSerial", r => (string)r["sourceBatchName"] == "ADJ9504")
                .Select(r => r["lotNo"] + " " + r["newLotNo"] + " " + D(r["quantity"]))));
            // The line was not posted, so no ledger entries exist under its document number.
            Assert.Empty(Ledger(sDocumentNo));
        }

        [Fact]
        public void ItemCatalogWritesCatalogItemsItemsCommentsPricesAndLineDiscounts()
        {
            // VI-9553 becomes a new catalog item. VI-9551 is matched to the existing item 1100,
            // whose card, prices and discounts are updated.
            XElement xResponse = Export("Item Catalog", "<ItemCatalog>" +
                "<Item><Vendor_No>V100</Vendor_No><Vendor_Item_No>VI-9553</Vendor_Item_No><Description>Trail Stove</Description><Unit_Price>45</Unit_Price>" +
                "<Comment><Comment>New in the spring range</Comment></Comment></Item>" +
                "<Item><Vendor_No>V100</Vendor_No><Vendor_Item_No>VI-9551</Vendor_Item_No><Unit_Price>27</Unit_Price><Negotiated_Cost>13</Negotiated_Cost><Gross_Weight>0.6</Gross_Weight>" +
                "<Comment><Comment>Brighter bulb</Comment></Comment><PurchasePrice><Direct_Unit_Cost>13</Direct_Unit_Cost></PurchasePrice>" +
                "<PurchaseLineDiscount><Minimum_Quantity>10</Minimum_Quantity><Line_Discount_Percent>5</Line_Discount_Percent></PurchaseLineDiscount></Item></ItemCatalog>",
                CatalogCounter.Append(("UpdateCatalogComments", "true")).ToArray());

            string sEntryNo = Key(xResponse, "Item Catalog");
            // Only the configured prefix "VI-" and the leading digits of 9501 are checked, so the
            // exact counter value is left open.
            Assert.StartsWith("VI-95", sEntryNo);
            Assert.Equal("Trail Stove 45", string.Join("|", Records("CatalogItemCard", r => (string)r["Entry_No"] == sEntryNo && (string)r["Vendor_Item_No"] == "VI-9553")
                .Select(r => r["Description"] + " " + D(r["Unit_Price"]))));
            // The comment of the new catalog entry is filed under "Nonstock Item" with the entry
            // number. The comment of the matched item is filed under "Item" with item number 1100.
            Assert.Equal(new[] { "Nonstock Item New in the spring range", "Item Brighter bulb" }, Records("CommentSheet", r => (string)r["No"] == sEntryNo || (string)r["No"] == "1100")
                .Select(r => r["Table_Name"] + " " + r["Comment"]));
            JObject jItem = Records("ItemCard", r => (string)r["No"] == "1100").Single();
            // Negotiated_Cost 13 lands in Last_Direct_Cost; D prints 0.6 without trailing zeros.
            Assert.Equal(new[] { "27", "13", "0.6" }, new[] { D(jItem["Unit_Price"]), D(jItem["Last_Direct_Cost"]), D(jItem["Gross_Weight"]) });
            // The PurchasePrice element names no vendor, and the price is stored under the item's
            // vendor V100 with minimum quantity 0.
            Assert.Equal("V100 0 13", string.Join("|", Records("PurchasePrices", r => (string)r["Item_No"] == "1100").Select(r => r["Vendor_No"] + " " + D(r["Minimum_Quantity"]) + " " + D(r["Direct_Unit_Cost"]))));
            Assert.Equal("V100 10 5", string.Join("|", Records("PurchaseLineDiscounts", r => (string)r["Item_No"] == "1100").Select(r => r["Vendor_No"] + " " + D(r["Minimum_Quantity"]) + " " + D(r["Line_Discount_Percent"]))));
        }

        [Fact]
        public void ItemCatalogPriceOfAnUnknownVendorWarnsAndTheOtherGroupsAreWritten()
        {
            XElement xResponse = Export("Item Catalog", "<ItemCatalog><Item><Vendor_No>V100</Vendor_No><Vendor_Item_No>VI-9552</Vendor_Item_No><Unit_Price>11</Unit_Price>" +
                "<PurchasePrice><Vendor_No>V9599</Vendor_No><Direct_Unit_Cost>4.5</Direct_Unit_Cost></PurchasePrice></Item></ItemCatalog>", CatalogCounter);

            // The failed price group turns into a Warning status; the whole export still reports
            // Successful.
            Assert.Equal("Successful", (string)xResponse.Attribute("Status"));
            string sWarning = (string)xResponse.Elements("ResponseStatus").Single(s => (string)s.Attribute("StatusSeverity") == "Warning").Attribute("StatusMessage");
            Assert.StartsWith("Fail to update/create purchase prices: ", sWarning);
            Assert.Contains("The Vendor does not exist. Identification fields and values: No.='V9599'", sWarning);
            // Single with a predicate: exactly one Info status, for the catalog entry itself.
            Assert.Single(xResponse.Elements("ResponseStatus"), s => (string)s.Attribute("StatusSeverity") == "Info");
            Assert.Equal("11", D(Records("ItemCard", r => (string)r["No"] == "1200").Single()["Unit_Price"]));
            Assert.Empty(Records("PurchasePrices", r => (string)r["Item_No"] == "1200"));
        }

        [Fact]
        public void ItemCatalogOfAnUnknownVendorIsRejectedAndNothingIsWritten()
        {
            // Here the catalog item's own vendor is unknown, which stops the whole item.
            XElement xResponse = Export("Item Catalog", "<ItemCatalog><Item><Vendor_No>V9598</Vendor_No><Vendor_Item_No>VI-9554</Vendor_Item_No><Description>Unknown</Description>" +
                "<Comment><Comment>Never written</Comment></Comment></Item></ItemCatalog>", CatalogCounter);

            Assert.Contains("The Vendor does not exist. Identification fields and values: No.='V9598'", Error(xResponse));
            Assert.Empty(Records("CatalogItemCard", r => (string)r["Vendor_Item_No"] == "VI-9554"));
            // The comment, which would be written after the catalog item, does not appear either.
            Assert.Empty(Records("CommentSheet", r => (string)r["Comment"] == "Never written"));
        }

        /// <summary>Exports one transaction whose content is given as XML text, with extra configuration parameters.</summary>
        private XElement Export(string sTransactionType, string sContent, params (string Name, string Value)[] configuration)
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            xConfiguration.Add(configuration.Select(p => Requests.Param(p.Name, p.Value, "Configuration")));
            return XElement.Parse(Host.Run("ExportTransactions", Requests.Export(xConfiguration, sTransactionType, XElement.Parse(sContent))).OuterXml);
        }

        /// <summary>The key of the Successful response's Info status of a transaction type.</summary>
        private static string Key(XElement xResponse, string sTransactionType)
        {
            // Checked first, so an export that failed reports its status here instead of an
            // empty-sequence error from Single.
            Assert.Equal("Successful", (string)xResponse.Attribute("Status"));
            return (string)xResponse.Elements("ResponseStatus")
                .Single(s => (string)s.Attribute("StatusSeverity") == "Info" && (string)s.Attribute("TransactionType") == sTransactionType).Attribute("TransactionKey");
        }

        private static string Error(XElement xResponse)
        {
            Assert.Equal("Error", (string)xResponse.Attribute("Status"));
            // First takes the first Error status and ignores any others.
            return (string)xResponse.Elements("ResponseStatus").First(s => (string)s.Attribute("StatusSeverity") == "Error").Attribute("StatusMessage");
        }

        private JObject[] Records(string sEntitySet, Func<JObject, bool> match)
        {
            // Reads the whole entity set of the test company. OfType drops tokens that are not
            // JSON objects before the filter runs.
            return _erp.Server.Records(Requests.Company, sEntitySet).OfType<JObject>().Where(match).ToArray();
        }

        /// <summary>The item ledger entries of a posted document: item, lot, quantity and location.</summary>
        private string[] Ledger(string sDocumentNo)
        {
            // Ledger entries are found by sourceID, the posted document number. A missing or empty
            // lot leaves nothing between the two spaces, e.g. "1200  -2 MAIN".
            return Records("PRIVARAInvoicedLotSerial", r => (string)r["sourceID"] == sDocumentNo)
                .Select(r => r["itemNumber"] + " " + r["lotNo"] + " " + D(r["quantity"]) + " " + r["locationCode"]).ToArray();
        }

        /// <summary>
        /// Converts the token to decimal and prints up to two decimals with trailing zeros dropped
        /// and a dot separator whatever the machine culture, e.g. 4.00 → "4", 0.60 → "0.6", 38.50 →
        /// "38.5".
        /// </summary>
        private static string D(JToken jValue) => ((decimal)jValue).ToString("0.##", CultureInfo.InvariantCulture);
    }
}
