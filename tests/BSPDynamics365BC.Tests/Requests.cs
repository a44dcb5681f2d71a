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

        public static XmlElement ToXml(XElement xEle)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xEle.ToString());
            return doc.DocumentElement;
        }

        public static XElement[] Statuses(XmlNode xmlResponse, string sSeverity)
        {
            return XElement.Parse(xmlResponse.OuterXml).Elements("ResponseStatus")
                .Where(status => (string)status.Attribute("StatusSeverity") == sSeverity).ToArray();
        }
    }
}
