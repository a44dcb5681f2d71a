/*
 * Tests for the outbound direction, where documents are read out of the ERP fixture and turned
 * into transaction XML: warehouse shipping orders, advance ship notices, purchase orders and their
 * changes, and sales return orders. Each test lists the keys available for a transaction type,
 * then imports one or more of them through List, Import and ImportAll, which it inherits from
 * OutboundTestBase, and inspects the resulting XML. The keys are the document number plus a suffix
 * for the type, such as "-WSO", "-ASN", "-PO", "-POC-2" and "-SRO".
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    public class OutboundOrderTests : OutboundTestBase
    {
        /// <summary>
        /// The fixture goes to the base class, which the inherited helpers use.
        /// </summary>
        public OutboundOrderTests(ErpFixture erp) : base(erp)
        {
        }

        [Fact]
        public void WarehouseShippingOrderFromASalesOrderWithCommentsAndLots()
        {
            Assert.Equal(new[] { "SO1001-WSO", "SO1002-WSO" }, List("Sales Order"));

            XElement xTransaction = Import("Warehouse Shipping Order", "SO1001-WSO");

            Assert.Equal("Deliver to dock 4", (string)xTransaction.Descendants("Header").Single().Element("Comment").Element("comment"));
            XElement xLine = xTransaction.Descendants("Line").Single(l => (string)l.Element("lineNumber") == "20000");
            Assert.Equal("Fragile", (string)xLine.Element("Comment").Element("comment"));
            // The lot on the order reaches the transaction as a single lotNo value.
            Assert.Equal(new[] { "BAG-7" }, Values(xTransaction, "lotNo"));
        }

        [Fact]
        public void AdvanceShipNoticeOfEachTypeWithPackagesPalletsAndLots()
        {
            Assert.Equal(new[] { "SH5001-ASN", "SH5002-ASN", "SH5003-ASN", "SH5004-ASN", "SH5005-ASN", "SH5006-ASN" }, List("Advance Ship Notice"));

            // SH5004-ASN is listed but left out of this import.
            XElement xResponse = ImportAll("Advance Ship Notice", null, "SH5001-ASN", "SH5002-ASN", "SH5003-ASN", "SH5005-ASN", "SH5006-ASN");

            // Finds the response transaction by key and returns its single child, whose element
            // name is the ASN layout chosen for that shipment.
            XElement Type(string sKey) => xResponse.Descendants("Transaction").Single(t => (string)t.Attribute("TransactionKey") == sKey).Elements().Single();
            // The five shipments each produce a different layout, in the order given.
            Assert.Equal(new[] { "AdvanceShipNoticeSOIP", "AdvanceShipNoticeSOPI", "AdvanceShipNoticeSOI", "AdvanceShipNoticeSOTPI", "AdvanceShipNoticeSOITP" },
                new[] { "SH5001-ASN", "SH5002-ASN", "SH5003-ASN", "SH5005-ASN", "SH5006-ASN" }.Select(sKey => Type(sKey).Name.LocalName));
            // In SOIP, lots sit under Item, then Package, then Lot.
            Assert.Equal(new[] { "BAG-7", "LAN-0042" }, Type("SH5001-ASN").Descendants("Item").Select(i => (string)i.Element("Package").Element("Lot").Element("lotNo")));
            // In SOPI, the nesting is reversed: Package, then Item, then Lot.
            Assert.Equal("BAG-8", (string)Type("SH5002-ASN").Descendants("Package").Single().Element("Item").Element("Lot").Element("lotNo"));
            XElement xSoiLine = Type("SH5003-ASN").Descendants("Line").Single();
            // The ?. turns a missing Lot into a null that fails the comparison, rather than an
            // exception.
            Assert.Equal(new[] { "1200", "BOT-53" }, new[] { (string)xSoiLine.Element("number"), (string)xSoiLine.Element("Lot")?.Element("lotNo") });
            // Distinct collapses the repeated palletUCC values to the single pallet.
            Assert.Equal(new[] { "000123450000000017" }, Values(Type("SH5005-ASN").Element("Shipment").Element("Order").Element("Tare"), "palletUCC").Distinct());
            Assert.Equal(2, Type("SH5005-ASN").Descendants("Tare").Single().Elements("Package").Count());
            // In SOITP, the tare appears under items rather than above them; two items carry one.
            Assert.Equal(2, Type("SH5006-ASN").Descendants("Item").Count(i => i.Element("Tare") != null));
        }

        [Fact]
        public void AdvanceShipNoticeLineSplitOverTwoPackagesIsWrittenWithItsTotalUnderACommaDecimalCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE formats decimals with a comma, so this checks that the quantity is still
            // written as "2.5".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XElement xTransaction = Import("Advance Ship Notice", "SH5007-ASN");

                Assert.Equal(new[] { "2.5" }, xTransaction.Descendants("Item").Select(i => (string)i.Element("quantity")));
            }
            finally
            {
                // Restoring the culture in finally keeps later tests on the original culture even
                // if an assertion throws.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AdvanceShipNoticesOfOnePurchaseOrderAreConsolidated()
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            // Consolidation is turned on by adding this parameter to a fresh configuration passed
            // to ImportAll.
            xConfiguration.Add(Requests.Param("ConsolidatedBy", "Purchase Order Number", "Configuration"));

            XElement xResponse = ImportAll("Advance Ship Notice", xConfiguration, "SH5001-ASN", "SH5004-ASN");

            // Two keys go in but only one transaction comes out, keyed by the first.
            XElement xTransaction = xResponse.Element("ResponseData").Elements("Transaction").Single();
            Assert.Equal("SH5001-ASN", (string)xTransaction.Attribute("TransactionKey"));
            Assert.Equal(new[] { "SH5001", "SH5004" }, xTransaction.Descendants("Order").Select(o => (string)o.Element("number")));
            // The response also lists both source keys under ConsolidatedTransactions.
            Assert.Equal(new[] { "SH5001-ASN", "SH5004-ASN" }, Values(xResponse.Descendants("ConsolidatedTransactions").Single(), "TransactionKey"));
        }

        [Fact]
        public void PurchaseOrder()
        {
            Assert.Equal(new[] { "PO2001-PO", "PO2002-PO" }, List("Purchase Order"));

            XElement xTransaction = Import("Purchase Order", "PO2001-PO");

            XElement xHeader = xTransaction.Descendants("Header").Single();
            Assert.Equal("60", (string)xHeader.Element("totalTax"));
            Assert.Equal(new[] { "1000", "1100" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }

        [Fact]
        public void PurchaseOrderChangeOfARevision()
        {
            // The revision parameter filters the change list: revision 2 has a key, revision 3 has
            // none.
            Assert.Equal(new[] { "PO2002-POC-2" }, List("Purchase Order Change", ("Revision Number", "2")));
            Assert.Empty(List("Purchase Order Change", ("Revision Number", "3")));

            XElement xTransaction = Import("Purchase Order Change", "PO2002-POC-2");

            Assert.Equal(new[] { "1200" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }

        [Fact]
        public void SalesReturnOrderWithItsComment()
        {
            Assert.Equal(new[] { "SR3001-SRO" }, List("Sales Return Order"));

            XElement xTransaction = Import("Sales Return Order", "SR3001-SRO");

            Assert.Equal("Damaged in transit", (string)xTransaction.Descendants("Header").Single().Element("Comment").Element("comment"));
            Assert.Equal(new[] { "1200" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }
    }
}
