using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// Builds the platform's request XML: the configuration parameters that connect the plug-in
    /// to an ERP, the request's own parameters, and for an export the transaction.
    /// </summary>
    internal static class Requests
    {
        public const string Company = "Test Company";
        public const string User = "TESTUSER";
        public const string Key = "TestKey";
        public const string Token = "TestToken";

        public static XElement Configuration(string sRootUrl, string sKey = Key)
        {
            return new XElement("Parameters",
                Param("ResquestURL", sRootUrl, "Configuration"),
                Param("CompanyName", Company, "Configuration"),
                Param("Credential Type", "NavUserPassword", "Configuration"),
                Param("UserID", User, "Configuration"),
                Param("Password", "secret", "Configuration"),
                Param("AccessKey", sKey, "Configuration"));
        }

        public static XElement Param(string sName, string sValue, string sType = "Parameter")
        {
            return new XElement("Parameter", new XAttribute("Name", sName), new XAttribute("Type", sType), sValue);
        }

        /// <summary>A list, import or master-data request: configuration and parameters in one Parameters block.</summary>
        public static XmlElement Request(XElement xConfiguration, params XElement[] parameters)
        {
            xConfiguration.Add(parameters);
            return ToXml(new XElement("TcBspFrameworkRequest", xConfiguration));
        }

        /// <summary>An export request: the configuration one level deeper, then the transaction.</summary>
        public static XmlElement Export(XElement xConfiguration, string sTransactionType, params XElement[] content)
        {
            return ToXml(new XElement("TcBspFrameworkRequest",
                new XElement("Parameters", xConfiguration),
                new XElement("Transaction", new XAttribute("TransactionType", sTransactionType), content)));
        }

        private static XElement AddContent(this XElement xEle, object content)
        {
            xEle.Add(content);
            return xEle;
        }

        public static XmlElement ToXml(XElement xEle)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xEle.ToString());
            return doc.DocumentElement;
        }

        /// <summary>The search parameters a list request carries, empty unless given.</summary>
        private static readonly string[] ListParameters = {
            "Document Number.Criteria", "Document Number.Value", "Document Number.RangeFrom", "Document Number.RangeTo",
            "Document Date.StartDate", "Document Date.EndDate", "Partner Name Selection.Criteria", "Partner Name Selection.Value",
            "Partner Name Selection.RangeFrom", "Partner Name Selection.RangeTo", "Partner Name Filter.Criteria", "Partner Name Filter.Value",
            "Partner Name Filter.RangeFrom", "Partner Name Filter.RangeTo", "Order Status", "Ship Addr.Criteria", "Ship Addr.Value",
            "Ship Date Selection", "Shipment Date.StartDate", "Shipment Date.EndDate", "SHIPAGMTHD", "Revision Number" };

        /// <summary>A GetTransactionList request for one document type; criteria by parameter name.</summary>
        public static XmlElement List(string sRootUrl, string sDocumentType, params (string Name, string Value)[] criteria)
        {
            return Request(Configuration(sRootUrl), new[] { Param("Document Type", sDocumentType) }
                .Concat(ListParameters.Select(sName => Param(sName, criteria.FirstOrDefault(c => c.Name == sName).Value ?? string.Empty))).ToArray());
        }

        /// <summary>An ImportTransactions request for keys of one transaction type.</summary>
        public static XmlElement Import(XElement xConfiguration, string sTransactionType, params string[] keys)
        {
            return Request(xConfiguration, Param("Filter Length Limit", "2000"), Param("Pull Record Each Time", string.Empty),
                Param("TRANSACTIONKEY", null).AddContent(keys.Select(sKey => new XElement("Value", new XAttribute("Type", sTransactionType), sKey))));
        }

        /// <summary>The text of every listed transaction key, or of every imported transaction's key.</summary>
        public static string[] Keys(XmlNode xmlResponse)
        {
            XElement xResponse = XElement.Parse(xmlResponse.OuterXml);
            return xResponse.Descendants("TransactionKey").Select(e => e.Value)
                .Concat(xResponse.Descendants("Transaction").Select(e => (string)e.Attribute("TransactionKey"))).ToArray();
        }

        public static XElement[] Statuses(XmlNode xmlResponse, string sSeverity)
        {
            return XElement.Parse(xmlResponse.OuterXml).Elements("ResponseStatus")
                .Where(status => (string)status.Attribute("StatusSeverity") == sSeverity).ToArray();
        }
    }
}
