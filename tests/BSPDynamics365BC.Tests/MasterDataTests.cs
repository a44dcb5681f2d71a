/*
 * Exercises the plug-in's connection check and its master-data lookups for partners, addresses and
 * items through the host against the shared ErpFixture. Most tests build a request from
 * Requests.Configuration plus lookup parameters, run it by operation name and read element texts
 * from the XmlNode reply through Values. The last test creates the plug-in itself, so it can call
 * Connect, a lookup and Disconnect in that order on one instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    public class MasterDataTests : IClassFixture<ErpFixture>
    {
        private readonly ErpFixture _erp;

        public MasterDataTests(ErpFixture erp)
        {
            _erp = erp;
        }

        /// <summary>
        /// Re-parses the DOM node as LINQ to XML and returns the text of every matching descendant
        /// in document order, so array assertions also check the plug-in's ordering.
        /// </summary>
        private static string[] Values(XmlNode xmlResponse, string sElement)
        {
            return XElement.Parse(xmlResponse.OuterXml).Descendants(sElement).Select(e => e.Value).ToArray();
        }

        [Fact]
        public void TestConnectionSucceedsWithTheUserAndAccessKey()
        {
            // A successful TestConnection gives null rather than a response node.
            Assert.Null(Host.Run("TestConnection", Requests.Request(Requests.Configuration(_erp.Server.Root))));
        }

        [Fact]
        public void TestConnectionWithAWrongKeyFailsWithTheErpsRefusal()
        {
            // A refused connection surfaces as an exception, not as an Error status, and its
            // message carries the HTTP 401.
            var ex = Assert.ThrowsAny<Exception>(() => Host.Run("TestConnection", Requests.Request(Requests.Configuration(_erp.Server.Root, "WrongKey"))));
            Assert.Contains("401", ex.Message);
        }

        [Fact]
        public void TestConnectionInOAuthModeSendsThePlatformsAccessToken()
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root, "WrongKey");
            // The wrong access key is kept, so the success below rests on the OAuth access token
            // alone.
            xConfiguration.Elements().Single(p => (string)p.Attribute("Name") == "Credential Type").Value = "OAuth2 - User Impersonation";
            xConfiguration.Add(Requests.Param("EnableOAuth2", "true", "Configuration"), Requests.Param("OAuth.AccessToken", Requests.Token, "Configuration"));

            Assert.Null(Host.Run("TestConnection", Requests.Request(xConfiguration)));
        }

        [Fact]
        public void PartnerListGivesTheCustomersMatchingTheNameCriteriaInNameOrder()
        {
            // Starts With c matches both customers regardless of case, and Partner Value Name
            // orders by name, so C200 Beta Market comes before C100 Zeta Stores.
            var xmlResponse = Host.Run("GetPartnerList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Partner Type", "CUSTOMER"), Requests.Param("Match Name.Criteria", "Starts With"),
                Requests.Param("Match Name.Value", "c"), Requests.Param("Partner Value", "Name")));

            Assert.Equal("Successful", xmlResponse.Attributes["Status"].Value);
            Assert.Equal(new[] { "C200", "C100" }, Values(xmlResponse, "CUSTOMERID"));
            Assert.Equal(new[] { "Beta Market", "Zeta Stores" }, Values(xmlResponse, "CUSTOMERNAME"));
        }

        [Fact]
        public void PartnerListGivesTheVendorsInTheNumberRangeOrContainingTheValue()
        {
            // The range V150 to V300 takes in V200 and V300, upper bound included, and leaves out
            // V100.
            var xmlRange = Host.Run("GetPartnerList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Partner Type", "VENDOR"), Requests.Param("Match Name.Criteria", "RANGE"),
                Requests.Param("Match Name.RangeFrom", "V150"), Requests.Param("Match Name.RangeTo", "V300")));
            // CONTAINS with the value 1 matches V100 alone among the vendors.
            var xmlContains = Host.Run("GetPartnerList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Partner Type", "VENDOR"), Requests.Param("Match Name.Criteria", "CONTAINS"),
                Requests.Param("Match Name.Value", "1")));

            Assert.Equal(new[] { "V200", "V300" }, Values(xmlRange, "CUSTOMERID"));
            Assert.Equal(new[] { "V100" }, Values(xmlContains, "CUSTOMERID"));
        }

        [Fact]
        public void AddressListGivesTheDefaultAndTheMatchingShipToAddresses()
        {
            // Matching customer C100 gives a Default entry for the customer's own address,
            // followed by its ship-to codes DC1 and STORE9.
            var xmlResponse = Host.Run("GetAddressList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Ship Type", "CUSTOMER"), Requests.Param("Match Name.Criteria", "STARTSWITH"),
                Requests.Param("Match Name.Value", "C100")));
            // Filtering on ship-to names alone returns every customer with a ship-to starting with
            // DC, here C100 and C200.
            var xmlShipTo = Host.Run("GetAddressList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Ship Type", "CUSTOMER"), Requests.Param("Ship To Name.Criteria", "STARTSWITH"),
                Requests.Param("Ship To Name.Value", "DC")));
            // Both filters together narrow C100's ship-tos to the range DC to E, which takes in
            // DC1 but not STORE9.
            var xmlShipToRange = Host.Run("GetAddressList", Requests.Request(Requests.Configuration(_erp.Server.Root),
                Requests.Param("Ship Type", "CUSTOMER"), Requests.Param("Match Name.Criteria", "STARTSWITH"), Requests.Param("Match Name.Value", "C100"),
                Requests.Param("Ship To Name.Criteria", "RANGE"), Requests.Param("Ship To Name.RangeFrom", "DC"), Requests.Param("Ship To Name.RangeTo", "E")));

            Assert.Equal(new[] { "Default", "DC1", "STORE9" }, Values(xmlResponse, "CUSTOMERNAME"));
            Assert.Equal(new[] { "1 First St", "10 Dock Rd", "11 Main St" }, Values(xmlResponse, "ADDRESSLINE1"));
            Assert.Equal(new[] { "C100", "C200" }, Values(xmlShipTo, "CUSTOMERID"));
            Assert.Equal(new[] { "DC1" }, Values(xmlShipToRange, "CUSTOMERNAME"));
        }

        [Fact]
        public void ItemListGivesAllItemsOrThoseOfOneType()
        {
            // ITEMTYPE All lists every item, and Service narrows the list to S-1.
            var xmlAll = Host.Run("GetItemList", Requests.Request(Requests.Configuration(_erp.Server.Root), Requests.Param("ITEMTYPE", "All")));
            var xmlService = Host.Run("GetItemList", Requests.Request(Requests.Configuration(_erp.Server.Root), Requests.Param("ITEMTYPE", "Service")));

            Assert.Equal(new[] { "I-1", "I-2", "S-1" }, Values(xmlAll, "INVENTORYID"));
            Assert.Equal(new[] { "S-1" }, Values(xmlService, "INVENTORYID"));
            Assert.Equal(new[] { "Setup" }, Values(xmlService, "DESCRIPTION"));
        }

        [Fact]
        public void DisconnectClosesThePluginsClient()
        {
            // The plug-in is created by reflection from the host's assembly and type names, with
            // non-public constructors allowed, so its methods can be called directly instead of
            // through Host.Run.
            var plugin = (BSPBasePlugin)Activator.CreateInstance(Assembly.Load(Host.PluginAssembly).GetType(Host.PluginType, true), true);
            XmlElement xmlRequest = Requests.Request(Requests.Configuration(_erp.Server.Root), Requests.Param("ITEMTYPE", "All"));
            // The same request serves both to connect and for the item lookup.
            plugin.Connect(xmlRequest);
            Assert.Equal("Successful", plugin.GetItemList(xmlRequest).Attributes["Status"].Value);

            plugin.Disconnect();

            // After Disconnect the same call reports Error with no items rather than throwing.
            XmlNode xmlResponse = plugin.GetItemList(xmlRequest);
            Assert.Equal("Error", xmlResponse.Attributes["Status"].Value);
            Assert.Empty(Values(xmlResponse, "INVENTORYID"));
        }
    }
}
