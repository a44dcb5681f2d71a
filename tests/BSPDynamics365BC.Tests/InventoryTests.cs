/*
 * Runs inventory reports and item catalogs through the host's ImportTransactions against the
 * fixture's ERP and checks which item rows come back. Pull builds a PullFromTravis configuration
 * with a zero interval and 100 records per pull. It then appends the test's own parameters and
 * imports key 0 through the base class's Import, so each test only varies the filters. ItemsAt
 * flattens each Item into ItemNo@locationCode, so one ordered array assertion covers both item and
 * location.
 */
using System.Linq;
using System.Xml.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// The 846 inventory report and the 832 item catalog, pulled with key 0. The stand-in holds one
    /// inventory item row per location filter value the report asks for.
    /// </summary>
    public class InventoryTests : OutboundTestBase
    {
        public InventoryTests(ErpFixture erp) : base(erp)
        {
        }

        /// <summary>Pulls one inventory type with the given request parameters.</summary>
        private XElement Pull(string sInventoryType, params (string Name, string Value)[] parameters)
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            xConfiguration.Add(Requests.Param("Processing Mode", "PullFromTravis"), Requests.Param("Inventory Type", sInventoryType),
                Requests.Param("Interval", "0"), Requests.Param("Pull Record Each Time", "100"));
            // Test parameters are added after the four fixed ones and do not replace them.
            xConfiguration.Add(parameters.Select(p => Requests.Param(p.Name, p.Value)));
            // The inventory type is also the transaction type, and 0 is the one key the report
            // list gives.
            return Import(sInventoryType, "0", xConfiguration);
        }

        /// <summary>
        /// An Item without a locationCode element casts to null, which string concatenation treats
        /// as empty, giving for example "I-1@".
        /// </summary>
        private static string[] ItemsAt(XElement xTransaction) =>
            xTransaction.Descendants("Item").Select(i => (string)i.Element("ItemNo") + "@" + (string)i.Element("locationCode")).ToArray();

        [Fact]
        public void InventoryReportListsOnePlaceholderAndPullsEveryItemPerLocation()
        {
            // StatusOnly mode only lists, and the report gives the single placeholder key 0
            // whatever items exist.
            var xmlList = Host.Run("GetTransactionList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Processing Mode", "StatusOnly"), Requests.Param("Inventory Type", "Inventory Report")));
            Assert.Equal(new[] { "0" }, Requests.Keys(xmlList));

            XElement xTransaction = Pull("Inventory Report", ("IfPullItemXRef", "true"), ("PullItemXRefFor", "C100"));

            // Rows run item first, then location; S-1 has no location, reports as Unspecified and
            // has inventory 0.
            Assert.Equal(new[] { "I-1@NORTH", "I-1@SOUTH", "I-2@NORTH", "S-1@Unspecified" }, ItemsAt(xTransaction));
            Assert.Equal(new[] { "5", "7", "3", "0" }, Values(xTransaction, "inventory"));
            // Cross references are asked for customer C100 only, and two rows carry its number
            // Z-WIDGET.
            Assert.Equal(new[] { "Z-WIDGET", "Z-WIDGET" }, Values(xTransaction, "crossReferenceNumber"));
        }

        [Fact]
        public void LocationItemTypeCategoryAndPostingGroupNarrowTheInventoryReport()
        {
            // The location is given in lower case yet matches NORTH, and the item types are one
            // pipe-separated value.
            XElement xTransaction = Pull("Inventory Report", ("Location Code", "north"), ("Item Types", "Inventory|Non-Inventory"),
                ("Item Category", "PARTS"), ("Prod Posting Group", "RETAIL"));

            Assert.Equal(new[] { "I-1@NORTH" }, ItemsAt(xTransaction));
        }

        [Fact]
        public void AnUnknownLocationCodeIsRefused()
        {
            // Built by hand rather than through Pull because Import asserts a Successful status,
            // which this refused request does not get.
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            xConfiguration.Add(Requests.Param("Processing Mode", "PullFromTravis"), Requests.Param("Inventory Type", "Inventory Report"),
                Requests.Param("Location Code", "WEST"));

            var xmlResponse = Host.Run("ImportTransactions", Requests.Import(xConfiguration, "Inventory Report", "0"));

            // The error text names both the rejected value and the field it was given for.
            Assert.Equal("WEST in locationCode is not valid.", (string)Requests.Statuses(xmlResponse, "Error").First().Attribute("StatusMessage"));
        }

        [Fact]
        public void SummedAcrossLocationsEachItemComesOnceWithEveryLocation()
        {
            // With summing on, each item comes once and its locationCode joins every location with
            // semicolons.
            XElement xTransaction = Pull("Inventory Report", ("Sum Across Location", "True"), ("Pull All Fields", "True"), ("Item Types", "Inventory"));

            Assert.Equal(new[] { "I-1@NORTH;SOUTH;Unspecified", "I-2@NORTH;SOUTH;Unspecified" }, ItemsAt(xTransaction));
            // a location with no item filter
            Assert.Equal(new[] { "I-1@NORTH", "I-2@NORTH" }, ItemsAt(Pull("Inventory Report", ("Sum Across Location", "True"), ("Location Code", "north"))));
        }

        [Fact]
        public void ItemCatalogWithAttributesVariantsTranslationsCrossReferencesAndTheCustomersPrices()
        {
            // The StartDate and EndDate suffixes carry the two ends of one price-list date range,
            // and prices are scoped to customer C100 and currency USD.
            XElement xTransaction = Pull("Catalog", ("Item Types", "Inventory"), ("Pull All Fields", "True"), ("Pull Item Variant Details", "True"),
                ("Pull Item Translation", "True"), ("IfPullItemXRef", "true"), ("Pull Item Price List", "True"), ("Customer No", "C100"),
                ("Currency Code", "USD"), ("Price List Date.StartDate", "2024-06-01"), ("Price List Date.EndDate", "2024-06-30"));

            XElement xWidget = xTransaction.Descendants("Item").First();
            Assert.Equal(new[] { "I-1", "I-2" }, xTransaction.Descendants("Item").Select(i => (string)i.Element("ItemNo")));
            // The first value is empty, and the next two are I-1's stock of 5 and 7, the same
            // figures the report gives for NORTH and SOUTH.
            Assert.Equal(new[] { "", "5", "7" }, Values(xWidget, "Location_Inventory_Qty"));
            // The item's one variant, RED, is at NORTH with 2 on hand.
            Assert.Equal(new[] { "RED", "NORTH", "2" }, new[] { "Code", "Location_Code", "Qty_on_Hand" }.Select(s => (string)xWidget.Descendants("Variant").Single().Element(s)));
            Assert.Equal(new[] { "Bauteil" }, Values(xWidget.Element("Translations"), "Description"));
            Assert.Equal(new[] { "Color=Red" }, xWidget.Descendants("Attribute").Select(a => a.Element("Name").Value + "=" + a.Element("Value").Value));
            Assert.Equal(new[] { "Z-WIDGET", "B-GADGET" }, Values(xTransaction, "crossReferenceNumber"));
            Assert.Equal(new[] { "P1", "P2" }, Values(xTransaction, "Price_List_Code"));
        }

        [Fact]
        public void ItemCatalogOptionsOffLeaveOutVariantStockTranslationsCrossReferencesAndPrices()
        {
            // With no Item Types filter the service item S-1 is included too.
            XElement xTransaction = Pull("Catalog", ("Pull All Fields", "True"));

            Assert.Equal(new[] { "I-1", "I-2", "S-1" }, xTransaction.Descendants("Item").Select(i => (string)i.Element("ItemNo")));
            // Without Pull Item Variant Details the variant keeps its code, but its Location_Code
            // comes back empty.
            Assert.Equal(new[] { "RED", "" }, new[] { "Code", "Location_Code" }.Select(s => (string)xTransaction.Descendants("Variant").Single().Element(s)));
            // Joining the three searches lets one Empty assertion cover every option left off.
            Assert.Empty(xTransaction.Descendants("Translation").Concat(xTransaction.Descendants("CrossReference")).Concat(xTransaction.Descendants("Price_List_Code")));
        }
    }
}
