/*
 * Lists and imports outbound sales documents through OutboundTestBase against the fixture's ERP:
 * order acknowledgements from orders and quotes, invoices, credit memos and their posted forms.
 * Each test first checks the keys the list gives for a document type, then imports one key and
 * inspects the header, line, lot and VAT elements of the transaction written for it. A key is the
 * document number plus a suffix for the document type, as in SO1001-POA. The last two tests cover
 * the list criteria and the OmitZeroInvCr setting.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    public class OutboundSalesTests : OutboundTestBase
    {
        public OutboundSalesTests(ErpFixture erp) : base(erp)
        {
        }

        [Fact]
        public void PurchaseOrderAcknowledgementFromASalesOrder()
        {
            Assert.Equal(new[] { "SO1001-POA", "SO1002-POA" }, List("Purchase Order Acknowledgement"));

            XElement xTransaction = Import("Purchase Order Acknowledgement", "SO1001-POA");

            XElement xHeader = xTransaction.Descendants("Header").Single();
            Assert.Equal("PO-7001", (string)xHeader.Element("externalDocumentNumber"));
            Assert.Equal("Bluebird Warehouse", (string)xHeader.Element("ShipToAddress").Element("shipToName"));
            // Lines come back in the order 1000 then 1100.
            Assert.Equal(new[] { "1000", "1100" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }

        [Fact]
        public void PurchaseOrderAcknowledgementFromASalesQuote()
        {
            Assert.Equal(new[] { "SQ1001-POA" }, List("Purchase Order Acknowledgement (Quote)"));

            XElement xTransaction = Import("Purchase Order Acknowledgement (Quote)", "SQ1001-POA");

            // An acknowledgement made from a quote keeps documentType Quote in its header.
            Assert.Equal("Quote", (string)xTransaction.Descendants("Header").Single().Element("documentType"));
            Assert.Equal(new[] { "3" }, Values(xTransaction, "quantity"));
        }

        [Fact]
        public void SalesInvoiceWithLotsAndVatAmountLines()
        {
            Assert.Equal(new[] { "SI1001-INV", "SI1002-INV" }, List("Invoice"));

            XElement xTransaction = Import("Invoice", "SI1001-INV");

            Assert.Equal(new[] { "LAN-0042" }, Values(xTransaction, "lotNo"));
            // VAT amount lines sit in their own VATAmountLines block, one per VAT identifier:
            // VAT20 with an amount of 10 and VAT10 with 3.
            Assert.Equal(new[] { "VAT20", "VAT10" }, Values(xTransaction.Descendants("VATAmountLines").Single(), "VAT_Identifier"));
            Assert.Equal(new[] { "10", "3" }, Values(xTransaction, "VAT_Amount"));
        }

        [Fact]
        public void SalesCreditMemoWithVatAmountLines()
        {
            Assert.Equal(new[] { "SCM1001-CM" }, List("Credit Memo"));

            XElement xTransaction = Import("Credit Memo", "SCM1001-CM");

            Assert.Equal(new[] { "5" }, Values(xTransaction, "VAT_Amount"));
            Assert.Equal(new[] { "1100" }, xTransaction.Descendants("Line").Select(l => (string)l.Element("number")));
        }

        [Fact]
        public void PostedSalesInvoiceWithItsLots()
        {
            Assert.Equal(new[] { "PSI1001-PINV" }, List("Posted Invoice"));

            XElement xTransaction = Import("Posted Invoice", "PSI1001-PINV");

            Assert.Equal(new[] { "LOT-A1", "LOT-A2" }, Values(xTransaction, "lotNo"));
            // Each Lot carries its own quantity: 2 for LOT-A1 and 1 for LOT-A2.
            Assert.Equal(new[] { "2", "1" }, xTransaction.Descendants("Lot").Select(l => (string)l.Element("quantity")));
            Assert.Equal(new[] { "24" }, Values(xTransaction, "VAT_Amount"));
        }

        [Fact]
        public void PostedSalesCreditMemo()
        {
            Assert.Equal(new[] { "PSCM1001-PCM" }, List("Posted Credit Memo"));

            XElement xTransaction = Import("Posted Credit Memo", "PSCM1001-PCM");

            Assert.Equal("C20000", (string)xTransaction.Descendants("Header").Single().Element("sellToCustomerNumber"));
            Assert.Equal(new[] { "4" }, Values(xTransaction, "VAT_Amount"));
        }

        [Fact]
        public void ListCriteriaNarrowTheDocuments()
        {
            // The number range SO1002 to SO1999 leaves out SO1001.
            Assert.Equal(new[] { "SO1002-POA" }, List("Purchase Order Acknowledgement",
                ("Document Number.Criteria", "RANGE"), ("Document Number.RangeFrom", "SO1002"), ("Document Number.RangeTo", "SO1999")));
            // The document date window keeps SO1001 only.
            Assert.Equal(new[] { "SO1001-POA" }, List("Purchase Order Acknowledgement",
                ("Document Date.StartDate", "2026-11-01"), ("Document Date.EndDate", "2026-11-10")));
            Assert.Equal(new[] { "SO1001-POA" }, List("Purchase Order Acknowledgement",
                ("Partner Name Selection.Criteria", "STARTSWITH"), ("Partner Name Selection.Value", "C10")));
            // CONTAINS takes several partner numbers separated by semicolons; C20000 selects
            // SO1002, and C99999 adds nothing.
            Assert.Equal(new[] { "SO1002-POA" }, List("Purchase Order Acknowledgement",
                ("Partner Name Selection.Criteria", "CONTAINS"), ("Partner Name Selection.Value", "C20000; C99999")));
            Assert.Equal(new[] { "SO1001-POA", "SO1002-POA" }, List("Purchase Order Acknowledgement", ("Order Status", "Purchase Order Acknowledgement:Open")));
            // STARTSWITH on document numbers ignores case, so si matches SI1001 and SI1002.
            Assert.Equal(new[] { "SI1001-INV", "SI1002-INV" }, List("Invoice",
                ("Document Number.Criteria", "STARTSWITH"), ("Document Number.Value", "si")));
        }

        [Fact]
        public void ZeroAmountInvoiceIsReportedAsAnErrorWhenConfigured()
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            // With OmitZeroInvCr set to Error, the zero-amount invoice SI1002 gets an Error status
            // while SI1001 is still imported.
            xConfiguration.Add(Requests.Param("OmitZeroInvCr", "Error", "Configuration"));

            // Host.Run is called directly because ImportAll asserts an overall Successful status.
            XmlNode xmlResponse = Host.Run("ImportTransactions", Requests.Import(xConfiguration, "Invoice", "SI1001-INV", "SI1002-INV"));

            XElement xError = Assert.Single(Requests.Statuses(xmlResponse, "Error"));
            Assert.Equal("SI1002-INV", (string)xError.Attribute("TransactionKey"));
            // Keys returns TransactionKey element texts before the keys of Transaction elements,
            // so SI1002 comes first and SI1001, the one transaction written, comes last.
            Assert.Equal(new[] { "SI1002-INV", "SI1001-INV" }, Requests.Keys(xmlResponse));
        }
    }
}
