using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// 850s exported into the ERP stand-in: sales orders and quotes, sales invoices, consignment transfer orders.
    /// </summary>
    public class ExportSalesTests : IClassFixture<ErpFixture>
    {
        /// <summary>
        /// One server serves every test of the class, so records written by one test stay visible
        /// to the others.
        /// </summary>
        private readonly ErpFixture _erp;

        public ExportSalesTests(ErpFixture erp)
        {
            _erp = erp;
        }

        /// <summary>
        /// Options is a plain array, so that the trailing params can take several top-level content
        /// elements. The reply is returned as the host's XmlNode without parsing.
        /// </summary>
        private XmlNode Export(string sTransactionType, (string Name, string Value)[] options, params XElement[] content)
        {
            XElement xConfiguration = Requests.Configuration(_erp.Server.Root);
            xConfiguration.Add(options.Select(o => Requests.Param(o.Name, o.Value, "Configuration")));
            return Host.Run("ExportTransactions", Requests.Export(xConfiguration, sTransactionType, content));
        }

        /// <summary>
        /// Exact string match on one field; a missing field never matches a non-null value.
        /// </summary>
        private JObject[] Records(string sSet, string sField, string sValue) =>
            _erp.Server.Records(Requests.Company, sSet).OfType<JObject>().Where(r => (string)r[sField] == sValue).ToArray();

        /// <summary>The key of the one Info status of the transaction type, after checking the response is Successful.</summary>
        private static string Key(XmlNode xmlResponse, string sTransactionType)
        {
            // Assert.Single with a predicate both checks that exactly one Info status of this
            // transaction type exists and returns it.
            Assert.Equal("Successful", xmlResponse.Attributes["Status"].Value);
            return (string)Assert.Single(Requests.Statuses(xmlResponse, "Info"), s => (string)s.Attribute("TransactionType") == sTransactionType).Attribute("TransactionKey");
        }

        private static string Error(XmlNode xmlResponse)
        {
            Assert.Equal("Error", xmlResponse.Attributes["Status"].Value);
            // Requires exactly one Error status.
            return (string)Assert.Single(Requests.Statuses(xmlResponse, "Error")).Attribute("StatusMessage");
        }

        /// <summary>
        /// The PO number is written both as TRCPONumber and as externalDocumentNumber; any further
        /// content is appended after them.
        /// </summary>
        private static XElement Order(string sCustomer, string sPONumber, params object[] content) =>
            new XElement("SalesOrder", new XElement("sellToCustomerNumber", sCustomer), new XElement("TRCPONumber", sPONumber),
                new XElement("externalDocumentNumber", sPONumber), content);

        /// <summary>
        /// Each tuple becomes one Details element holding item number, quantity and unit price.
        /// </summary>
        private static XElement Lines(params (string Item, int Quantity, decimal Price)[] lines) =>
            new XElement("SalesOrderLines", lines.Select(l => new XElement("Details",
                new XElement("number", l.Item), new XElement("quantity", l.Quantity), new XElement("unitPrice", l.Price))));

        private static XElement Comment(string sText) => new XElement("Comments", new XElement("date", "2026-12-01"), new XElement("comment", sText));

        [Fact]
        public void PurchaseOrderBecomesAReleasedSalesOrderOfANewCustomerWithShipToAddressDimensionAndComments()
        {
            XElement xLines = Lines(("1000", 6, 38.5m), ("1100", 4, 25m));
            xLines.Element("Details").Add(Comment("Gift wrap"));

            XmlNode xmlResponse = Export("Purchase Order", new[] { ("NextDocNumbr.NEXTDOCNUMPREFIX", "SO"), ("NextDocNumbr.NEXTDOCUMENTNUMBER", "9101"),
                ("EnableCustomerCreationOnExport", "true"), ("CustomerVerificationonExport", "Customer Name"), ("AddNotExistShipToAddress", "true"),
                ("PriceVerification", "Assign the EDI Unit Price (Warning)"), ("OnAfterInsertPRIVARASalesOrder", "true"), ("ReleaseSalesOrderOnExport", "true") },
                Order("EDI-PINECREST", "PO-9101", new XElement("TRCStoreCode", "ST-14"),
                    new XElement("Customer", new XElement("name", "Pinecrest Trading"), new XElement("customerPostingGroup", "DOMESTIC"),
                        new XElement("CustomerAddress", new XElement("address", "7 Cedar Lane"), new XElement("city", "Boise")),
                        new XElement("Dimension", new XElement("Dimension_Code", "AREA"), new XElement("Dimension_Value_Code", "WEST"))),
                    new XElement("ShipToAddress", new XElement("shipToCode", "DC-14"), new XElement("shipToName", "Pinecrest DC 14"), new XElement("shipToCity", "Nampa")),
                    Comment("Call before delivery")),
                xLines);

            string sNumber = Key(xmlResponse, "Sales Order");
            // The configured prefix "SO" and counter 9101 give numbers starting "SO91"; the exact
            // value is not pinned.
            Assert.StartsWith("SO91", sNumber);
            Assert.Contains(Requests.Statuses(xmlResponse, "Warning"), s => ((string)s.Attribute("StatusMessage")).Contains("EDI price: 38.5"));
            string sCustomer = (string)Assert.Single(Records("PRIVARACustomerDetail", "name", "Pinecrest Trading"))["number"];
            Assert.Equal("WEST", (string)Assert.Single(Records("PRIVARADefaultDimension", "No", sCustomer))["Dimension_Value_Code"]);
            Assert.Equal("Nampa", (string)Assert.Single(Records("PRIVARACreateShipToAddress", "customerNo", sCustomer))["city"]);
            JObject xHeader = Assert.Single(Records("PRIVARASalesDocument", "number", sNumber));
            Assert.Equal(new[] { "Order", sCustomer, "PO-9101", "ST-14", "DC-14", "Pinecrest DC 14", "Released" },
                new[] { "documentType", "sellToCustomerNumber", "TRCPONumber", "TRCStoreCode", "shipToCode", "shipToName", "status" }.Select(f => (string)xHeader[f]));
            // 6 × 38.5 + 4 × 25 = 231 + 100 = 331.
            Assert.Equal(331m, (decimal)xHeader["amount"]);
            Assert.Equal(new[] { "1000:6:38.5", "1100:4:25" }, Records("PRIVARASalesDocumentLines", "documentNumber", sNumber).Select(l => $"{l["number"]}:{l["quantity"]}:{l["unitPrice"]}"));
            Assert.Equal(new[] { "10000:Gift wrap", "0:Call before delivery" }, Records("PRIVARACreateSOComments", "number", sNumber).Select(c => $"{c["documentLineNo"]}:{c["comment"]}"));
        }

        [Fact]
        public void PurchaseOrderBecomesASalesQuoteNumberedByTheErpWhenConfigured()
        {
            XmlNode xmlResponse = Export("Purchase Order", new[] { ("CreatePOas", "true"), ("NextDocNumbr.NEXTDOCNUMEMPTY", "true") },
                Order("C200", "RFQ-9102", new XElement("ShipToAddress", new XElement("shipToCode", "DC1"))), Lines(("1200", 20, 10m)));

            string sNumber = Key(xmlResponse, "Sales Quote");
            Assert.Equal("SQ9151", sNumber);
            JObject xHeader = Assert.Single(Records("PRIVARASalesDocument", "number", sNumber));
            Assert.Equal(new[] { "Quote", "C200", "Beta DC", "Open" }, new[] { "documentType", "sellToCustomerNumber", "shipToName", "status" }.Select(f => (string)xHeader[f]));
            Assert.Equal("Quote", (string)Assert.Single(Records("PRIVARASalesDocumentLines", "documentNumber", sNumber))["documentType"]);
        }

        [Fact]
        public void SalesInvoiceIsReleasedAndPosted()
        {
            XmlNode xmlResponse = Export("Sales Invoice", new[] { ("NextInvNumbr.NEXTDOCNUMEMPTY", "true"), ("ReleaseSalesInvoiceOnExport", "true"), ("PostSalesInvoiceOnExport", "true") },
                Order("C100", "PO-9103"), Lines(("1000", 3, 40m), ("1200", 10, 9.5m)));

            string sInvoice = Key(xmlResponse, "Sales Invoice");
            string sPosted = Key(xmlResponse, "Posted Sales Invoice");
            Assert.Equal("SI9151", sInvoice);
            // After posting, the unposted invoice header and lines no longer exist.
            Assert.Empty(Records("PRIVARASalesDocument", "number", sInvoice));
            Assert.Empty(Records("PRIVARASalesDocumentLines", "documentNumber", sInvoice));
            JObject xPosted = Assert.Single(Records("PRIVARAPostedInvoice", "number", sPosted));
            // preAssigneNumber links the posted invoice back to the unposted number SI9151.
            Assert.Equal(new[] { sInvoice, "C100", "PO-9103" }, new[] { "preAssigneNumber", "sellToCustomerNumber", "externalDocumentNumber" }.Select(f => (string)xPosted[f]));
            Assert.Equal(215m, (decimal)xPosted["amount"]);
            // Line amounts are 3 × 40 = 120 and 10 × 9.5 = 95, and together they give the 215
            // checked above.
            Assert.Equal(new[] { "1000:120", "1200:95" }, Records("PRIVARAPostedInvoiceLine", "documentNumber", sPosted).Select(l => $"{l["number"]}:{(decimal)l["lineAmount"]:0.##}"));
        }

        [Fact]
        public void ConsignmentPurchaseOrderBecomesAReleasedTransferOrderThroughTheApi()
        {
            XmlNode xmlResponse = Export("Purchase Order - Transfer Order", new[] { ("ReleaseSalesOrderOnExport", "true") },
                new XElement("Header", new XElement("sellToCustomerNumber", "C100"), new XElement("transferfromCode", "MAIN"), new XElement("transfertoCode", "CONS-C100"),
                    new XElement("externalDocumentNumber", "CPO-9104"), new XElement("shipment_Date", "2026-12-03"), new XElement("department_Code", "SALES")),
                new XElement("Lines", new XElement("Line", new XElement("number", "1100"), new XElement("quantity", 8), new XElement("unitOfMeasureCode", "PCS"))));

            string sNumber = Key(xmlResponse, "Transfer Order");
            Assert.Equal("TO9102", sNumber);
            JObject xHeader = Assert.Single(Records("transferOrders", "number", sNumber));
            // shipment_Date is stored as shipmentDate and department_Code as
            // shortcutDimension1Code.
            Assert.Equal(new[] { "MAIN", "CONS-C100", "CPO-9104", "2026-12-03", "SALES", "Released" },
                new[] { "transferfromCode", "transfertoCode", "externalDocumentNumber", "shipmentDate", "shortcutDimension1Code", "status" }.Select(f => (string)xHeader[f]));
            // The quantity to ship equals the whole quantity of 8.
            Assert.Equal("1100:8:8", Assert.Single(Records("transferOrderLines", "documentNumber", sNumber).Select(l => $"{l["number"]}:{l["quantity"]}:{l["qtytoShip"]}")));
        }

        [Fact]
        public void UnknownItemAnswersAnErrorAndTheCreatedOrderAndCustomerAreDeleted()
        {
            int iHeaders = _erp.Server.Records(Requests.Company, "PRIVARASalesDocument").Count;

            string sMessage = Error(Export("Purchase Order", new[] { ("NextDocNumbr.NEXTDOCNUMEMPTY", "true"), ("EnableCustomerCreationOnExport", "true"),
                ("CustomerVerificationonExport", "Customer Name") },
                Order("EDI-NOBODY", "PO-9105", new XElement("Customer", new XElement("name", "Nobody Ltd"), new XElement("customerPostingGroup", "DOMESTIC"))),
                Lines(("1000", 1, 40m), ("9999", 1, 5m))));

            Assert.Contains("9999 does not exist", sMessage);
            // An unchanged count shows the order created before item 9999 failed was deleted
            // again.
            Assert.Equal(iHeaders, _erp.Server.Records(Requests.Company, "PRIVARASalesDocument").Count);
            // The customer created during the export is deleted as well.
            Assert.Empty(Records("PRIVARACustomerDetail", "name", "Nobody Ltd"));
            Assert.Empty(Records("PRIVARACustomerList", "name", "Nobody Ltd"));
        }

        [Fact]
        public void DuplicatePurchaseOrderNumberOfTheSameStoreAnswersAnError()
        {
            string sMessage = Error(Export("Purchase Order", new[] { ("NextDocNumbr.NEXTDOCNUMEMPTY", "true"), ("DuplicatePO", "true") },
                Order("C100", "PO-9190", new XElement("TRCStoreCode", "ST-9")), Lines(("1200", 5, 10m))));

            Assert.Equal("The PO number PO-9190 with store code ST-9 has already existed in Dynamics 365.", sMessage);
            // The existing order remains the only one with this PO number.
            Assert.Equal("SO9190", (string)Assert.Single(Records("PRIVARASalesDocument", "TRCPONumber", "PO-9190"))["number"]);
        }

        [Fact]
        public void PriceDifferentFromTheErpsAnswersAnErrorWhenValidatedAndTheOrderIsDeletedWithItsLines()
        {
            int iHeaders = _erp.Server.Records(Requests.Company, "PRIVARASalesDocument").Count;
            int iLines = _erp.Server.Records(Requests.Company, "PRIVARASalesDocumentLines").Count;

            string sMessage = Error(Export("Purchase Order", new[] { ("NextDocNumbr.NEXTDOCNUMEMPTY", "true"),
                ("PriceVerification", "Validate EDI/Dynamics 365 Price (Error if Different)") },
                Order("C100", "PO-9106"), Lines(("1100", 2, 25m), ("1000", 1, 35m))));

            // Item 1100 at 25 passes the check; item 1000 at 35 differs from the ERP's 40, and the
            // message starts with it.
            Assert.StartsWith("Price difference for Item: 1000  EDI price: 35 Dynamics365 price: 40", sMessage);
            Assert.Equal(iHeaders, _erp.Server.Records(Requests.Company, "PRIVARASalesDocument").Count);
            // Both counts are unchanged, so the header and its lines were removed.
            Assert.Equal(iLines, _erp.Server.Records(Requests.Company, "PRIVARASalesDocumentLines").Count);
        }
    }
}
