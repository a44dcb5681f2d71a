using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    /// <summary>
    /// What one kind of outbound transaction is read from: its transaction type, object type,
    /// OData web service, ERP document type and API entity set, plus the warehouse shipment that
    /// the transaction comes from, where it comes from one.
    /// </summary>
    public class ImportTxnInfo
    {
        public string TransactionType { get; set; }
        public string ObjectType { get; set; }
        public string WebServiceName { get; set; }
        public string DocumentType { get; set; }
        public string APIEntitySetName { get; set; }
        public string WhseShipNo { get; set; }
        public string WhseShipStatus { get; set; }
        public string WhseShipLocationCode { get; set; }
        public string WhseShipShippingAgentCode { get; set; }

        public ImportTxnInfo(string sTransactionType, string sObjectType, string sWebServiceName, string sDocumentType, string sAPIEntitySetName)
        {
            this.TransactionType = sTransactionType;
            this.ObjectType = sObjectType;
            this.WebServiceName = sWebServiceName;
            this.DocumentType = sDocumentType;
            this.APIEntitySetName = sAPIEntitySetName;
        }
    }

    /// <summary>
    /// The header of one queried outbound document, with the fields that partner choice, ASN type
    /// and consolidation read.
    /// </summary>
    public class TxnHeader
    {
        public string TxnType { get; set; }
        public string DocNo { get; set; }
        public string DocNoBeforeConsolidate { get; set; }
        public string CustVendCode { get; set; }
        public string SellToCustomerNo { get; set; }
        public string BuyFromVendorNo { get; set; }
        public string TransferFromCode { get; set; }
        public string ASNType { get; set; }
        public bool ASNTypeIsValid { get; set; }
        public bool IncludeComponents { get; set; }
        public string ConsolidateBy { get; set; }
        public bool IsInConsolidate { get; set; }
        public bool IsConsolidateHead { get; set; }
        public string ConsolidateHeadDocNo { get; set; }
        public string TRCPONo { get; set; }
        public string TRCStoreCode { get; set; }
        public string TRCDistributeCenterCode { get; set; }
        public string TRCBillofLading { get; set; }

        public TxnHeader(XElement xTransactionEle)
        {
            this.DocNo = Field(xTransactionEle, BSPDynamics365BC.FIELD_NUMBER);
            this.DocNoBeforeConsolidate = this.DocNo;
            // Every document heads its own consolidation until consolidation links it to another head.
            this.ConsolidateHeadDocNo = this.DocNo;
            this.SellToCustomerNo = Field(xTransactionEle, BSPDynamics365BC.XML_SO_SELL_TO_CUSTOMER_NUMBER);
            this.BuyFromVendorNo = Field(xTransactionEle, BSPDynamics365BC.XML_PO_BUY_FROM_VENDOR_NUMBER);
            this.TransferFromCode = Field(xTransactionEle, BSPDynamics365BC.XML_TRANSFER_FROM_CODE);
            this.CustVendCode = this.SellToCustomerNo ?? this.BuyFromVendorNo ?? this.TransferFromCode;
            this.ASNType = Field(xTransactionEle, BSPDynamics365BC.XML_FIELD_ASN_TYPE);
            this.TRCPONo = Field(xTransactionEle, BSPDynamics365BC.XML_FIELD_PRIVARA_PO_NUMBER);
            this.TRCStoreCode = Field(xTransactionEle, "TRCStoreCode");
            this.TRCDistributeCenterCode = Field(xTransactionEle, "TRCDistributionCenterCode");
            this.TRCBillofLading = Field(xTransactionEle, "TRCBillofLading");
        }

        private static string Field(XElement xEle, string sName)
        {
            return xEle?.Descendants(sName).FirstOrDefault()?.Value;
        }
    }

    /// <summary>
    /// A purchase credit memo line; its fields are mapped through FieldInfo.
    /// </summary>
    public class TxnPurCredMemoLine
    {
    }

    /// <summary>
    /// The customer fields that are not text; FindType gives the type name of a field.
    /// </summary>
    public class CustomerDetail
    {
        public decimal creditLimit { get; set; }
        public bool taxLiable { get; set; }

        /// <summary>
        /// Returns the property's type name, for example "Decimal" for creditLimit, or "string"
        /// when the name is not found.
        /// </summary>
        public string FindType(string name)
        {
            string val = "string";
            PropertyInfo prop = this.GetType().GetProperty(name);
            if (prop != null)
            {
                val = prop.PropertyType.Name;
            }
            return val;
        }
    }
}
