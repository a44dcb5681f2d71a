/*
 * Runs the plug-in's export and import jobs through Host.Run against the server that ErpFixture
 * holds, which xUnit creates once and shares with every test of this class. Each test builds a
 * configuration with Requests and clears the server's request counts under Server.Sync. It then
 * runs one job and checks the company's stored records and those counts. Records are read under
 * the page tables' names and counts under the names the plug-in sent, so a test shows both where
 * the data landed and which route carried it.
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
    /// The API route: with EnableAPI (exports) or ENABLEAPIFORIMPORT (imports) set, the jobs read and write the
    /// custom API's entity sets and its $batch; the ERP's records are those of the OData pages of the same tables.
    /// </summary>
    public class ApiRouteTests : IClassFixture<ErpFixture>
    {
        /// <summary>
        /// The tests change the shared fixture's records, and each test works on its own document
        /// numbers (SO9201, PO9401, TO9401, WS9201 and others).
        /// </summary>
        private readonly ErpFixture _erp;

        public ApiRouteTests(ErpFixture erp)
        {
            _erp = erp;
        }

        /// <summary>
        /// Content may be nested elements, strings or numbers; XElement writes a number as its XML
        /// text, so 38.5m becomes "38.5".
        /// </summary>
        private static XElement X(string sName, params object[] content) => new XElement(sName, content);

        /// <summary>Exports with EnableAPI and the given configuration (name, value, ...), counting the requests per entity set anew.</summary>
        private XElement Export(string sType, XElement xDocument, params string[] config)
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            // EnableAPI and the filter limit come first, then the caller's pairs; config must have
            // an even length, since an odd one makes config[i + 1] throw.
            xConfiguration.Add(Requests.Param("EnableAPI", "true", "Configuration"), Requests.Param("Filter Length Limit", "2000", "Configuration"));
            for (int i = 0; i < config.Length; i += 2) xConfiguration.Add(Requests.Param(config[i], config[i + 1], "Configuration"));
            // Clearing just before the run makes Calls count this export only; a later Export in
            // the same test clears the counts again.
            lock (_erp.Server.Sync) _erp.Server.Calls.Clear();
            // The host answers an XmlNode; reparsing its OuterXml gives an XElement for LINQ
            // queries.
            return XElement.Parse(Host.Run("ExportTransactions", Requests.Export(xConfiguration, sType, xDocument)).OuterXml);
        }

        /// <summary>Requests made to an entity set (by the name the plug-in gave) since the last export.</summary>
        private int Calls(string sSet) => _erp.Server.Calls.TryGetValue(sSet, out int n) ? n : 0;

        /// <summary>
        /// The string cast gives a number's text, so "documentNumber" matches either form; a record
        /// without the field gives null and never matches.
        /// </summary>
        private JObject[] Records(string sSet, string sField, string sValue) =>
            _erp.Server.Records(Requests.Company, sSet).OfType<JObject>().Where(r => (string)r[sField] == sValue).ToArray();

        private static string[] Keys(XElement xResponse, params string[] types)
        {
            // Every export checked through Keys must succeed as a whole before its keys are read.
            Assert.Equal("Successful", (string)xResponse.Attribute("Status"));
            // Assert.Single fails on zero or several Info statuses of a type, and keys come back
            // in the order of types, so keys[1] belongs to the second type named.
            return types.Select(sType => (string)Assert.Single(xResponse.Elements("ResponseStatus"),
                s => (string)s.Attribute("StatusSeverity") == "Info" && (string)s.Attribute("TransactionType") == sType).Attribute("TransactionKey")).ToArray();
        }

        /// <summary>
        /// Fields are joined by "/" and records by a space, in the store's order: two lines give
        /// "1000/6/38.5 1100/4/25". A missing field leaves an empty part between slashes.
        /// </summary>
        private static string Show(JObject[] records, params string[] fields) => string.Join(" ", records.Select(r => string.Join("/", fields.Select(f => (string)r[f]))));

        [Fact]
        public void SalesOrderIsCreatedWithItsLinesAndCommentsByDeepInsertAndPostedAgainAfterThePriceCheck()
        {
            // The sales order has no number of its own; NEXTDOCNUMEMPTY lets the plug-in supply
            // one, which comes back as the Sales Order key.
            XElement xResponse = Export("Purchase Order", X("PurchaseOrder", X("SalesOrder", X("sellToCustomerNumber", "C100"), X("TRCPONumber", "PO-9601"), X("externalDocumentNumber", "PO-9601"),
                    X("Comments", X("date", "2026-12-01"), X("comment", "Call first"))),
                X("SalesOrderLines", X("Details", X("number", "1000"), X("quantity", 6), X("unitPrice", 38.5m)), X("Details", X("number", "1100"), X("quantity", 4), X("unitPrice", 25)))),
                "NextDocNumbr.NEXTDOCNUMEMPTY", "true", "PriceVerification", "Assign the EDI Unit Price (Warning)", "ReleaseSalesOrderOnExport", "true");

            string sNo = Keys(xResponse, "Sales Order")[0];
            Assert.Equal("C100/Released", Show(Records("PRIVARASalesDocument", "number", sNo), "sellToCustomerNumber", "status"));
            // The unit price 25 was sent as an integer and 38.5 as a decimal, and both read back
            // in those forms.
            Assert.Equal("1000/6/38.5 1100/4/25", Show(Records("PRIVARASalesDocumentLines", "documentNumber", sNo), "number", "quantity", "unitPrice"));
            Assert.Equal("0/Call first", Show(Records("PRIVARACreateSOComments", "number", sNo), "documentLineNo", "comment"));
            // posted, deleted through the standard API after the price check, posted again with the EDI prices
            Assert.Equal(new[] { 3, 0 }, new[] { Calls("salesOrders"), Calls("PRIVARASalesDocumentLines") });
        }

        [Fact]
        public void ShipmentAdviceSetsTheOrderLinesThroughTheApiAndPostsTheShipment()
        {
            string sShip = Keys(Export("Warehouse Shipping Advice", X("WarehouseShippingAdvice", X("Order", X("number", "SO9201"),
                X("Item", X("lineNumber", 10000), X("number", "1000"), X("qtyToShip", 4)), X("Item", X("lineNumber", 20000), X("number", "1100"), X("qtyToShip", 2))))), "Shipment")[0];

            Assert.Equal("10000/4 20000/2", Show(Records("PRIVARAShipmentLine", "documentNumber", sShip), "lineNo", "quantity"));
            Assert.Equal("4/2 2/0 0/0", Show(Records("PRIVARASalesDocumentLines", "documentNumber", "SO9201"), "quantityShipped", "qtyToShip"));
            Assert.True(Calls("salesOrderLines") > 0);
            // A positive count under the API name and none under the page name show that the line
            // updates went through the API.
            Assert.Equal(0, Calls("PRIVARASalesDocumentLines"));
        }

        [Fact]
        public void ReceiptAdviceSetsThePurchaseLinesThroughTheApiAndPostsTheReceiptAndTheInvoice()
        {
            string[] keys = Keys(Export("Warehouse Stock Transfer Receipt Advice", X("WarehouseStockTransferReceiptAdvice", X("POHeader", X("number", "PO9401"), X("buyFromVendorNumber", "V10000"),
                X("vendorInvoiceNo", "V-PO9401"), X("POLine", X("lineNumber", 10000), X("number", "1000"), X("quantity", 8)), X("POLine", X("lineNumber", 20000), X("number", "1100"), X("quantity", 5)))),
                "CreateReceiptandInvoice", "true"), "Posted Purchase Receipt", "Posted Purchase Invoice");

            Assert.Equal("8/8/2 5/5/0", Show(Records("PRIVARAPurchaseOrderDocLines", "documentNumber", "PO9401"), "quantityReceived", "quantityInvoiced", "qtyToReceive"));
            Assert.Equal("PO9401", Show(Records("PostedPurchaseReceipt", "number", keys[0]), "orderNo"));
            Assert.Equal("V-PO9401", Show(Records("PRIVARAPostedPurInvDoc", "number", keys[1]), "vendorInvoiceNo"));
            Assert.True(Calls("purchaseOrderLines") > 0);
            Assert.Equal(0, Calls("PRIVARAPurchaseOrderDocLines"));
        }

        [Fact]
        public void TransferReceiptAdviceSetsTheTransferLinesThroughTheApiAndPostsTheShipmentAndTheReceipt()
        {
            string[] keys = Keys(Export("Warehouse Stock Transfer Receipt Advice", X("WarehouseStockTransferReceiptAdvice", X("TOHeader", X("number", "TO9401"), X("transfertoCode", "EAST"),
                X("TOLine", X("lineNumber", 10000), X("number", "1000"), X("quantity", 4)), X("TOLine", X("lineNumber", 20000), X("number", "1200"), X("quantity", 10)))),
                "CreateShipmentandReceipt", "true"), "Posted Transfer Shipment", "Posted Transfer Receipt");

            Assert.Equal("4/4/0 10/10/2", Show(Records("PRIVARATransferOrderLine", "documentNumber", "TO9401"), "quantityShipped", "quantityReceived", "qtytoShip"));
            Assert.Equal("TO9401", Show(Records("PostedTransferReceipt", "No", keys[1]), "Transfer_Order_No"));
            Assert.True(Calls("transferOrderLines") > 0);
            Assert.Equal(0, Calls("PRIVARATransferOrderLine"));
        }

        [Fact]
        public void WarehouseShipmentAdviceSetsTheApisWarehouseShipmentLinesOfThePageAndPostsTheShipment()
        {
            string sPosted = Keys(Export("Warehouse Shipping Advice SOI", X("WarehouseShippingAdvice", X("Shipment", X("WhseShipmentNumber", "WS9201"), X("Order", X("number", "SO9204"),
                X("Item", X("documentNumber", "SO9204"), X("lineNumber", 10000), X("number", "1000"), X("qtyToShip", 5)),
                X("Item", X("documentNumber", "SO9204"), X("lineNumber", 20000), X("number", "1100"), X("qtyToShip", 2)))))), "Posted Warehouse Shipment")[0];

            Assert.Equal("10000/5 20000/2", Show(Records("PRIVARAPostedWhseShipLine", "No", sPosted), "sourceLineNo", "quantity"));
            Assert.Equal("20000/2/1", Show(Records("PRIVARAWhseShipmentLine", "documentNumber", "WS9201"), "lineNumber", "qtyShipped", "qtyOutstanding"));
            Assert.True(Calls("whseShipLines") > 0);
            Assert.Equal(0, Calls("PRIVARAWhseShipmentLine"));
        }

        [Fact]
        public void LotsOfADropShipmentAreClearedThroughTheApiAndPackagesPostedWithTheirLines()
        {
            string[] keys = Keys(Export("Advance Ship Notice SOI", X("AdvanceShipNotice", X("Order", X("number", "PO9601"), X("buyFromVendorNumber", "V100"),
                X("Item", X("lineNumber", 10000), X("number", "1000"), X("quantity", 3), X("Lot", X("itemNo", "1000"), X("sourceRefNo", 10000), X("lotNo", "BAG-96A"), X("quantity", 3))))),
                "CreateSalesInvoiceASN", "true"), "Posted Purchase Receipt", "Posted Sales Shipment", "Posted Sales Invoice");

            // the lot assigned to the sales line before is deleted through the API, the new one ships with the drop shipment, which is invoiced
            Assert.Empty(Records("PRIVARAAssginLotSerial", "lotNo", "BAG-OLD"));
            // keys[1] is the posted sales shipment; its ledger entry carries the lot with a
            // negative quantity.
            Assert.Equal("BAG-96A/-3", Show(Records("PRIVARAInvoicedLotSerial", "sourceID", keys[1]), "lotNo", "quantity"));
            Assert.Equal(2, Calls("assignLotSerials"));
            Assert.Equal("1000/3", Show(Records("PRIVARAPostedInvoiceLine", "documentNumber", keys[2]), "number", "quantity"));

            // This second export clears the counts again, so the assertion on packHeaders covers
            // only the package shipment.
            string sShip = Keys(Export("Warehouse Shipping Advice SOPI", X("WarehouseShippingAdvice", X("Order", X("number", "SO9205"),
                X("Pack", X("sscc", "000196010000000024"), X("Item", X("lineNumber", 10000), X("number", "1100"), X("qtyToShip", 3)))))), "Shipment")[0];

            Assert.Equal("000196010000000024", Show(Records("PRIVARAPackageListWS", "shipNumber", sShip), "sscc"));
            Assert.Equal("1100/3", Show(Records("PRIVARAPackageLineWS", "documentNumber", sShip), "itemID", "quantity"));
            Assert.Equal(new[] { 1, 0 }, new[] { Calls("packHeaders"), Calls("PRIVARAPackageLineWS") });
        }

        [Fact]
        public void ImportReadsTheApiAndWritesWhatTheODataRouteWrites()
        {
            XElement Import(bool bApi)
            {
                XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
                // This parameter is added without the level argument that Export passes.
                if (bApi) xConfiguration.Add(Requests.Param("ENABLEAPIFORIMPORT", "true"));
                XElement xResponse = XElement.Parse(Host.Run("ImportTransactions", Requests.Import(xConfiguration, "Warehouse Shipping Order", "SO1001-WSO")).OuterXml);
                // Store.Stamp takes every etag from a process-wide counter, so the two runs differ
                // in their etags alone; they are removed before comparing.
                xResponse.Descendants().Attributes().Where(a => a.Name.LocalName.EndsWith("etag", StringComparison.OrdinalIgnoreCase)).Remove();
                return xResponse.Descendants("Transaction").Single();
            }

            // Counts are cleared once and checked after the API import, before the OData import
            // runs and adds its own requests.
            lock (_erp.Server.Sync) _erp.Server.Calls.Clear();
            XElement xApi = Import(true);
            Assert.Equal(new[] { 1, 1, 1 }, new[] { Calls("salesOrders"), Calls("salesOrderLines"), Calls("salesCommentLines") });
            // The two routes must give the same transaction XML, etags aside, for the same order.
            Assert.Equal(Import(false).ToString(), xApi.ToString());
            Assert.Equal(new[] { "BAG-7" }, xApi.Descendants("lotNo").Select(e => e.Value));
        }
    }
}
