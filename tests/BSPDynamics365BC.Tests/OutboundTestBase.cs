/*
 * Gives outbound test classes a shared ErpFixture and three helpers around Host.Run: List for the
 * keys of GetTransactionList, ImportAll for the parsed ImportTransactions response, and Import for
 * a single transaction. Each helper asserts a Successful status before it returns, so a failing
 * call stops the test at that point.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// Lists and imports outbound documents through the example host against the ERP stand-in.
    /// </summary>
    public abstract class OutboundTestBase : IClassFixture<ErpFixture>
    {
        protected readonly ErpFixture _erp;

        protected OutboundTestBase(ErpFixture erp)
        {
            _erp = erp;
        }

        /// <summary>
        /// Unnamed criteria tuples are matched against list parameter names, and any parameter left
        /// out is sent empty.
        /// </summary>
        protected string[] List(string sDocumentType, params (string, string)[] criteria)
        {
            XmlNode xmlResponse = Host.Run("GetTransactionList", Requests.List(_erp.Server.Root, sDocumentType, criteria));
            Assert.Equal("Successful", xmlResponse.Attributes["Status"].Value);
            return Requests.Keys(xmlResponse);
        }

        /// <summary>Imports keys and gives the response.</summary>
        protected XElement ImportAll(string sTransactionType, XElement xConfiguration, params string[] keys)
        {
            // A null configuration falls back to the default one for the fixture's root URL.
            XmlNode xmlResponse = Host.Run("ImportTransactions", Requests.Import(xConfiguration ?? Requests.Configuration(_erp.Server.Root), sTransactionType, keys));
            Assert.Equal("Successful", xmlResponse.Attributes["Status"].Value);
            return XElement.Parse(xmlResponse.OuterXml);
        }

        /// <summary>Imports one key and gives the transaction written for it.</summary>
        protected XElement Import(string sTransactionType, string sKey, XElement xConfiguration = null)
        {
            XElement xResponse = ImportAll(sTransactionType, xConfiguration, sKey);
            // Import also requires an Info status for the key, then picks its Transaction; Single
            // throws if no transaction or more than one carries that key.
            Assert.Contains(xResponse.Elements("ResponseStatus"), status => (string)status.Attribute("StatusSeverity") == "Info" && (string)status.Attribute("TransactionKey") == sKey);
            return xResponse.Descendants("Transaction").Single(t => (string)t.Attribute("TransactionKey") == sKey);
        }

        /// <summary>
        /// Texts come in document order, so callers can assert ordered arrays.
        /// </summary>
        protected static string[] Values(XElement xEle, string sName) => xEle.Descendants(sName).Select(e => e.Value).ToArray();
    }
}
