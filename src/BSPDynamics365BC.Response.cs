/*
 * Turns the plug-in's gathered statuses and an optional data writer into the XML reply the
 * framework receives, and holds the ResponseStatus record those statuses use. The data is written
 * first, so a writer failure can still add an error status before the reply's overall status is
 * chosen. The TransactionSuffix constants end the transaction keys that import writes, and
 * BCRegion names the two extension regions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// With no data writer, the reply has an empty ResponseData and only the statuses.
        /// </summary>
        private XmlNode WriteFrameworkResponseXml(XmlNode xmlRequest, string sMode, List<ResponseStatus> lstStatus)
        {
            return WriteFrameworkResponseXml(xmlRequest, sMode, lstStatus, null);
        }

        /// <summary>
        /// Builds the reply to the framework: the data that writeData writes under ResponseData,
        /// then one ResponseStatus per status. When writeData throws, the reply still carries the
        /// statuses gathered, the error among them, and no data.
        /// </summary>
        private XmlNode WriteFrameworkResponseXml(XmlNode xmlRequest, string sMode, List<ResponseStatus> lstStatus, Action<XmlNode, XmlTextWriter> writeData)
        {
            // Stays empty when there is no writer or the writer throws, which leaves ResponseData
            // without content.
            string sData = string.Empty;
            if (writeData != null)
            {
                try
                {
                    // The data goes to a string first, so a writer that fails partway leaves
                    // nothing half-written in the reply.
                    using (var stringWriter = new StringWriter())
                    using (var dataWriter = new XmlTextWriter(stringWriter))
                    {
                        writeData(xmlRequest, dataWriter);
                        dataWriter.Flush();
                        sData = stringWriter.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    // The error is added only when no error status is already listed, so a writer
                    // that recorded its own failure is not reported twice; the inner exception's
                    // message is preferred when there is one.
                    if (!lstStatus.Any(status => status.Severity == StatusSeverity.Error))
                    {
                        lstStatus.Add(new ResponseStatus(StatusSeverity.Error, ex.InnerException?.Message ?? ex.Message, TransactionMode.None, string.Empty));
                    }
                }
            }

            var xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement(FRAMEWORK_RESPONSE_NODE);
            // Decided after the data step, so an error added by the catch turns the whole reply to
            // Error.
            root.SetAttribute(RESPONSE_STATUS_ATTRIBUTE, (lstStatus.Any(status => status.Severity == StatusSeverity.Error) ? StatusSeverity.Error : StatusSeverity.Successful).ToString());
            xmlDoc.AppendChild(root);

            XmlElement data = xmlDoc.CreateElement(RESPONSE_DATA_NODE);
            data.SetAttribute(RESPONSE_DATA_MODE_ATTRIBUTE, sMode);
            // Setting InnerXml parses the written string, so several sibling records with no
            // common root are accepted as content.
            data.InnerXml = sData;
            root.AppendChild(data);

            foreach (ResponseStatus status in lstStatus)
            {
                XmlElement statusNode = xmlDoc.CreateElement(RESPONSE_STATUS_NODE);
                // Without an explicit code, the severity's numeric value is used as the code.
                statusNode.SetAttribute(STATUSCODE_ATTRIBUTE, string.IsNullOrEmpty(status.StatusCode) ? ((int)status.Severity).ToString() : status.StatusCode);
                statusNode.SetAttribute(STATUSSEVERITY_ATTRIBUTE, status.Severity.ToString());
                statusNode.SetAttribute(STATUSMESSAGE_ATTRIBUTE, status.Message);
                // The type is left out when null or empty, but the key and ID are left out only
                // when null, so an empty key still appears.
                if (!string.IsNullOrEmpty(status.TransactionType))
                    statusNode.SetAttribute(XML_TRANSACTION_TYPE, status.TransactionType);
                if (status.TransactionKey != null)
                    statusNode.SetAttribute(XML_TRANSACTION_KEY, status.TransactionKey);
                if (status.TransactionID != null)
                    statusNode.SetAttribute(XML_TRANSACTION_ID, status.TransactionID);
                root.AppendChild(statusNode);
            }
            // Returns the root element rather than its document.
            return root;
        }
    }

    /// <summary>
    /// One status of a reply to the framework.
    /// </summary>
    internal class ResponseStatus
    {
        public BSPDynamics365BC.StatusSeverity Severity { get; }
        public string Message { get; }
        public BSPDynamics365BC.TransactionMode Mode { get; }
        public string TransactionType { get; }
        public string TransactionKey { get; }
        public string TransactionID { get; }
        public string StatusCode { get; }

        /// <summary>
        /// Key, ID and code default to null, which the reply writer treats as absent.
        /// </summary>
        public ResponseStatus(BSPDynamics365BC.StatusSeverity severity, string sMessage, BSPDynamics365BC.TransactionMode mode, string sTransactionType,
            string sTransactionKey = null, string sTransactionID = null, string sStatusCode = null)
        {
            this.Severity = severity;
            this.Message = sMessage;
            this.Mode = mode;
            this.TransactionType = sTransactionType;
            this.TransactionKey = sTransactionKey;
            this.TransactionID = sTransactionID;
            this.StatusCode = sStatusCode;
        }
    }

    /// <summary>
    /// Suffixes of the transaction keys of outbound documents; RemoveSuffix cuts a key at its last "-".
    /// </summary>
    public static class TransactionSuffix
    {
        public const string INVOICE = "-INV";
        public const string CREDITMEMO = "-CM";
        public const string POSTEDINVOICE = "-PINV";
        public const string POSTCREDITMEMO = "-PCM";
        public const string PURCHASEORDERACKNOWLEDGEMENT = "-POA";
        public const string WAREHOUSESHIPPINGORDER = "-WSO";
        /// <summary>
        /// Shares the plug-in's own ASN constant, so the suffix has a single definition.
        /// </summary>
        public const string ASN = BSPDynamics365BC.SUFFIX_ASN;
        public const string PURCHASEORDER = "-PO";
        public const string PURCHASEORDERWSH = "-POWHS";
        public const string PURCHASEORDERCHANGE = "-POC";
        public const string TRANSFERORDER = "-TO";
        public const string TRANSFERSHIPMENT = "-TS";
        public const string SALESRETURNORDER = "-SRO";
        public const string SALESORDER = "-SO";
        /// <summary>
        /// GetTxnSuffix joins this with WAREHOUSESHIPPINGORDER, giving "-WS-WSO" for a 940 read
        /// through a warehouse shipment.
        /// </summary>
        public const string WAREHOUSESHIPMENT = "-WS";
        public const string WAREHOUSE_RECEIPT = "-WR";
        public const string TRANSPORTBOOKING = "-TB";
    }

    /// <summary>
    /// The region of the ERP's extension, told by its name.
    /// </summary>
    public static class BCRegion
    {
        public const string NorthAmerica = "NorthAmerica";
        public const string Europe = "Europe";
    }
}
