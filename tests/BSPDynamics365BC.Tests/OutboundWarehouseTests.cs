/*
 * Lists and imports warehouse and transfer documents through OutboundTestBase: transfer orders and
 * shipments, 3PL purchase orders, warehouse shipments and receipts, and transport bookings. Keys
 * join the document number with suffixes for the source, as in WS7001-WS-WSO-2. Tests that list
 * warehouse documents pass a Revision Number criterion, and that revision reappears as the last
 * segment of each key. Each test checks the listed keys first and then the content of the imported
 * transaction.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    public class OutboundWarehouseTests : OutboundTestBase
    {
        public OutboundWarehouseTests(ErpFixture erp) : base(erp)
        {
        }

        [Fact]
        public void TransferOrderWithItsAddressesAndLots()
        {
            Assert.Equal(new[] { "TO4001-TO" }, List("Transfer Order"));

            XElement xTransaction = Import("Transfer Order", "TO4001-TO");

            XElement xHeader = xTransaction.Descendants("Header").Single();
            // Ship-to and pay-to addresses are nested in the header, and each holds an
            // address-line element with the same name as its parent.
            Assert.Equal("5 Quay Road", (string)xHeader.Element("ShipToAddress").Element("ShipToAddress"));
            Assert.Equal("100 Harbor Street", (string)xHeader.Element("PayToAddress").Element("PayToAddress"));
            Assert.Equal(new[] { "BAG-9" }, Values(xTransaction, "lotNo"));
        }

        [Fact]
        public void PurchaseOrderForA3plWarehouse()
        {
            Assert.Equal(new[] { "PO2003-POWHS" }, List("Purchase Order - WHS - 3PL"));

            XElement xTransaction = Import("Purchase Order - WHS - 3PL", "PO2003-POWHS");

            Assert.Equal(new[] { "1200" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }

        [Fact]
        public void TransferShipmentWithTheLotsThatLeftItsLocation()
        {
            Assert.Equal(new[] { "TS6001-TS" }, List("Transfer Shipment"));

            XElement xTransaction = Import("Transfer Shipment", "TS6001-TS");

            Assert.Equal(new[] { "LAN-0040" }, Values(xTransaction, "lotNo"));
            // The shipment lists only the lot that left, with quantity 3.
            Assert.Equal(new[] { "3" }, xTransaction.Descendants("Lot").Select(l => (string)l.Element("quantity")));
        }

        [Fact]
        public void WarehouseShipmentOfASalesOrder()
        {
            // Revision 2 becomes the key's last segment.
            Assert.Equal(new[] { "WS7001-WS-WSO-2" }, List("Warehouse Order - Shipment", ("Revision Number", "2")));

            XElement xTransaction = Import("Warehouse Order - Shipment", "WS7001-WS-WSO-2");

            Assert.Equal("Main Warehouse", (string)xTransaction.Descendants("ShipFromAddress").Single().Element("Name"));
            // Comments nest: a Comment element inside WhseShipComment holds an inner Comment
            // element with the text.
            Assert.Equal("Call before delivery", (string)xTransaction.Descendants("WhseShipComment").Single().Element("Comment").Element("Comment"));
            // The shipment wraps its source order as an Order element with its own header and
            // lines.
            XElement xOrder = xTransaction.Descendants("Order").Single();
            Assert.Equal("SO1002", (string)xOrder.Element("Header").Element("number"));
            Assert.Equal("Gift wrap", (string)xOrder.Descendants("Line").Single().Element("UDF1"));
        }

        [Fact]
        public void WarehouseShipmentOfATransferOrder()
        {
            Assert.Equal(new[] { "WS7002-WS-WSO-1" }, List("Transfer Order - Warehouse Shipment", ("Revision Number", "1")));

            XElement xTransaction = Import("Transfer Order - Warehouse Shipment", "WS7002-WS-WSO-1");

            XElement xOrder = xTransaction.Descendants("Order").Single();
            Assert.Equal("TO4001", (string)xOrder.Element("Header").Element("number"));
            // qtyToShip, not quantity, carries the amount on a warehouse shipment line.
            Assert.Equal(new[] { "12" }, xOrder.Descendants("Line").Select(l => (string)l.Element("qtyToShip")));
        }

        [Fact]
        public void TransferOrderShipment()
        {
            Assert.Equal(new[] { "TO4001-TO-WSO" }, List("Transfer Order - Shipment"));

            XElement xTransaction = Import("Transfer Order - Shipment", "TO4001-TO-WSO");

            Assert.Equal(new[] { "1000", "1200" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }

        [Fact]
        public void TransportBookingsOfASalesOrderAWarehouseShipmentAndAWarehouseReceipt()
        {
            // Revision Number ALL lists the bookings of every source, and the list order differs
            // from the order of the keys given to the import below.
            Assert.Equal(new[] { "WS7001-WS-TB-2", "SO1001-SO-TB", "WR8001-WR-TB-3" }, List("Transport Booking", ("Revision Number", "ALL")));

            // All three keys go in one request; the local Transaction function picks each result
            // by its key attribute.
            XElement xResponse = ImportAll("Transport Booking", null, "SO1001-SO-TB", "WS7001-WS-TB-2", "WR8001-WR-TB-3");

            XElement Transaction(string sKey) => xResponse.Descendants("Transaction").Single(t => (string)t.Attribute("TransactionKey") == sKey);
            // First is used because the sales order booking is not shown to hold a single
            // shippingAgentCode.
            Assert.Equal("FEDEX", (string)Transaction("SO1001-SO-TB").Descendants("shippingAgentCode").First());
            // For the warehouse-shipment booking the agent is read from the header, where it
            // differs from the sales order's FEDEX.
            Assert.Equal("UPS", (string)Transaction("WS7001-WS-TB-2").Descendants("Header").Single().Element("shippingAgentCode"));
            Assert.Equal("0.8", (string)Transaction("WS7001-WS-TB-2").Descendants("Line").Single().Element("grossWeight"));
            Assert.Equal("WR8001", (string)Transaction("WR8001-WR-TB-3").Descendants("WhseReceiptNumber").Single());
        }

        [Fact]
        public void WarehouseReceiptOfAPurchaseOrder()
        {
            Assert.Equal(new[] { "WR8001-PO-WR-3" }, List("Warehouse Receipt - Purchase Order", ("Revision Number", "3")));

            XElement xTransaction = Import("Warehouse Receipt - Purchase Order", "WR8001-PO-WR-3");

            // The outer Comment element holds an inner Comment with the text, and only the first
            // is checked.
            Assert.Equal("Check seals", (string)xTransaction.Descendants("Comment").First().Element("Comment"));
            Assert.Equal(new[] { "1000", "1100" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
            Assert.Equal(new[] { "BAG-10" }, Values(xTransaction, "lotNo"));
        }

        [Fact]
        public void WarehouseReceiptOfATransferOrder()
        {
            Assert.Equal(new[] { "WR8002-TO-WR-1" }, List("Warehouse Receipt - Transfer Order", ("Revision Number", "1")));

            XElement xTransaction = Import("Warehouse Receipt - Transfer Order", "WR8002-TO-WR-1");

            // The receipt from the transfer order carries lot BAG-9, the same lot as transfer
            // order TO4001.
            Assert.Equal(new[] { "BAG-9" }, Values(xTransaction, "lotNo"));
        }
    }
}
