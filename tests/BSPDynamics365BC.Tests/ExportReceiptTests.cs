/*
 * Sends purchase order changes and receipt advices through Host.Run as ExportTransactions
 * requests, then checks sales orders, purchase and transfer orders, warehouse receipts and posted
 * documents on the fixture's server. Export takes configuration as name/value pairs, and helpers
 * build the change, purchase, transfer and warehouse advice documents. A success is read with
 * Keys, which gives one key per expected transaction type in the order asked. A failure is read
 * with AssertError. Records, Record and Lines read record sets back, with Lines sorted by line
 * number so assertions can compare sequences.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// Exports that change orders or receive them: 860 purchase order changes of sales orders and
    /// 944 receipt advices of purchase orders, transfer orders and warehouse receipts.
    /// </summary>
    public class ExportReceiptTests : IClassFixture<ErpFixture>
    {
        /// <summary>
        /// The two transaction types sent. Change is also the type its Info status reports.
        /// </summary>
        private const string Change = "Purchase Order Change", Receipt = "Warehouse Stock Transfer Receipt Advice";
        /// <summary>
        /// Gives the server for request configuration and for reading records back.
        /// </summary>
        private readonly ErpFixture _erp;

        public ExportReceiptTests(ErpFixture erp)
        {
            _erp = erp;
        }

        private XElement Export(string sType, XElement xDocument, params string[] config)
        {
            // Unlike the purchase tests, no Filter Length Limit is added unless a test passes it.
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            // config holds name, value, name, value. An odd count makes config[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < config.Length; i += 2) xConfiguration.Add(Requests.Param(config[i], config[i + 1], "Configuration"));
            return XElement.Parse(Host.Run("ExportTransactions", Requests.Export(xConfiguration, sType, xDocument)).OuterXml);
        }

        private static XElement X(string sName, params object[] content) => new XElement(sName, content);

        /// <summary>
        /// Any extra content goes after quantity; a null in it is dropped.
        /// </summary>
        private static XElement Line(string sName, int iLineNo, string sItem, decimal dQty, params object[] more) =>
            X(sName, X("lineNumber", iLineNo), X("number", sItem), X("quantity", dQty), more);

        /// <summary>
        /// Keeps only the JSON objects of the set that match.
        /// </summary>
        private JObject[] Records(string sSet, Func<JObject, bool> match) =>
            _erp.Server.Records(Requests.Company, sSet).OfType<JObject>().Where(match).ToArray();

        /// <summary>
        /// Assert.Single fails unless exactly one record matches, and returns it.
        /// </summary>
        private JObject Record(string sSet, Func<JObject, bool> match) => Assert.Single(Records(sSet, match));

        /// <summary>
        /// Sorted by lineNumber so results compare in line order. A line without lineNumber makes
        /// the int cast throw.
        /// </summary>
        private JObject[] Lines(string sSet, string sDocumentNo) => Records(sSet, r => (string)r["documentNumber"] == sDocumentNo).OrderBy(r => (int)r["lineNumber"]).ToArray();

        /// <summary>The keys of the Info statuses of a successful export, one per transaction type given.</summary>
        private static string[] Keys(XElement xResponse, params string[] types)
        {
            // A failed export stops here, before any status is looked up.
            Assert.Equal("Successful", (string)xResponse.Attribute("Status"));
            // Each type must have exactly one Info status, and the keys come back in the order of
            // the types.
            return types.Select(sType => (string)Assert.Single(xResponse.Elements("ResponseStatus"),
                s => (string)s.Attribute("StatusSeverity") == "Info" && (string)s.Attribute("TransactionType") == sType).Attribute("TransactionKey")).ToArray();
        }

        private static void AssertError(XElement xResponse, string sMessagePart)
        {
            Assert.Equal("Error", (string)xResponse.Attribute("Status"));
            // The error response must hold exactly one status, and its message must contain
            // sMessagePart.
            Assert.Contains(sMessagePart, (string)Assert.Single(xResponse.Elements("ResponseStatus")).Attribute("StatusMessage"));
        }

        /// <summary>
        /// Orders are named by customer and purchase order number, with the revision always "1".
        /// </summary>
        private static XElement OrderChange(string sCustomer, string sPONumber, params XElement[] lines) =>
            X("PurchaseOrderChange", X("Header", X("sellToCustomerNumber", sCustomer), X("TRCPONumber", sPONumber), X("TRCRevision", "1")), X("Lines", lines));

        [Fact]
        public void PurchaseOrderChangeUpdatesTheSalesOrderItsLinesAndRevisionOrReplacesAllLines()
        {
            Assert.Equal(new[] { "SO9401" }, Keys(Export(Change, OrderChange("C10000", "PO-9401", Line("Line", 10000, "1000", 8, X("unitPrice", 40)), X("Line", X("number", "1200"), X("quantity", 6), X("unitPrice", 10))),
                "Filter Length Limit", "2000"), Change));
            Assert.Equal("1", (string)Record("PRIVARASalesDocument", r => (string)r["number"] == "SO9401")["TRCRevision"]);
            Assert.Equal(new[] { "10000:1000:8", "20000:1100:2", "30000:1200:6" }, Lines("PRIVARASalesDocumentLines", "SO9401").Select(l => $"{l["lineNumber"]}:{l["number"]}:{l["quantity"]}"));

            // With Replace All matched on the PO number, the order's lines are replaced by the
            // single 1200 line, now at 10000.
            Assert.Equal(new[] { "SO9402" }, Keys(Export(Change, OrderChange("C20000", "PO-9402", X("Line", X("number", "1200"), X("quantity", 4), X("unitPrice", 10))),
                "Filter Length Limit", "2000", "SOUpdateOptions", "Replace All", "MatchBasedOn", "TC PO Number"), Change));
            Assert.Equal(new[] { "10000:1200:4" }, Lines("PRIVARASalesDocumentLines", "SO9402").Select(l => $"{l["lineNumber"]}:{l["number"]}:{l["quantity"]}"));
        }

        [Fact]
        public void PurchaseOrderChangeOfQuantityAndPriceSetsTheLinesQuantitiesAndAmountsAndTheOrdersAmount()
        {
            // Keys is called only to require a successful export.
            Keys(Export(Change, OrderChange("C10000", "PO-9711", Line("Line", 20000, "1100", 7, X("unitPrice", 24.5m))), "Filter Length Limit", "2000"), Change);

            Assert.Equal(new[] { "7/7/171.5" }, Lines("PRIVARASalesDocumentLines", "SO9711").Where(l => (int)l["lineNumber"] == 20000).Select(l => $"{l["qtyToShip"]}/{l["qtyToInvoice"]}/{l["lineAmount"]}"));
            // The order total follows the changed line: 251.5 - 171.5 leaves 80 for its other
            // lines.
            Assert.Equal(251.5m, (decimal)Record("PRIVARASalesDocument", r => (string)r["number"] == "SO9711")["amount"]);
        }

        [Fact]
        public void PurchaseOrderChangeForAPONumberWithoutSalesOrderChangesNothing()
        {
            // An unmatched purchase order number is an error, and no sales order may be created
            // for it.
            AssertError(Export(Change, OrderChange("C10000", "PO-9499", Line("Line", 10000, "1000", 1))), "no corresponding SO for PO Number PO-9499");
            Assert.Empty(Records("PRIVARASalesDocument", r => (string)r["TRCPONumber"] == "PO-9499"));
        }

        [Fact]
        public void PurchaseOrderChangeFindsTheSalesOrderOfAPONumberWithAnApostrophe()
        {
            // The apostrophe in the number must still find SO9717.
            Assert.Equal(new[] { "SO9717" }, Keys(Export(Change, OrderChange("C10000", "PO-9717'B", Line("Line", 10000, "1000", 6, X("unitPrice", 40)))), Change));
            Assert.Equal(6, (int)Assert.Single(Lines("PRIVARASalesDocumentLines", "SO9717"))["quantity"]);
        }

        [Fact]
        public void ReplaceAllWithAnUnknownItemFailsAfterTheHeaderIsRevisedAndKeepsTheLines()
        {
            // The unknown item fails the replacement of lines.
            AssertError(Export(Change, OrderChange("C10000", "PO-9403", X("Line", X("number", "NOPE"), X("quantity", 1), X("unitPrice", 1))),
                "Filter Length Limit", "2000", "SOUpdateOptions", "Replace All", "MatchBasedOn", "TC PO Number"), "Item NOPE doesn't exist");
            // The header revision has already been written by the time the lines fail.
            Assert.Equal("1", (string)Record("PRIVARASalesDocument", r => (string)r["number"] == "SO9403")["TRCRevision"]);
            // The order's original single line stays.
            Assert.Equal("1100", (string)Assert.Single(Lines("PRIVARASalesDocumentLines", "SO9403"))["number"]);
        }

        /// <summary>
        /// The vendor invoice number is "V-" plus the order number, and the lines sit directly in
        /// POHeader.
        /// </summary>
        private static XElement POAdvice(string sOrderNo, string sVendor, params XElement[] lines) =>
            X("WarehouseStockTransferReceiptAdvice", X("POHeader", X("number", sOrderNo), X("buyFromVendorNumber", sVendor), X("vendorInvoiceNo", "V-" + sOrderNo), lines));

        [Fact]
        public void ReceiptAdviceForAPurchaseOrderPostsTheReceiptAndTheInvoice()
        {
            // keys[0] is the receipt and keys[1] the invoice, in the order the types are given.
            string[] keys = Keys(Export(Receipt, POAdvice("PO9401", "V10000", Line("POLine", 10000, "1000", 8), Line("POLine", 20000, "1100", 5)), "CreateReceiptandInvoice", "true"),
                "Posted Purchase Receipt", "Posted Purchase Invoice");
            Assert.Equal(new[] { "8/8/2", "5/5/0" }, Lines("PRIVARAPurchaseOrderDocLines", "PO9401").Select(l => $"{l["quantityReceived"]}/{l["quantityInvoiced"]}/{l["qtyToReceive"]}"));
            Assert.Equal("PO9401", (string)Record("PostedPurchaseReceipt", r => (string)r["number"] == keys[0])["orderNo"]);
            Assert.Equal("V-PO9401", (string)Record("PRIVARAPostedPurInvDoc", r => (string)r["number"] == keys[1])["vendorInvoiceNo"]);
            // The order records the just-posted receipt as its last receiving number.
            Assert.Equal(keys[0], (string)Record("PRIVARAPurchaseOrderDoc", r => (string)r["number"] == "PO9401")["lastReceivingNo"]);
        }

        [Fact]
        public void ReceiptAdviceOfAnItemOnTwoOrderLinesGivesEachLineItsOwnLots()
        {
            // A lot entry for item 1000 with its lot number and quantity.
            XElement Lot(string sLotNo, int iQty) => X("POLot", X("itemNo", "1000"), X("lotNo", sLotNo), X("quantity", iQty));
            // One POLine without a lineNumber carries 7 units in two lots of 5 and 2.
            Keys(Export(Receipt, POAdvice("PO9406", "V10000", X("POLine", X("number", "1000"), X("quantity", 7), Lot("BAG-94A", 5), Lot("BAG-94B", 2)))), "Posted Purchase Receipt");

            // The 7 units are split over the order's two lines of the item, 5 and 2.
            Assert.Equal(new[] { 5, 2 }, Lines("PRIVARAPurchaseOrderDocLines", "PO9406").Select(l => (int)l["quantityReceived"]));
            // Each lot is assigned to the order line it filled, by sourceRefNo.
            Assert.Equal(new[] { "10000:BAG-94A:5", "20000:BAG-94B:2" }, Records("PRIVARAAssginLotSerial", r => (string)r["sourceID"] == "PO9406").Select(r => $"{r["sourceRefNo"]}:{r["lotNo"]}:{r["quantity"]}"));
        }

        /// <summary>
        /// PO9402 fails because it is not released. PO9404 fails because 6 units exceed what is
        /// open and no over-receipt code is set.
        /// </summary>
        [Theory]
        [InlineData("PO9402", "V20000", 1, "Purchase Order PO9402 status is not 'Released'")]
        [InlineData("PO9404", "V10000", 6, "Over-Receipt Code must have a value in Purchase Line: Document Type=Order, Document No.=PO9404, Line No.=10000")]
        public void ReceiptAdviceForAnOpenOrderOrMoreThanIsOpenChangesNothing(string sOrderNo, string sVendor, int iQty, string sMessagePart)
        {
            // Reads the item number of the order's first line from the server before exporting, so
            // the advice names the item on that line.
            AssertError(Export(Receipt, POAdvice(sOrderNo, sVendor, Line("POLine", 10000, Lines("PRIVARAPurchaseOrderDocLines", sOrderNo)[0]["number"].ToString(), iQty))), sMessagePart);
            // On failure, the line's received quantity stays 0 and no receipt is posted.
            Assert.Equal(0, (int)Lines("PRIVARAPurchaseOrderDocLines", sOrderNo)[0]["quantityReceived"]);
            Assert.Empty(Records("PostedPurchaseReceipt", r => (string)r["orderNo"] == sOrderNo));
        }

        /// <summary>
        /// Transfer advices name the destination EAST, and the lines sit directly in TOHeader.
        /// </summary>
        private static XElement TOAdvice(string sNo, params XElement[] lines) =>
            X("WarehouseStockTransferReceiptAdvice", X("TOHeader", X("number", sNo), X("transfertoCode", "EAST"), lines));

        [Fact]
        public void ReceiptAdviceForATransferOrderShipsAndReceivesOrReceivesWhatItsShipmentCarried()
        {
            // CreateShipmentandReceipt makes one export post both a transfer shipment and a
            // transfer receipt, with keys in that order.
            string[] keys = Keys(Export(Receipt, TOAdvice("TO9401", Line("TOLine", 10000, "1000", 4), Line("TOLine", 20000, "1200", 10)), "CreateShipmentandReceipt", "true"),
                "Posted Transfer Shipment", "Posted Transfer Receipt");
            Assert.Equal(new[] { "4/4/0", "10/10/2" }, Lines("PRIVARATransferOrderLine", "TO9401").Select(l => $"{l["quantityShipped"]}/{l["quantityReceived"]}/{l["qtytoShip"]}"));
            // The posted shipment's lines carry the shipped 4 and 10.
            Assert.Equal(new[] { 4, 10 }, Lines("PRIVARATransferShipmentTo943Line", keys[0]).Select(l => (int)l["quantity"]));
            Assert.Equal("TO9401", (string)Record("PostedTransferReceipt", r => (string)r["No"] == keys[1])["Transfer_Order_No"]);

            // The number given is TS9401 rather than an order number. Without the option, it posts
            // only a receipt, on order TO9402.
            string sReceipt = Keys(Export(Receipt, TOAdvice("TS9401", Line("TOLine", 10000, "1100", 3))), "Posted Transfer Receipt")[0];
            Assert.Equal(3, (int)Assert.Single(Lines("PRIVARATransferOrderLine", "TO9402"))["quantityReceived"]);
            Assert.Equal("TO9402", (string)Record("PostedTransferReceipt", r => (string)r["No"] == sReceipt)["Transfer_Order_No"]);
        }

        [Fact]
        public void ReceiptAdviceForATransferShipmentWithCreateShipmentAndReceiptReceivesWhatItCarried()
        {
            // The same shipment-number path with CreateShipmentandReceipt set still gives a Posted
            // Transfer Receipt.
            string sReceipt = Keys(Export(Receipt, TOAdvice("TS9715", Line("TOLine", 10000, "1000", 3)), "CreateShipmentandReceipt", "true"), "Posted Transfer Receipt")[0];
            Assert.Equal("3/3", Lines("PRIVARATransferOrderLine", "TO9715").Select(l => $"{l["quantityShipped"]}/{l["quantityReceived"]}").Single());
            Assert.Equal("TO9715", (string)Record("PostedTransferReceipt", r => (string)r["No"] == sReceipt)["Transfer_Order_No"]);
        }

        [Fact]
        public void ReceiptAdviceForATransferOrderThatIsNotReleasedChangesNothing()
        {
            // An order that is not released is rejected before anything ships.
            AssertError(Export(Receipt, TOAdvice("TO9403", Line("TOLine", 10000, "1000", 2)), "CreateShipmentandReceipt", "true"), "Transfer Order TO9403 status is not 'Released'");
            // Nothing shipped or received, and 2 remain to ship.
            Assert.Equal("0/0/2", Lines("PRIVARATransferOrderLine", "TO9403").Select(l => $"{l["quantityShipped"]}/{l["quantityReceived"]}/{l["qtytoShip"]}").Single());
        }

        /// <summary>
        /// Warehouse advices carry the receipt number and a bill of lading of "BOL-" plus the
        /// receipt number, before POHeader. Each line also needs its own documentNumber.
        /// </summary>
        private static XElement WhseAdvice(string sReceiptNo, string sOrderNo, params XElement[] lines) =>
            X("WarehouseStockTransferReceiptAdvice", X("WhseReceiptNumber", sReceiptNo), X("TRCBillofLading", "BOL-" + sReceiptNo),
                X("POHeader", X("number", sOrderNo), X("documentNumber", sOrderNo), X("locationCode", "MAIN"), lines));

        [Fact]
        public void ReceiptAdviceForAWarehouseReceiptUpdatesAndPostsIt()
        {
            XElement xResponse = Export(Receipt, WhseAdvice("WR9401", "PO9403", Line("POLine", 10000, "1000", 5, X("documentNumber", "PO9403")), Line("POLine", 20000, "1200", 15, X("documentNumber", "PO9403"))),
                "CreatePostedReceipt", "true");
            string[] keys = Keys(xResponse, "Posted Warehouse Receipt", "Posted Purchase Receipt");
            // Exactly one Warning status reports that the posted warehouse receipt is partial.
            Assert.Contains("partial Posted Warehouse Receipt", (string)Assert.Single(xResponse.Elements("ResponseStatus"), s => (string)s.Attribute("StatusSeverity") == "Warning").Attribute("StatusMessage"));
            JObject wr = Record("WarehouseReceipt", r => (string)r["No"] == "WR9401");
            // The bill of lading is written onto the warehouse receipt, which stays partly
            // received.
            Assert.Equal("BOL-WR9401|Partially Received", $"{wr["TRCBillofLading"]}|{wr["Document_Status"]}");
            Assert.Equal("20000:15:5", Lines("whseReceiptLines", "WR9401").Select(l => $"{l["lineNumber"]}:{l["qtyReceived"]}:{l["qtyOutstanding"]}").Single());
            Assert.Equal(new[] { 5, 15 }, Lines("PRIVARAPurchaseOrderDocLines", "PO9403").Select(l => (int)l["quantityReceived"]));
            Assert.Equal("WR9401", (string)Record("PostedWhseReceipt", r => (string)r["No"] == keys[0])["Whse_Receipt_No"]);
            Assert.Equal("PO9403", (string)Record("PostedPurchaseReceipt", r => (string)r["number"] == keys[1])["orderNo"]);
        }

        [Fact]
        public void ReceiptAdviceForAWarehouseReceiptOfATransferOrderPostsItsTransferReceipt()
        {
            // The same warehouse path with a TOHeader posts a transfer receipt instead of a
            // purchase receipt.
            string[] keys = Keys(Export(Receipt, X("WarehouseStockTransferReceiptAdvice", X("WhseReceiptNumber", "WR9712"), X("TOHeader", X("number", "TO9713"), X("documentNumber", "TO9713"),
                X("transfertoCode", "EAST"), Line("TOLine", 10000, "1200", 6, X("documentNumber", "TO9713")))), "CreatePostedReceipt", "true"), "Posted Warehouse Receipt", "Posted Transfer Receipt");
            Assert.Equal("TO9713", (string)Record("PostedTransferReceipt", r => (string)r["No"] == keys[1])["Transfer_Order_No"]);
            Assert.Equal(6, (int)Assert.Single(Lines("PRIVARATransferOrderLine", "TO9713"))["quantityReceived"]);
        }

        [Fact]
        public void ReceiptAdviceWithALineNotOnTheWarehouseReceiptClearsItsQuantitiesToReceive()
        {
            AssertError(Export(Receipt, WhseAdvice("WR9402", "PO9405", Line("POLine", 20000, "1000", 2, X("documentNumber", "PO9405"))), "CreatePostedReceipt", "true"), "Order PO9405|Item 1000 not found, or Line No. 20000 not matched");
            // The receipt's one line has its quantity to receive cleared to 0, and nothing is
            // posted.
            Assert.Equal(0, (int)Assert.Single(Lines("whseReceiptLines", "WR9402"))["qtyToReceive"]);
            Assert.Empty(Records("PostedWhseReceipt", r => (string)r["Whse_Receipt_No"] == "WR9402"));
        }

        [Fact]
        public void ReceiptAdviceOverWhatIsOpenOnAWarehouseReceiptLineIsAnErrorAndClearsItsQuantitiesToReceive()
        {
            // Nine units of item 1000 exceed the 6 still open on the receipt line.
            AssertError(Export(Receipt, WhseAdvice("WR9714", "PO9712", Line("POLine", 10000, "1000", 9, X("documentNumber", "PO9712")))), "You cannot receive quantity more than 6 for Item '1000'!");
            // The error clears the line's quantity to receive to 0.
            Assert.Equal(0, (int)Assert.Single(Lines("whseReceiptLines", "WR9714"))["qtyToReceive"]);
        }
    }
}
