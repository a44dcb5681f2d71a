/*
 * Tests that send warehouse shipping advice (945) documents through the host's ExportTransactions
 * call and then read back what the ERP fixture recorded. Each test builds the advice XML with the
 * Item, Lot and Pack helpers and passes it to Export, which adds fixed configuration parameters to
 * the caller's. The response is read through Key for successful runs or Error for failed ones, and
 * the ERP's record sets are queried through Where and One. xUnit's IClassFixture gives every test
 * in the class the same ErpFixture instance, and the tests use distinct order and warehouse
 * shipment numbers.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// 945 warehouse shipping advice exported into the ERP: a sales order, a transfer order or a
    /// warehouse shipment has its lines updated and is posted; the ERP's records show the result.
    /// </summary>
    public class ExportShipmentTests : IClassFixture<ErpFixture>
    {
        /// <summary>
        /// Shared ERP fixture: Server.Root seeds the request configuration, and Server.Records is
        /// how every assertion reads the ERP's data.
        /// </summary>
        private readonly ErpFixture _erp;

        /// <summary>
        /// xUnit supplies the single class-wide fixture instance here.
        /// </summary>
        public ExportShipmentTests(ErpFixture erp)
        {
            _erp = erp;
        }

        [Fact]
        public void SalesOrderLinesGetTheirQuantitiesLotsAndPackagesAndTheShipmentAndInvoiceArePosted()
        {
            // In the SOPI layout, each Pack with its SSCC wraps the Items it holds, and each Lot
            // sits inside its Item; lots 3 + 1 add up to item 10000's quantity of 4.
            // ExportasInvoiceandShipment is what makes the response carry a Posted Invoice key
            // next to the Shipment key.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice SOPI", new XElement("Order", new XElement("number", "SO9201"), new XElement("sellToCustomerNumber", "C10000"),
                new XElement("workDescr", "Two cartons"),
                new XElement("Pack", new XElement("sscc", "000192010000000011"), Item(null, 10000, "1000", 4, Lot(null, 10000, "1000", "BAG-92A", 3), Lot(null, 10000, "1000", "BAG-92B", 1))),
                new XElement("Pack", new XElement("sscc", "000192010000000028"), Item(null, 20000, "1100", 2, Lot(null, 20000, "1100", "LAN-92", 2)))),
                ("ExportasInvoiceandShipment", "true"));

            // Each Key call fails the test unless the response is Successful and has exactly one
            // Info status of that transaction type.
            string sShipNo = Key(xmlResponse, "Shipment"), sInvoiceNo = Key(xmlResponse, "Posted Invoice");
            Assert.Equal("SO9201", (string)One("PRIVARAShipment", "number", sShipNo)["orderNo"]);
            Assert.Equal(new[] { "10000:4", "20000:2" }, Where("PRIVARAShipmentLine", "documentNumber", sShipNo).Select(l => l["lineNo"] + ":" + l["quantity"]));
            // Lot entries on the posted shipment carry negative quantities: shipping 3 of BAG-92A
            // is recorded as -3.
            Assert.Equal(new[] { "BAG-92A:-3", "BAG-92B:-1", "LAN-92:-2" }, Where("PRIVARAInvoicedLotSerial", "sourceID", sShipNo).Select(l => l["lotNo"] + ":" + l["quantity"]));
            // Each package line lists its item's lots as "lot/:(Qty:n)", joined with ";" when one
            // item has several, as item 1000 does in the first carton.
            Assert.Equal(new[] { "BAG-92A/:(Qty:3);BAG-92B/:(Qty:1)", "LAN-92/:(Qty:2)" }, Where("PRIVARAPackageLineWS", "documentNumber", sShipNo).Select(l => (string)l["lotSerial"]));
            // One package list record per SSCC in the advice, in advice order.
            Assert.Equal(new[] { "000192010000000011", "000192010000000028" }, Where("PRIVARAPackageListWS", "shipNumber", sShipNo).Select(p => (string)p["sscc"]));
            Assert.Equal(210m, (decimal)One("PRIVARAPostedInvoice", "number", sInvoiceNo)["amount"]);
            // shipped, still to ship and completely shipped per line; line 30000 was not in the 945
            Assert.Equal(new[] { "4/2/False", "2/0/True", "0/0/False" }, Where("PRIVARASalesDocumentLines", "documentNumber", "SO9201")
                .Select(l => l["quantityShipped"] + "/" + l["qtyToShip"] + "/" + l["completelyShipped"]));
            JObject jOrder = One("PRIVARASalesDocument", "number", "SO9201");
            // ASNType is set to "Pick and Pack" for this transaction type, and workDescr is copied
            // from the advice.
            Assert.Equal(new object[] { true, false, "Pick and Pack", "Two cartons" }, new object[] { (bool)jOrder["shipped"], (bool)jOrder["completelyShipped"], (string)jOrder["ASNType"], (string)jOrder["workDescr"] });
        }

        [Fact]
        public void TransferOrderLinesGetTheirQuantitiesAndLotsAndTheTransferShipmentIsPosted()
        {
            // Item 20000 has no Lot child, so only item 10000 produces a lot entry below;
            // PostTransferOrderToShip is the switch that posts the transfer shipment.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "TO9201"),
                Item(null, 10000, "1000", 5, Lot(null, 10000, "1000", "BAG-92C", 5)), Item(null, 20000, "1200", 12)),
                ("PostTransferOrderToShip", "true"));

            string sShipNo = Key(xmlResponse, "Shipment");
            Assert.Equal("TO9201", (string)One("PRIVARATransferShipment943", "number", sShipNo)["transferOrderNo"]);
            Assert.Equal(new[] { "10000:5", "20000:12" }, Where("PRIVARATransferShipmentTo943Line", "documentNumber", sShipNo).Select(l => l["lineNumber"] + ":" + l["quantity"]));
            // Transfer lot entries also record a location code, and the quantity is negative as on
            // sales shipments.
            Assert.Equal(new[] { "BAG-92C:-5:MAIN" }, Where("PRIVARAInvoicedLotSerial", "sourceID", sShipNo).Select(l => l["lotNo"] + ":" + l["quantity"] + ":" + l["locationCode"]));
            // shipped, still to ship, to receive and completely shipped per line
            Assert.Equal(new[] { "5/3/5/False", "12/0/12/True" }, Where("PRIVARATransferOrderLine", "documentNumber", "TO9201")
                .Select(l => l["quantityShipped"] + "/" + l["qtytoShip"] + "/" + l["qtytoReceive"] + "/" + l["completelyShipped"]));
            Assert.False((bool)One("PRIVARATransferOrder", "number", "TO9201")["completelyShipped"]);
        }

        [Fact]
        public void WarehouseShipmentLinesGetTheirQuantitiesAndTheWarehouseShipmentAndTheOrdersOtherLinesArePosted()
        {
            // The warehouse shipment layout wraps the Order in a Shipment with WhseShipmentNumber
            // and UDF1. Each Item names its order in documentNumber and holds its Pack children,
            // whose quantities match the item quantity.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice SOIP", new XElement("Shipment", new XElement("WhseShipmentNumber", "WS9201"), new XElement("UDF1", "BOL-9201"),
                new XElement("Order", new XElement("number", "SO9204"),
                    Item("SO9204", 10000, "1000", 5, Lot("SO9204", 10000, "1000", "BAG-92D", 5), Pack("000192010000000035", 5)),
                    Item("SO9204", 20000, "1100", 2, Pack("000192010000000042", 2)))));

            string sPostedWhseNo = Key(xmlResponse, "Posted Warehouse Shipment");
            // Two Shipment statuses are expected: one for the warehouse shipment's source shipment
            // and one for the freight line posted separately.
            Assert.Equal(2, Statuses(xmlResponse).Count(s => (string)s.Attribute("TransactionType") == "Shipment"));
            JObject[] postedLines = Where("PRIVARAPostedWhseShipLine", "No", sPostedWhseNo);
            Assert.Equal(new[] { "10000:5", "20000:2" }, postedLines.Select(l => l["sourceLineNo"] + ":" + l["quantity"]));
            // The posted source number is taken from the first posted line; the next assertion
            // shows both lines landed on that shipment.
            string sShipNo = (string)postedLines[0]["postedSourceNo"];
            Assert.Equal(new[] { "10000:5", "20000:2" }, Where("PRIVARAShipmentLine", "documentNumber", sShipNo).Select(l => l["lineNo"] + ":" + l["quantity"]));
            Assert.Equal(new[] { "BAG-92D:-5" }, Where("PRIVARAInvoicedLotSerial", "sourceID", sShipNo).Select(l => l["lotNo"] + ":" + l["quantity"]));
            // The second line shipped no lot, so its package line has an empty lotSerial.
            Assert.Equal(new[] { "BAG-92D/:(Qty:5)", "" }, Where("packLines", "documentNumber", sShipNo).Select(l => (string)l["lotSerial"]));
            // the order's freight line is posted from the order, on a shipment of its own
            string sFreightShipNo = Statuses(xmlResponse).Select(s => (string)s.Attribute("TransactionKey")).Single(k => k.StartsWith("SH") && k != sShipNo);
            Assert.Equal(new[] { "30000:1" }, Where("PRIVARAShipmentLine", "documentNumber", sFreightShipNo).Select(l => l["lineNo"] + ":" + l["quantity"]));
            Assert.Equal(new[] { "5/True", "2/False", "1/True" }, Where("salesOrderLines", "documentNumber", "SO9204").Select(l => l["quantityShipped"] + "/" + l["completelyShipped"]));
            // the fully shipped line leaves the warehouse shipment, the other one stays with what is left
            Assert.Equal(new[] { "20000:2:1" }, Where("whseShipLines", "documentNumber", "WS9201").Select(l => l["lineNumber"] + ":" + l["qtyShipped"] + ":" + l["qtyOutstanding"]));
            Assert.Equal("Partially Shipped", (string)One("PRIVARAWhseShipment", "number", "WS9201")["documentStatus"]);
            // The UDF1 value from the advice is written onto the warehouse shipment.
            Assert.Equal("BOL-9201", (string)One("PRIVARAWhseShipmentList", "number", "WS9201")["UDF1"]);
        }

        [Fact]
        public void ReleasedOrdersAreReopenedToTakeTheAdviceWhenConfigured()
        {
            // The G/L Account item has no lineNumber; the test expects it on the posted shipment
            // below as 6610 with quantity 1.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "SO7307"),
                Item(null, 10000, "1000", 2), new XElement("Item", new XElement("type", "G/L Account"), new XElement("number", "6610"), new XElement("qtyToShip", 1))),
                ("UpdatedReleaseSalesOrder", "true"));

            Assert.Equal(new[] { "1000:2", "6610:1" }, Where("PRIVARAShipmentLine", "documentNumber", Key(xmlResponse, "Shipment")).Select(l => l["number"] + ":" + l["quantity"]));
            // The same release setting is applied to a transfer order, together with posting its
            // shipment.
            xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "TO7307"), Item(null, 10000, "1200", 3)),
                ("UpdatedReleaseSalesOrder", "true"), ("PostTransferOrderToShip", "true"));

            Assert.Equal("TO7307", (string)One("PRIVARATransferShipment943", "number", Key(xmlResponse, "Shipment"))["transferOrderNo"]);
        }

        [Fact]
        public void AnUnknownOrderAnswersAnErrorAndPostsNothing()
        {
            // SO9299 is an order number the ERP does not have, as the expected error states.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "SO9299"), Item(null, 10000, "1000", 1)));

            Assert.Equal("Error: Sales Order SO9299 does not exist in Dynamics 365 BC.", Error(xmlResponse));
            // The failure leaves no shipment for that order.
            Assert.Empty(Where("PRIVARAShipment", "orderNo", "SO9299"));
        }

        [Fact]
        public void AFullyShippedLineAnswersAnErrorAndTheUpdatedLinesAreRolledBack()
        {
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "SO9202"),
                Item(null, 10000, "1000", 3), Item(null, 20000, "1100", 1)));

            Assert.Equal("Line 20000, Item 1100 has already been fully shipped.", Error(xmlResponse));
            Assert.Equal(new[] { "5/0", "0/2" }, Where("PRIVARASalesDocumentLines", "documentNumber", "SO9202").Select(l => l["qtyToShip"] + "/" + l["quantityShipped"]));
            Assert.Empty(Where("PRIVARAShipment", "orderNo", "SO9202"));
        }

        [Fact]
        public void ATransferQuantityOverWhatIsOpenAnswersAnErrorAndLeavesTheOrder()
        {
            // The transfer line has 4 open, so asking for 6 is refused.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "TO9202"), Item(null, 10000, "1000", 6)),
                ("PostTransferOrderToShip", "true"));

            Assert.Equal("Error: You cannot ship more than 4 units for Item 1000!", Error(xmlResponse));
            // The line keeps its 4 to ship and nothing is shipped.
            Assert.Equal(new[] { "4/0" }, Where("PRIVARATransferOrderLine", "documentNumber", "TO9202").Select(l => l["qtytoShip"] + "/" + l["quantityShipped"]));
            Assert.Empty(Where("PRIVARATransferShipment943", "transferOrderNo", "TO9202"));
        }

        [Fact]
        public void AWarehouseShipmentQuantityOverWhatIsOpenAnswersAnErrorPostsNothingAndResetsTheLines()
        {
            // Item quantity 4 against an open quantity of 3 on the warehouse shipment line.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Shipment", new XElement("WhseShipmentNumber", "WS9202"),
                new XElement("Order", new XElement("number", "SO9205"), Item("SO9205", 10000, "1100", 4))));

            Assert.Equal("You cannot ship quantity more than 3 for Item '1100'!", Error(xmlResponse));
            // the line's quantity to ship, 3 from an earlier 945, is set back to 0
            Assert.Equal(new[] { "0/0" }, Where("whseShipLines", "documentNumber", "WS9202").Select(l => l["qtyToShip"] + "/" + l["qtyShipped"]));
            // No posted warehouse shipment line exists for WS9202.
            Assert.Empty(Where("PRIVARAPostedWhseShipLine", "whseShipmentNo", "WS9202"));
        }

        [Fact]
        public void PackQuantitiesThatDoNotSumToTheItemQuantityAnswerAnErrorBeforeAnythingIsWritten()
        {
            // The single Pack holds 3 while the item claims 4, so package and item totals
            // disagree.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice SOIP", new XElement("Shipment", new XElement("WhseShipmentNumber", "WS9203"), new XElement("UDF1", "BOL-9203"),
                new XElement("Order", new XElement("number", "SO9206"), Item("SO9206", 10000, "1000", 4, Pack("000192030000000011", 3)))));

            Assert.Equal("Package Quantity mismatched with Item Quantity.", Error(xmlResponse));
            // The check runs before any write: the lines keep 0 to ship, and UDF1 stays empty
            // despite BOL-9203 in the advice.
            Assert.Equal(new[] { "0/0" }, Where("whseShipLines", "documentNumber", "WS9203").Select(l => l["qtyToShip"] + "/" + l["qtyShipped"]));
            Assert.Equal("", (string)One("PRIVARAWhseShipmentList", "number", "WS9203")["UDF1"]);

            // the same advice against the sales order itself leaves its header as it was
            xmlResponse = Export("Warehouse Shipping Advice SOIP", new XElement("Order", new XElement("number", "SO9206"), new XElement("workDescr", "Never written"),
                Item(null, 10000, "1000", 4, Pack("000192030000000011", 3))));

            // The same mismatch is reported when the advice targets the order directly.
            Assert.Equal("Package Quantity mismatched with Item Quantity.", Error(xmlResponse));
            JObject jOrder = One("PRIVARASalesDocument", "number", "SO9206");
            // Neither workDescr nor ASNType was written to the header.
            Assert.Equal(new[] { "", "" }, new[] { (string)jOrder["workDescr"], (string)jOrder["ASNType"] });
        }

        [Fact]
        public void AnAddedLineThatTheErpRefusesAnswersAnErrorAndTheLinesAddedBeforeItAreDeleted()
        {
            // The first added line (G/L Account 6610) is accepted, then item 9299 is refused.
            XmlNode xmlResponse = Export("Warehouse Shipping Advice", new XElement("Order", new XElement("number", "SO9207"), Item(null, 10000, "1000", 2),
                new XElement("Item", new XElement("type", "G/L Account"), new XElement("number", "6610"), new XElement("qtyToShip", 1)),
                new XElement("Item", new XElement("type", "Item"), new XElement("number", "9299"), new XElement("qtyToShip", 1))));

            // Only the Error status is checked here, not its message.
            Assert.Equal("Error", xmlResponse.Attributes["Status"].Value);
            Assert.Equal(new[] { "10000:1000" }, Where("PRIVARASalesDocumentLines", "documentNumber", "SO9207").Select(l => l["lineNumber"] + ":" + l["number"]));
            // Nothing was posted for the order.
            Assert.Empty(Where("PRIVARAShipment", "orderNo", "SO9207"));
        }

        /// <summary>Exports one 945 with lots assigned from the document; extra configuration by name.</summary>
        private XmlNode Export(string sTransactionType, XElement xContent, params (string Name, string Value)[] configuration)
        {
            // Starts from the configuration that the fixture's server root produces.
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            // The two fixed parameters always come first, and the caller's name/value pairs are
            // appended after them.
            xConfiguration.Add(new[] { ("Filter Length Limit", "2000"), ("OverrideLotsAllocatedOnSalesOrder", "true") }.Concat(configuration)
                .Select(p => Requests.Param(p.Item1, p.Item2, "Configuration")));
            // The advice content is wrapped in a WarehouseShippingAdvice element before the
            // request is built.
            return Host.Run("ExportTransactions", Requests.Export(xConfiguration, sTransactionType, new XElement("WarehouseShippingAdvice", xContent)));
        }

        /// <summary>
        /// With a null order number, no documentNumber element is written, because LINQ to XML
        /// ignores null content. Passing an order number gives the warehouse shipment layout. Child
        /// Lots and Packs follow qtyToShip.
        /// </summary>
        private static XElement Item(string sOrderNo, int iLineNo, string sItemNo, decimal dQty, params XElement[] children) =>
            new XElement("Item", sOrderNo == null ? null : new XElement("documentNumber", sOrderNo), new XElement("lineNumber", iLineNo),
                new XElement("number", sItemNo), new XElement("qtyToShip", dQty), children);

        /// <summary>
        /// The Lot points back to its order line through sourceRefNo, which holds the line number;
        /// sourceID is only written when an order number is given.
        /// </summary>
        private static XElement Lot(string sOrderNo, int iLineNo, string sItemNo, string sLotNo, decimal dQty) =>
            new XElement("Lot", sOrderNo == null ? null : new XElement("sourceID", sOrderNo), new XElement("itemNo", sItemNo),
                new XElement("sourceRefNo", iLineNo), new XElement("lotNo", sLotNo), new XElement("quantity", dQty));

        /// <summary>
        /// The Pack quantities under an Item must add up to its qtyToShip, or the export fails
        /// before writing anything.
        /// </summary>
        private static XElement Pack(string sSscc, decimal dQty) => new XElement("Pack", new XElement("sscc", sSscc), new XElement("qtyToShip", dQty));

        /// <summary>
        /// Reparses the XmlNode response as LINQ to XML and returns its direct ResponseStatus
        /// children in document order.
        /// </summary>
        private static XElement[] Statuses(XmlNode xmlResponse) => XElement.Parse(xmlResponse.OuterXml).Elements("ResponseStatus").ToArray();

        /// <summary>The key of the transaction of that type in a Successful response.</summary>
        private static string Key(XmlNode xmlResponse, string sTransactionType)
        {
            // A response that is not Successful fails here, before any key lookup.
            Assert.Equal("Successful", xmlResponse.Attributes["Status"].Value);
            // Single fails the test on zero or several matching Info statuses.
            return (string)Statuses(xmlResponse).Single(s => (string)s.Attribute("StatusSeverity") == "Info" && (string)s.Attribute("TransactionType") == sTransactionType).Attribute("TransactionKey");
        }

        /// <summary>
        /// Asserts an Error response with exactly one Error status and returns that status's
        /// message.
        /// </summary>
        private static string Error(XmlNode xmlResponse)
        {
            Assert.Equal("Error", xmlResponse.Attributes["Status"].Value);
            return (string)Assert.Single(Requests.Statuses(xmlResponse, "Error")).Attribute("StatusMessage");
        }

        /// <summary>
        /// Reads the whole record set and keeps records whose field, read as a string, equals the
        /// value. A record without the field yields null and never matches. The set's own order is
        /// kept, which the ordered assertions rely on.
        /// </summary>
        private JObject[] Where(string sSet, string sField, string sValue) =>
            _erp.Server.Records(Requests.Company, sSet).OfType<JObject>().Where(r => (string)r[sField] == sValue).ToArray();

        /// <summary>
        /// Fails the test unless exactly one record matches.
        /// </summary>
        private JObject One(string sSet, string sField, string sValue) => Assert.Single(Where(sSet, sField, sValue));
    }
}
