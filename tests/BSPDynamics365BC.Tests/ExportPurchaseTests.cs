/*
 * Sends vendor purchase documents through Host.Run as ExportTransactions requests to the fixture's
 * server, then reads the server's record sets back to check what was posted or left unchanged.
 * Each test builds its XML with the X, Line, Invoice and ShipNotice helpers and passes it to
 * Export with its configuration options. The response is read with Key when it must succeed, or
 * with Error when it must fail. Records filters one record set by one field, and OrderLines and
 * Order narrow it to purchase order lines and headers. The ErpFixture instance is shared by every
 * test in the class, and the tests change its records.
 */
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// Exports vendor documents through the example host into the ERP stand-in: 810 invoices with
    /// and without an order, credit memos, 855 acknowledgements and 856 ship notices.
    /// </summary>
    public class ExportPurchaseTests : IClassFixture<ErpFixture>
    {
        /// <summary>
        /// Gives the server whose Root goes into every request configuration and whose record sets
        /// the assertions read.
        /// </summary>
        private readonly ErpFixture _erp;

        public ExportPurchaseTests(ErpFixture erp)
        {
            _erp = erp;
        }

        /// <summary>
        /// XElement drops null content and flattens arrays, so helpers can pass null for an element
        /// that should be left out.
        /// </summary>
        private static XElement X(string sName, params object[] content) => new XElement(sName, content);

        /// <summary>
        /// An iLineNumber of 0 leaves out lineNumber, and a null dCost leaves out both cost
        /// elements. For example, Line("Item", "9301", 12, null, 10000) gives an Item with
        /// lineNumber, number and quantity only. When a cost is given, directUnitCost and unitCost
        /// both carry it.
        /// </summary>
        private static XElement Line(string sElement, string sNumber, decimal dQuantity, decimal? dCost = null, int iLineNumber = 0) =>
            X(sElement, iLineNumber == 0 ? null : X("lineNumber", iLineNumber), X("number", sNumber), X("quantity", dQuantity),
                dCost == null ? null : new[] { X("directUnitCost", dCost), X("unitCost", dCost) });

        /// <summary>Exports one transaction with the configuration options given; gives the response.</summary>
        private XElement Export(string sTransactionType, XElement xContent, params (string Name, string Value)[] options)
        {
            // Starts from the fixture's base configuration so the request reaches its server.
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            // Every export gets a Filter Length Limit of 2000, added before the caller's options.
            xConfiguration.Add(Requests.Param("Filter Length Limit", "2000", "Configuration"));
            // Each option tuple becomes one Configuration parameter, in the order given.
            xConfiguration.Add(options.Select(o => Requests.Param(o.Name, o.Value, "Configuration")));
            // The host's result is reparsed from its OuterXml so the response can be queried with
            // LINQ to XML.
            return XElement.Parse(Host.Run("ExportTransactions", Requests.Export(xConfiguration, sTransactionType, xContent)).OuterXml);
        }

        /// <summary>The key of the one Info status of a type in a Successful response.</summary>
        private static string Key(XElement xResponse, string sType)
        {
            // Checks the overall status first, so a failed export shows up here and not as a
            // missing status.
            Assert.Equal("Successful", (string)xResponse.Attribute("Status"));
            // Single throws unless exactly one Info status of that transaction type exists. This
            // catches both a missing posting and a duplicated one.
            return (string)xResponse.Elements("ResponseStatus").Single(s => (string)s.Attribute("StatusSeverity") == "Info" && (string)s.Attribute("TransactionType") == sType).Attribute("TransactionKey");
        }

        /// <summary>
        /// Gives the message of an Error response.
        /// </summary>
        private static string Error(XElement xResponse)
        {
            // Fails the test if the export succeeded.
            Assert.Equal("Error", (string)xResponse.Attribute("Status"));
            // An error response must hold exactly one ResponseStatus; Single throws on none or
            // several.
            return (string)xResponse.Elements("ResponseStatus").Single().Attribute("StatusMessage");
        }

        /// <summary>
        /// Reads the whole set for the company and keeps the JSON objects whose field, read as a
        /// string, equals sValue.
        /// </summary>
        private JObject[] Records(string sSet, string sField, string sValue) =>
            _erp.Server.Records(Requests.Company, sSet).OfType<JObject>().Where(r => (string)r[sField] == sValue).ToArray();

        /// <summary>
        /// Purchase lines are matched to their document by documentNumber.
        /// </summary>
        private JObject[] OrderLines(string sOrder) => Records("PRIVARAPurchaseOrderDocLines", "documentNumber", sOrder);

        /// <summary>
        /// Single requires exactly one header with that number.
        /// </summary>
        private JObject Order(string sOrder) => Records("PRIVARAPurchaseOrderDoc", "number", sOrder).Single();

        /// <summary>
        /// Throws if a record lacks the field or it can't be read as a decimal.
        /// </summary>
        private static decimal[] Values(JObject[] records, string sField) => records.Select(r => (decimal)r[sField]).ToArray();

        /// <summary>
        /// A null sOrder leaves out the header number, which gives an invoice without an order. A
        /// zero total leaves out amountIncludingVAT.
        /// </summary>
        private static XElement Invoice(string sOrder, string sVendor, string sVendorInvoiceNo, decimal dAmountIncludingVat, params XElement[] lines) =>
            X("Invoice", X("Header", sOrder == null ? null : X("number", sOrder), X("buyFromVendorNumber", sVendor), X("vendorInvoiceNo", sVendorInvoiceNo),
                X("documentDate", "2026-12-20"), X("postingDate", "2026-12-20"), dAmountIncludingVat == 0 ? null : X("amountIncludingVAT", dAmountIncludingVat)), X("Lines", lines));

        /// <summary>
        /// Options for an invoice of an order. They post a receipt and invoice, check for
        /// duplicates and match the invoice total within a tolerance of 5, placing any difference
        /// on account 6190.
        /// </summary>
        private static readonly (string, string)[] InvoiceOptions = { ("CreateReceiptandInvoice", "true"), ("DuplicateInvoiceCheck", "true"),
            ("DoNotCheckInvoiceTotalMismatch", "Match Invoice to Invoice Total"), ("MaximumAllowedToleranceValue", "5"), ("ToleranceGLAccount", "6190") };

        /// <summary>
        /// Line costs come to 10*45 + 5*30 = 600. The assertions show the ERP's total with VAT as
        /// 722.40 - 2.40 = 720. The 2.40 left over is within the tolerance of 5, so it is posted as
        /// a third line.
        /// </summary>
        [Fact]
        public void InvoiceOfAnOrderReceivesAndInvoicesItWithTheDifferenceWithinToleranceOnTheToleranceAccount()
        {
            XElement xResponse = Export("Invoice", Invoice("PO9311", "V100", "VINV-9311", 722.40m,
                Line("Item", "9301", 10, 45, 10000), Line("Item", "9302", 5, 30, 20000)), InvoiceOptions);

            string sReceipt = Key(xResponse, "Posted Purchase Receipt"), sInvoice = Key(xResponse, "Posted Purchase Invoice");
            // The receipt posted from the invoice belongs to the invoiced order.
            Assert.Equal("PO9311", (string)Records("PostedPurchaseReceipt", "number", sReceipt).Single()["orderNo"]);
            JObject jInvoice = Records("PRIVARAPostedPurInvDoc", "number", sInvoice).Single();
            Assert.Equal(new object[] { "PO9311", "VINV-9311", 722.40m }, new object[] { (string)jInvoice["orderNo"], (string)jInvoice["vendorInvoiceNo"], (decimal)jInvoice["amountIncludingVAT"] });
            JObject[] lines = OrderLines("PO9311");
            // The tolerance line is appended after the two item lines and takes the tolerance
            // account number.
            Assert.Equal(new[] { "9301", "9302", "6190" }, lines.Select(l => (string)l["number"]));
            Assert.Equal(2.40m, (decimal)lines[2]["directUnitCost"]);
            // Each line is fully invoiced, including one unit of the tolerance line.
            Assert.Equal(new[] { 10m, 5m, 1m }, Values(lines, "quantityInvoiced"));
            Assert.Equal("Released", (string)Order("PO9311")["status"]);
        }

        [Fact]
        public void InvoiceOfAnOrderOfItemsWhoseDetailsTheErpAnswersInFull()
        {
            // No total and only CreateReceiptandInvoice, so the total-matching and duplicate
            // options are all absent.
            XElement xResponse = Export("Invoice", Invoice("PO9401", "V10000", "VINV-9401", 0m, Line("Item", "1000", 10, 22, 10000), Line("Item", "1100", 5, 16, 20000)),
                ("CreateReceiptandInvoice", "true"));

            Assert.Equal("VINV-9401", (string)Records("PRIVARAPostedPurInvDoc", "number", Key(xResponse, "Posted Purchase Invoice")).Single()["vendorInvoiceNo"]);
        }

        /// <summary>
        /// Lines cost 4*45 + 2*30 = 240, and the error reports the ERP's total with VAT as 288. The
        /// stated 300 differs by 12, above the tolerance of 5.
        /// </summary>
        [Fact]
        public void InvoiceTotalBeyondToleranceIsAnErrorAndTheOrderIsRestored()
        {
            // A deep-cloned snapshot taken before the export, to compare the order lines
            // afterward.
            string sBefore = new JArray(OrderLines("PO9312").Select(l => l.DeepClone())).ToString();

            XElement xResponse = Export("Invoice", Invoice("PO9312", "V100", "VINV-9312", 300m,
                Line("Item", "9301", 4, 45, 10000), Line("Item", "9302", 2, 30, 20000)), InvoiceOptions);

            Assert.Contains("doesn't equal to the Total Incl. VAT 288", Error(xResponse));
            // The order lines must match the snapshot field for field, apart from etags.
            Assert.Equal(StripEtags(sBefore), StripEtags(new JArray(OrderLines("PO9312").Select(l => l.DeepClone())).ToString()));
            // The header keeps its status, its empty vendor invoice number and its own posting
            // date, not the invoice's.
            Assert.Equal(new[] { "Released", "", "2026-12-01" }, new[] { "status", "vendorInvoiceNo", "postingDate" }.Select(f => (string)Order("PO9312")[f]));
            // Neither a receipt nor an invoice may have been posted for the order.
            Assert.Empty(Records("PostedPurchaseReceipt", "orderNo", "PO9312"));
            Assert.Empty(Records("PRIVARAPostedPurInvDoc", "orderNo", "PO9312"));
        }

        private static string StripEtags(string sJson) => string.Join("\n", sJson.Split('\n').Where(l => !l.Contains("@odata.etag")));

        [Fact]
        public void InvoiceWithoutAnOrderIsCreatedAndReleased()
        {
            // With no order number, the lines carry no line numbers and are created on a new
            // document.
            XElement xResponse = Export("Invoice", Invoice(null, "V200", "VINV-9321", 0, Line("Item", "9303", 20, 18), Line("Item", "9301", 2, 45)),
                ("DuplicateInvoiceCheck", "true"));

            // The key here is an unposted Purchase Invoice, not a posted one.
            string sInvoice = Key(xResponse, "Purchase Invoice");
            JObject jHeader = Records("PRIVARAPurchaseOrderDoc", "number", sInvoice).Single();
            Assert.Equal(new[] { "Invoice", "V200", "VINV-9321", "Released" }, new[] { "documentType", "buyFromVendorNumber", "vendorInvoiceNo", "status" }.Select(f => (string)jHeader[f]));
            // Amount is 20*18 + 2*45 = 360 + 90 = 450.
            Assert.Equal(450m, (decimal)jHeader["amount"]);
            Assert.Equal(new[] { 20m, 2m }, Values(OrderLines(sInvoice), "quantity"));
        }

        [Fact]
        public void InvoiceWithAVendorInvoiceNumberAlreadyPostedIsADuplicate()
        {
            // VINV-9310 is already posted for V200, so the duplicate check must reject it.
            XElement xResponse = Export("Invoice", Invoice(null, "V200", "VINV-9310", 0, Line("Item", "9303", 1, 18)), ("DuplicateInvoiceCheck", "true"));

            Assert.Contains("Duplicate Invoice VINV-9310", Error(xResponse));
            // No new document with that vendor invoice number may exist after the failure.
            Assert.Empty(Records("PRIVARAPurchaseOrderDoc", "vendorInvoiceNo", "VINV-9310"));
        }

        [Fact]
        public void PurchaseCreditMemoIsCreatedWithItsLines()
        {
            // Credit memos use their own element names, such as Buy_from_Vendor_No and
            // Vendor_Cr_Memo_No, not the invoice's camel case.
            XElement xResponse = Export("Purchase Credit Memo", X("PurchaseCreditMemo",
                X("Header", X("Buy_from_Vendor_No", "V200"), X("Vendor_Cr_Memo_No", "VCM-9321"), X("Document_Date", "2026-12-22"), X("Posting_Date", "2026-12-22")),
                X("Lines", X("Item", X("Type", "Item"), X("No", "9303"), X("Quantity", 4), X("Direct_Unit_Cost", 18), X("Unit_Cost", 18)))),
                ("DuplicateVendorCreditMemoCheck", "true"));

            string sCreditMemo = Key(xResponse, "Purchase Credit Memo");
            Assert.Equal("VCM-9321", (string)Records("PurchaseCreditMemo", "No", sCreditMemo).Single()["Vendor_Cr_Memo_No"]);
            JObject jLine = Records("PurchaseCreditMemoSubform", "Document_No", sCreditMemo).Single();
            // Line_Amount is 4*18 = 72.
            Assert.Equal(new object[] { "9303", 4m, 72m }, new object[] { (string)jLine["No"], (decimal)jLine["Quantity"], (decimal)jLine["Line_Amount"] });
        }

        [Fact]
        public void InvoiceOfTypeCreditMemoBecomesAPurchaseCreditMemo()
        {
            XElement xInvoice = Invoice(null, "V200", "VINV-9322", 0, Line("Item", "9301", 1, 45));
            // An InvoiceType of Purchase Credit Memo in the header sends the Invoice export down
            // the credit memo path. The memo number comes from Vendor_Cr_Memo_No.
            xInvoice.Element("Header").Add(X("InvoiceType", "Purchase Credit Memo"), X("Vendor_Cr_Memo_No", "VCM-9322"));

            // The Info status reports a Purchase Credit Memo even though the transaction type sent
            // is Invoice.
            string sCreditMemo = Key(Export("Invoice", xInvoice, ("DuplicateInvoiceCheck", "true")), "Purchase Credit Memo");

            Assert.Equal("VCM-9322", (string)Records("PurchaseCreditMemo", "No", sCreditMemo).Single()["Vendor_Cr_Memo_No"]);
            Assert.Equal("9301", (string)Records("PurchaseCreditMemoSubform", "Document_No", sCreditMemo).Single()["No"]);
        }

        [Fact]
        public void CreditMemoWithAVendorCreditMemoNumberOfAnOpenOneIsADuplicate()
        {
            XElement xResponse = Export("Purchase Credit Memo", X("PurchaseCreditMemo", X("Header", X("Buy_from_Vendor_No", "V200"), X("Vendor_Cr_Memo_No", "VCM-9310")),
                X("Lines", X("Item", X("Type", "Item"), X("No", "9303"), X("Quantity", 1), X("Direct_Unit_Cost", 18), X("Unit_Cost", 18)))),
                ("DuplicateVendorCreditMemoCheck", "true"));

            Assert.Contains("Duplicate Credit Memo VCM-9310", Error(xResponse));
            // Only the existing open credit memo may carry VCM-9310; none was added.
            Assert.Single(Records("PurchaseCreditMemo", "Vendor_Cr_Memo_No", "VCM-9310"));
        }

        [Fact]
        public void AcknowledgementUpdatesTheOrderAddsAnItemItLacksAndReleasesIt()
        {
            // Two lines match order lines by lineNumber and change their quantity or cost. The
            // 9302 line has no lineNumber, so it is added. Both options make the updated order
            // released again.
            XElement xResponse = Export("Purchase Order Acknowledgement", X("PurchaseOrderAcknowledgement",
                X("Header", X("number", "PO9313"), X("buyFromVendorNumber", "V200")),
                X("Lines", Line("Line", "9301", 8, 44.5m, 10000), Line("Line", "9303", 24, 18, 20000), Line("Line", "9302", 5, 30))),
                ("UpdatedReleasePurchaseOrder", "true"), ("ReleasedPurchaseOrder", "true"));

            Assert.Equal("PO9313", Key(xResponse, "Purchase Order Acknowledgement"));
            // The addition is reported as a separate status next to the Info one.
            Assert.Contains(xResponse.Elements("ResponseStatus"), s => ((string)s.Attribute("StatusMessage")).Contains("Adding additional item 9302"));
            JObject[] lines = OrderLines("PO9313");
            // The added line comes after the existing lines.
            Assert.Equal(new[] { "9301", "9303", "9302" }, lines.Select(l => (string)l["number"]));
            Assert.Equal(new[] { 8m, 24m, 5m }, Values(lines, "quantity"));
            Assert.Equal(new[] { 44.5m, 18m, 30m }, Values(lines, "directUnitCost"));
            Assert.Equal("Released", (string)Order("PO9313")["status"]);
        }

        [Fact]
        public void AcknowledgementWithAnUnknownItemIsAnErrorAndLeavesTheOrder()
        {
            XElement xResponse = Export("Purchase Order Acknowledgement", X("PurchaseOrderAcknowledgement",
                X("Header", X("number", "PO9314"), X("buyFromVendorNumber", "V200")),
                X("Lines", Line("Line", "9301", 2, 45, 10000), Line("Line", "9399", 1, 10))));

            Assert.Contains("Item 9399 doesn't exist", Error(xResponse));
            // The order's single line keeps its quantity of 3, not the 2 in the advice.
            Assert.Equal(new[] { 3m }, Values(OrderLines("PO9314"), "quantity"));
            Assert.Equal("Released", (string)Order("PO9314")["status"]);
        }

        [Fact]
        public void AcknowledgementWhoseFirstLineIsACommentIsAccepted()
        {
            XElement xResponse = Export("Purchase Order Acknowledgement", X("PurchaseOrderAcknowledgement",
                X("Header", X("number", "PO9319"), X("buyFromVendorNumber", "V200")),
                X("Lines", X("Line", X("type", "Comment"), X("number", "NOTE"), X("description", "Packed in two cartons")), Line("Line", "9301", 3, 45, 10000))));

            Assert.Equal("PO9319", Key(xResponse, "Purchase Order Acknowledgement"));
        }

        /// <summary>
        /// Both number and documentNumber carry the order, the vendor shipment number is "VSH-"
        /// plus the order, and the items sit inside the Order element.
        /// </summary>
        private static XElement ShipNotice(string sOrder, string sVendor, params XElement[] items) =>
            X("AdvanceShipNotice", X("Order", X("number", sOrder), X("documentNumber", sOrder), X("buyFromVendorNumber", sVendor), X("vendorShipmentNo", "VSH-" + sOrder), items));

        [Fact]
        public void ShipNoticeReceivesTheShippedQuantities()
        {
            // The over-shipment option is set, but both quantities must stay within what is open.
            XElement xResponse = Export("Advance Ship Notice SOI", ShipNotice("PO9315", "V100", Line("Item", "9301", 12, null, 10000), Line("Item", "9302", 4, null, 20000)),
                ("OverShipment", "Error On Over Shipment"));

            string sReceipt = Key(xResponse, "Posted Purchase Receipt");
            // The export still succeeds alongside at least one Warning status.
            Assert.Contains(xResponse.Elements("ResponseStatus"), s => (string)s.Attribute("StatusSeverity") == "Warning");
            JObject jReceipt = Records("PostedPurchaseReceipt", "number", sReceipt).Single();
            Assert.Equal(new object[] { "PO9315", "VSH-PO9315" }, new object[] { (string)jReceipt["orderNo"], (string)jReceipt["vendorShipmentNo"] });
            Assert.Equal(new[] { 12m, 4m }, Values(OrderLines("PO9315"), "quantityReceived"));
            // The order's last receiving number points to the receipt just posted.
            Assert.Equal(sReceipt, (string)Order("PO9315")["lastReceivingNo"]);
        }

        [Fact]
        public void ShipNoticeOfADropShipmentWithAnItemSplitOverTwoPackagesPostsBothPackagesOnTheSalesShipment()
        {
            XElement xResponse = Export("Advance Ship Notice SOPI", X("AdvanceShipNotice", X("Order", X("number", "PO9602"), X("buyFromVendorNumber", "V100"),
                X("Pack", X("sscc", "000196020000000011"), Line("Item", "1000", 2, null, 10000)), X("Pack", X("sscc", "000196020000000028"), Line("Item", "1000", 1, null, 10000)))));

            string sShipment = Key(xResponse, "Posted Sales Shipment");
            // Each pack gives its own package line on the posted sales shipment, in pack order.
            Assert.Equal(new[] { "10000/2", "10000/1" }, Records("PRIVARAPackageLineWS", "documentNumber", sShipment).Select(l => l["shipmentLine"] + "/" + l["quantity"]));
        }

        [Fact]
        public void ShipNoticeOverTheOpenQuantityIsAnErrorWhenOverShipmentIsAnError()
        {
            // Nine units of 9302 exceed what is open on the line, and the option turns this into
            // an error.
            XElement xResponse = Export("Advance Ship Notice SOI", ShipNotice("PO9316", "V100", Line("Item", "9302", 9, null, 10000)),
                ("OverShipment", "Error On Over Shipment"));

            Assert.Contains("has received more quantity than what was ordered", Error(xResponse));
            // The failed export leaves the line's received quantity at 0.
            Assert.Equal(new[] { 0m }, Values(OrderLines("PO9316"), "quantityReceived"));
            Assert.Empty(Records("PostedPurchaseReceipt", "orderNo", "PO9316"));
        }

        private static XElement WarehouseShipNotice(string sReceipt, string sOrder, params XElement[] items)
        {
            // Each item gets the order as its documentNumber at its start. This changes the
            // elements passed in.
            foreach (XElement xItem in items) xItem.AddFirst(X("documentNumber", sOrder));
            XElement xNotice = ShipNotice(sOrder, "V200", items);
            // The warehouse receipt number and the MAIN location are put before the Order element.
            xNotice.AddFirst(X("WhseReceiptNumber", sReceipt), X("LocationCode", "MAIN"));
            return xNotice;
        }

        [Fact]
        public void ShipNoticeOfAWarehouseReceiptPostsItAndTheOrdersReceipt()
        {
            XElement xResponse = Export("Advance Ship Notice SOI", WarehouseShipNotice("WR9311", "PO9317", Line("Item", "9301", 6, null, 10000), Line("Item", "9303", 25, null, 20000)),
                ("CreatePostedReceipt", "true"));

            string sPosted = Key(xResponse, "Posted Warehouse Receipt"), sReceipt = Key(xResponse, "Posted Purchase Receipt");
            Assert.Equal("WR9311", (string)Records("PostedWhseReceipt", "No", sPosted).Single()["Whse_Receipt_No"]);
            // The warehouse receipt stays open because one of its lines remains.
            Assert.Equal("Partially Received", (string)Records("WarehouseReceipt", "No", "WR9311").Single()["Document_Status"]);
            // Only the 9303 line is left, showing 25 received and nothing more to receive.
            JObject jLeft = Records("whseReceiptLines", "documentNumber", "WR9311").Single();
            Assert.Equal(new object[] { "9303", 25m, 0m }, new object[] { (string)jLeft["number"], (decimal)jLeft["qtyReceived"], (decimal)jLeft["qtyToReceive"] });
            // The posting also updates the received quantities on the purchase order lines.
            Assert.Equal(new[] { 6m, 25m }, Values(OrderLines("PO9317"), "quantityReceived"));
            Assert.Equal("PO9317", (string)Records("PostedPurchaseReceipt", "number", sReceipt).Single()["orderNo"]);
        }

        [Fact]
        public void ShipNoticeWithAnItemNotOnTheWarehouseReceiptIsAnErrorAndClearsItsQuantitiesToReceive()
        {
            // Item 9301 is not on warehouse receipt WR9312.
            XElement xResponse = Export("Advance Ship Notice SOI", WarehouseShipNotice("WR9312", "PO9318", Line("Item", "9301", 9, null, 10000)),
                ("CreatePostedReceipt", "true"));

            // The message joins the order and the item with a vertical bar.
            Assert.Contains("Order PO9318|Item 9301 not found", Error(xResponse));
            // The failure sets qtyToReceive on the receipt's line to 0.
            Assert.Equal(new[] { 0m }, Values(Records("whseReceiptLines", "documentNumber", "WR9312"), "qtyToReceive"));
            Assert.Empty(Records("PostedWhseReceipt", "Whse_Receipt_No", "WR9312"));
            Assert.Equal(new[] { 0m }, Values(OrderLines("PO9318"), "quantityReceived"));
        }

        [Fact]
        public void ShipNoticeOverWhatIsOpenOnAWarehouseReceiptLineIsAnErrorAndClearsItsQuantitiesToReceive()
        {
            // Twelve units of 9303 are sent where the receipt line has 9 open.
            XElement xResponse = Export("Advance Ship Notice SOI", WarehouseShipNotice("WR9713", "PO9713", Line("Item", "9303", 12, null, 10000)),
                ("CreatePostedReceipt", "true"));

            // The message gives the open quantity, 9, as the limit.
            Assert.Contains("You cannot receive quantity more than 9 for Item '9303'!", Error(xResponse));
            Assert.Equal(new[] { 0m }, Values(Records("whseReceiptLines", "documentNumber", "WR9713"), "qtyToReceive"));
        }
    }
}
