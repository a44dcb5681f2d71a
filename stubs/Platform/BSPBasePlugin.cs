// Stand-in for the host platform's plug-in base class. The platform loads a plug-in, calls its
// entry points and hands it these services: the log, the processing mode of a request, the
// partners' transaction configuration and the document-number counters. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPPlugin
{
    public abstract class BSPBasePlugin
    {
        public enum ImportProcessingMode
        {
            Normal,
            StatusOnly,
            PullFromTravis
        }

        /// <summary>
        /// The platform's partner configuration: (account id, document type) to configuration XML.
        /// </summary>
        public static readonly Dictionary<Tuple<string, string>, string> PartnerConfigurations = new Dictionary<Tuple<string, string>, string>();

        protected static readonly object PartnerLock = new object();

        protected ImportProcessingMode ProcessingMode { get; set; }

        public abstract void Connect(XmlNode xmlRequest);
        public abstract void Disconnect();
        public abstract void TestConnection();
        public abstract XmlNode GetPartnerList(XmlNode xmlRequest);
        public abstract XmlNode GetAddressList(XmlNode xmlRequest);
        public abstract XmlNode GetItemList(XmlNode xmlRequest);
        public abstract XmlNode GetParameterValues(XmlNode xmlRequest);
        public abstract XmlNode GetTransactionList(XmlNode xmlRequest);
        public abstract XmlNode ImportTransactions(XmlNode xmlRequest);
        public abstract XmlNode ExportTransactions(XmlNode xmlRequest);

        protected void LogTrace(string sMessage)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} TRACE {1}", DateTime.Now, sMessage);
        }

        protected void LogMethodStarted(string sFullClassName, string sMethodName, params object[] args)
        {
            LogTrace(string.Format("{0}.{1} started{2}", sFullClassName, sMethodName, args.Length == 0 ? string.Empty : ": " + string.Join(", ", args)));
        }

        protected void LogMethodEnded(string sFullClassName, string sMethodName, params object[] args)
        {
            LogTrace(string.Format("{0}.{1} ended{2}", sFullClassName, sMethodName, args.Length == 0 ? string.Empty : ": " + string.Join(", ", args)));
        }

        protected void LogException(Exception ex)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} ERROR {1}", DateTime.Now, ex);
        }

        /// <summary>
        /// Reads the "Processing Mode" parameter of a list or import request; without one the mode is Normal.
        /// </summary>
        protected ImportProcessingMode GetProcessingMode(XmlNode xmlRequest)
        {
            XmlNode param = xmlRequest.SelectNodes("//Parameters/*[@Name]").Cast<XmlNode>()
                .FirstOrDefault(p => p.Attributes["Name"].Value.Replace(" ", string.Empty).ToUpper() == "PROCESSINGMODE");
            ImportProcessingMode mode;
            return param != null && Enum.TryParse(param.InnerText.Replace(" ", string.Empty), true, out mode) ? mode : ImportProcessingMode.Normal;
        }

        protected string RequestTransactionConfiguration(string sAcctId, string sDocument)
        {
            string sConfig;
            return PartnerConfigurations.TryGetValue(Tuple.Create(sAcctId ?? string.Empty, sDocument ?? string.Empty), out sConfig) ? sConfig : string.Empty;
        }

        /// <summary>
        /// The current value of a document-number counter, at partner level or global.
        /// </summary>
        protected string RequestNextDocumentNumber(string sPartnerId, bool bPartnerLevel, string sOptionName)
        {
            return ConfigSettings.ReadStored(bPartnerLevel ? sPartnerId : null, sOptionName);
        }
    }
}
