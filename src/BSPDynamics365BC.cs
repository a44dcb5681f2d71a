/*
 * Declares the shared vocabulary and instance state of the BSPDynamics365BC plugin class, which
 * derives from BSPBasePlugin. The constants cover OData and API URL templates and query fragments,
 * JSON field names, framework setting keys, transaction and document type names, and user-facing
 * message formats. The fields hold connection details, two HTTP clients, search criteria,
 * extension version numbers, option flags, and one list of transaction ids per exported document
 * kind. No methods are declared here. Most templates are composite-format strings, so each call
 * must pass at least as many arguments as its highest placeholder index plus one, or string.Format
 * throws FormatException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using Obdalia.Int.Platform.PropertyMgr;
using Obdalia.Int.Pub.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Global Variables
        /// <summary>
        /// The class is internal, so its public constants are reachable only from the same
        /// assembly. "Xml" is mixed case, so an ordinal comparison against "XML" or "xml" would not
        /// match it.
        /// </summary>
        public const string RESPONSE_DATA_MODE_XML = "Xml";
        /// <summary>
        /// Element names for a transaction list. XML names are case-sensitive, so a node written as
        /// "transaction" would not be found by a lookup that uses XML_TRANSACTION, and each name
        /// must be used exactly as written.
        /// </summary>
        public const string XML_TRANSACTIONS = "Transactions";
        public const string XML_TRANSACTION = "Transaction";
        public const string XML_TRANSACTION_TYPE = "TransactionType";
        public const string XML_TRANSACTION_KEY = "TransactionKey";
        public const string XML_TRANSACTION_ID = "TransactionID";
        public const string XML_TRANSACTION_DATE = "TransactionDate";
        public const string XML_TRANSACTION_AMOUNT = "TransactionAmount";
        public const string XML_TRANSACTION_CUSTOMER_NAME = "CustomerName";
        public const string XML_TRANSACTION_VENDOR_NAME = "VendorName";

        /// <summary>
        /// Names for reading or building the framework response document. XML element and attribute
        /// names are case-sensitive, so these must match that document exactly. The _NODE and
        /// _ATTRIBUTE endings are only part of the names; nothing here checks which kind of XML
        /// name each one is used as.
        /// </summary>
        public const string FRAMEWORK_RESPONSE_NODE = "TcBspFrameworkResponse";
        public const string RESPONSE_STATUS_ATTRIBUTE = "Status";
        public const string RESPONSE_DATA_NODE = "ResponseData";
        public const string RESPONSE_DATA_MODE_ATTRIBUTE = "Mode";
        public const string RESPONSE_STATUS_NODE = "ResponseStatus";
        public const string STATUSCODE_ATTRIBUTE = "StatusCode";
        public const string STATUSSEVERITY_ATTRIBUTE = "StatusSeverity";
        public const string STATUSMESSAGE_ATTRIBUTE = "StatusMessage";

        public const string INTEGRATION_VERSION = "DLL v.{0}";
        /// <summary>
        /// Two slots: a label, then the request text in parentheses. For example ("GetItems",
        /// "abc") gives "GetItems REQ(abc)". RESPONSE_STRING has the same layout with RESP in place
        /// of REQ.
        /// </summary>
        public const string REQUEST_STRING = "{0} REQ({1})";
        /// <summary>
        /// The embedded \n puts the configuration text on its own line after "CONFIG:(". For
        /// example ("Partner", "P1", "A=1") gives "Partner(P1) CONFIG:(", then a line break, then
        /// "A=1)".
        /// </summary>
        public const string PARTNER_LEVEL_CONFIG_STRING = "{0}({1}) CONFIG:(\n{2})";
        /// <summary>
        /// Three slots: method, target and body. For example ("POST", "BASE/items", "{}") gives
        /// "REQ POST(BASE/items) JSON({})". LOG_BATCH_REQUEST has two slots and no method.
        /// </summary>
        public const string LOG_JSON_REQUEST = "REQ {0}({1}) JSON({2})";
        public const string LOG_BATCH_REQUEST = "REQ BATCH({0}) JSON({1})";
        /// <summary>
        /// One slot for the response body. For example ("[]") gives "RESP JSON([])".
        /// </summary>
        public const string LOG_JSON_RESPONSE = "RESP JSON({0})";
        public const string RESPONSE_STRING = "{0} RESP({1})";
        /// <summary>
        /// Joins two values with a colon and no space. For example ("GetItems", "start") gives
        /// "GetItems:start".
        /// </summary>
        public const string LOG_METHOD_TRACE = "{0}:{1}";
        public const string LOG_METHOD_ERROR_TRACE = "{0} ERROR:{0}";

        /// <summary>
        /// HTTP method tokens are case-sensitive under the HTTP standard, so these are kept in the
        /// upper-case spelling the standard defines. A lower-case "get" would name a different
        /// method.
        /// </summary>
        public const string REQUEST_METHOD_GET = "GET";
        public const string REQUEST_METHOD_POST = "POST";
        public const string REQUEST_METHOD_PUT = "PUT";
        public const string REQUEST_METHOD_DELETE = "DELETE";
        public const string REQUEST_METHOD_PATCH = "PATCH";
        /// <summary>
        /// {2} must already carry its own leading "?" or "/", because the format adds nothing
        /// between the service name and the suffix. For example ("BASE", "PRIVARASalesDocument",
        /// "?$filter=number eq 'S1'") gives "BASE/PRIVARASalesDocument?$filter=number eq 'S1'".
        /// </summary>
        public const string REQUEST_URL_COMMON = "{0}/{1}{2}";
        /// <summary>
        /// Names an unbound action as codeunit, underscore, procedure, with the company passed as a
        /// query argument. For example ("BASE", "PRIVARASales", "CompleteCreation", "C1") gives
        /// "BASE/PRIVARASales_CompleteCreation?company=C1". The company name in {3} needs URL
        /// encoding if it holds spaces.
        /// </summary>
        public const string REQUEST_CALL_UNBOUND_ACTION = "{0}/{1}_{2}?company={3}";
        /// <summary>
        /// {2} is the entity key text without the parentheses, and {3} is the action name that
        /// follows the "NAV." namespace. For example ("BASE", "PRIVARASalesDocument",
        /// "documentType='Order',number='S1'", "PostToShip") gives
        /// "BASE/PRIVARASalesDocument(documentType='Order',number='S1')/NAV.PostToShip".
        /// </summary>
        public const string REQUEST_CALL_BOUND_ACTION = "{0}/{1}({2})/NAV.{3}";
        /// <summary>
        /// Same as REQUEST_URL_COMMON but without the suffix slot. For example ("BASE", "$batch")
        /// gives "BASE/$batch". Any query text has to be added afterwards, with its own "?".
        /// </summary>
        public const string REQUEST_URL_COMMON_2 = "{0}/{1}";
        /// <summary>
        /// These three give only a filter expression with no "?$filter=" in front, so they must go
        /// inside a filter. For example ("name", "AB") gives "startswith(name,'AB')". The value
        /// sits in single quotes, and in OData a quote inside a string literal is written twice, so
        /// O'Neil has to become O''Neil before it goes into {1}. The same holds for every quoted
        /// slot in the filter templates that follow.
        /// </summary>
        public const string ODATA_STARTSWITH = "startswith({0},'{1}')";
        public const string ODATA_ENDSWITH = "endswith({0},'{1}')";
        public const string ODATA_CONTAINS = "contains({0},'{1}')";
        /// <summary>
        /// The field appears twice ({0} and {2}), so the two bounds can name the same field or two
        /// different ones. For example ("number", "S100", "number", "S199") gives "?$filter=number
        /// ge 'S100' and number le 'S199'". Both bounds are inclusive, and both values are quoted
        /// string literals, so the comparison is on text and not on numbers.
        /// </summary>
        public const string ODATA_FILTER_1_GE_AND_1_LE = "?$filter={0} ge '{1}' and {2} le '{3}'";
        /// <summary>
        /// Carries neither "?" nor "&amp;", so it must be joined to a query with the right
        /// separator. After "?$filter=number eq 'S1'" it needs "&amp;", giving "?$filter=number eq
        /// 'S1'&amp;$orderby=number asc". On its own it needs "?" in front. The direction is fixed
        /// to ascending.
        /// </summary>
        public const string ODATA_ORDERBY = "$orderby={0} asc";
        /// <summary>
        /// Starts with "?", so it can only be the first query option in a URL. For example
        /// ("number", "S1") gives "?$filter=number eq 'S1'".
        /// </summary>
        public const string ODATA_FILTER_1_EQUAL = "?$filter={0} eq '{1}'";
        /// <summary>
        /// For example ("documentType", "Order", "number", "S1") gives "?$filter=documentType eq
        /// 'Order' and number eq 'S1'". Both conditions must hold for a record to be returned.
        /// </summary>
        public const string ODATA_FILTER_2_EQUAL = "?$filter={0} eq '{1}' and {2} eq '{3}'";
        /// <summary>
        /// For example ("documentType", "Order", "number", "-ASN") gives "?$filter=documentType eq
        /// 'Order' and endswith(number,'-ASN')". The second value is matched at the end of the
        /// field, not against the whole field.
        /// </summary>
        public const string ODATA_FILTER_1_EQUAL_AND_1_ENDSWITH = "?$filter={0} eq '{1}' and endswith({2},'{3}')";
        /// <summary>
        /// Addresses a single entity by key. For example ("BASE", "PRIVARATransferOrder",
        /// "number='T1'") gives "BASE/PRIVARATransferOrder(number='T1')". String key parts need
        /// their own quotes inside {2}, while numeric ones such as lineNumber=10000 do not.
        /// </summary>
        public const string REQUEST_URL_1_BASE_URL_1_SERVC_1_PARAM = "{0}/{1}({2})";
        /// <summary>
        /// A bare path segment with no slashes, so whatever joins it to a host has to supply them.
        /// OData resource paths are case-sensitive, so the spelling must stay exactly as written.
        /// </summary>
        public const string REQUEST_URL_ODATAV4 = "ODataV4";
        /// <summary>
        /// In OData, a batch request is a POST to the service root followed by this segment. The
        /// leading "$" is part of the segment name and must be kept.
        /// </summary>
        public const string REQUEST_URL_BATCH = "$batch";
        /// <summary>
        /// Request header name that carries the company. HTTP header names are case-insensitive,
        /// but the value placed in it is matched by the service as written.
        /// </summary>
        public const string REQUEST_HEADER_COMPANY = "Company";
        /// <summary>
        /// Media type text for JSON bodies and Accept values. It carries no parameters, so an OData
        /// format parameter such as IEEE754Compatible has to be added separately.
        /// </summary>
        public const string REQUEST_HEADER_APPLICATION_JSON = "application/json";
        /// <summary>
        /// Under the OData JSON format, IEEE754Compatible=true asks the service to write Edm.Int64
        /// and Edm.Decimal values as JSON strings. This keeps amounts and large integers from being
        /// rounded by a reader that parses every JSON number as an IEEE 754 double. Code reading
        /// such responses then has to accept those numbers as strings.
        /// </summary>
        public const string REQUEST_HEADER_IEEE754_COMPATIBLE = "IEEE754Compatible";
        public const string REQUEST_HEADER_IEEE754_COMPATIBLE_TRUE = "true";
        /// <summary>
        /// OData-Isolation: snapshot asks an OData v4 service to run a request against one
        /// consistent snapshot of the data. A service that cannot honour it answers 412
        /// Precondition Failed rather than serving data that may have changed during the request.
        /// </summary>
        public const string REQUEST_ODATA_ISOLATION = "OData-Isolation";
        public const string REQUEST_ODATA_ISOLATION_SNAPSHOT = "snapshot";

        /// <summary>
        /// Partner type values in upper case. An ordinal comparison against "Vendor" would not
        /// match them; a case-insensitive one would.
        /// </summary>
        public const string XML_PARTNERTYPE_VENDOR = "VENDOR";
        public const string XML_PARTNERTYPE_CUSTOMER = "CUSTOMER";

        /// <summary>
        /// Entity set and web service names for partner, contact, segment and item lookups. They
        /// are used as URL path segments, and OData resource paths are case-sensitive, so "Vendors"
        /// would not address the same set as "vendors".
        /// </summary>
        public const string XML_PARTNER_VENDOR = "vendors";
        public const string XML_PARTNER_CUSTOMER = "customers";
        public const string XML_PARTNER_WORKFLOWCUSTOMERS = "PRIVARACustomerList";
        public const string XML_PARTNER_CAMPAIGNLIST = "PRIVARACampaignList";
        public const string XML_PARTNER_CONTACTLIST = "PRIVARAContactDetail";
        public const string XML_PARTNER_SEGMENTLIST = "PRIVARASegmentLines";
        public const string XML_PARTNER_CONTACTLIST_PERSON = "Person";
        public const string XML_PARTNER_WORKFLOWVENDORS = "PRIVARAVendorList";
        public const string XML_PARTNER_ITEM = "items";
        public const string XML_PARTNER_WORKFLOWITEM = "PRIVARAItemList";
        public const string XML_PARTNER = "Partner";
        /// <summary>
        /// Upper-case XML element names for partner and address data. XML_PARTNER_NUMBER and
        /// XML_PARTNER_NAME hold CUSTOMERID and CUSTOMERNAME even though they sit under the generic
        /// partner names. It is the text, not the constant name, that has to match the document.
        /// </summary>
        public const string XML_PARTNER_NUMBER = "CUSTOMERID";
        public const string XML_PARTNER_NAME = "CUSTOMERNAME";
        public const string XML_PARTNERVALUE_NUMBER = "NUMBER";
        public const string XML_PARTNERVALUE_ID = "ID";
        public const string XML_PARTNERVALUE_NAME = "NAME";
        public const string XML_ADDRESS1 = "ADDRESSLINE1";
        public const string XML_ADDRESS2 = "ADDRESSLINE2";
        public const string XML_CITY = "CITY";
        public const string XML_STATE = "STATE";
        public const string XML_ZIP = "POSTALCODE";
        public const string XML_COUNTRY = "COUNTRY";

        /// <summary>
        /// Item element names, in upper case like the partner names. XML_ITEM ("ITEM") and
        /// XML_ITEM_IMPORT ("ITEM_IMPORT") are distinct names and are not matched by prefix.
        /// </summary>
        public const string XML_ITEM = "ITEM";
        public const string XML_ITEM_IMPORT = "ITEM_IMPORT";
        public const string XML_ITEM_TYPE = "ITEMTYPE";
        public const string XML_ITEM_NUMBER = "INVENTORYID";
        public const string XML_DESCRIPTION = "DESCRIPTION";
        public const string XML_ITEM_UPC = "UPC";

        /// <summary>
        /// customerNumber is a lowerCamel field spelling, while SalesOrderLines is an element-style
        /// name. Each must be spelled exactly as the side that reads it expects.
        /// </summary>
        public const string XML_SO_CUSTOMERNUMBER = "customerNumber";
        public const string XML_SALESORDERLINES = "SalesOrderLines";
        public const string XML_SALES_ORDER_SUFFIX = "SO";

        /// <summary>
        /// Document type values written as Business Central option text. "Credit Memo" contains a
        /// space, so inside a URL it has to be percent-encoded as %20 when the URL is built by
        /// hand. Inside an OData filter it also needs its single quotes.
        /// </summary>
        public const string XML_SALES_ORDER_TYPE = "Order";
        public const string XML_INVOICE_TYPE = "Invoice";
        public const string XML_CREDITMEMO_TYPE = "Credit Memo";
        public const string XML_ITEM_TYPE_ITEM = "Item";
        public const string XML_LINE_INVENTORY_TYPE_NON_INVENTORY = "Non-Inventory";

        /// <summary>
        /// Quote type, display name and two-letter suffix. The suffix differs per document: QT
        /// here, SI for sales invoices and SO for sales orders.
        /// </summary>
        public const string XML_SALES_QUOTE_TYPE = "Quote";
        public const string XML_SALES_QUOTE_NAME = "Sales Quote";
        public const string XML_DOCUMENT_NUMBER = "documentNumber";
        public const string XML_SALES_QUOTE_SUFFIX = "QT";

        /// <summary>
        /// XML_SALES_INVOICE_TYPE, XML_INVOICE_TYPE and XML_INVOICE_DOCUMENT_TYPE all hold
        /// "Invoice", but they are separate declarations. Changing one leaves the others as they
        /// are.
        /// </summary>
        public const string XML_SALES_INVOICE_TYPE = "Invoice";
        public const string XML_SALES_INVOICE_NAME = "Sales Invoice";
        public const string XML_SALES_INVOICE_SUFFIX = "SI";

        /// <summary>
        /// "Details" names a node, while billingPostalAddress is a lowerCamel field spelling. The
        /// two belong to different naming styles and are not interchangeable.
        /// </summary>
        public const string XML_SO_DETAILS = "Details";
        public const string XML_SO_BILLINGPOSTALADDRESS = "billingPostalAddress";

        /// <summary>
        /// OData web service names that fit the {1} slot of REQUEST_URL_COMMON and the bound-action
        /// template. Each is a separate resource name, so swapping the list variant for the single
        /// variant changes which resource is addressed.
        /// </summary>
        public const string WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT = "PRIVARASalesDocument";
        public const string XML_TRANSFER_SHIPMENT_URL = "PRIVARATransferShipmentList";
        public const string XML_TRANSFER_SHIPMENT_HEADER_URL = "PRIVARATransferShipment943";
        /// <summary>
        /// The lowerCamel plural names (transferShipments, inventoryItems and similar) are API
        /// entity sets. The PRIVARA-prefixed names are OData web services. Which base URL they are
        /// joined to depends on that split.
        /// </summary>
        public const string WEBSERVICE_API_TRANSFER_SHIPMENT = "transferShipments"; 
        /// <summary>
        /// The singular and List names are two distinct resources. Replacing one with the other
        /// changes the endpoint, not just the shape of the result.
        /// </summary>
        public const string WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT = "PRIVARAWhseShipment";
        public const string WEBSERVICE_ODATA_PRIVARA_WHSE_SHIPMENT_LIST = "PRIVARAWhseShipmentList";
        public const string WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES = "PRIVARASalesDocumentLines";
        public const string XML_POSTEDSALESINVOICE_LINE_URL = "PRIVARAPostedInvoiceLine";
        public const string XML_POSTEDSALESCREDITMEMO_LINE_URL = "PRIVARAPostedCreditMemoLine";
        public const string WEBSERVICE_ODATA_PRIVARA_SHIPMENT_LINE = "PRIVARAShipmentLine";

        /// <summary>
        /// XML_SHIPMENT_URL and WEBSERVICE_SHIPMENT both hold "PRIVARAShipment".
        /// XML_PURCHASEORDER_URL, XML_PO_HEADER_REQUEST_URL and XML_CHECK_DUPLICATE_URL all hold
        /// "PRIVARAPurchaseOrderDoc". These are independent constants, so editing one does not move
        /// the others.
        /// </summary>
        public const string XML_SHIPMENT_URL = "PRIVARAShipment";
        public const string XML_PURCHASEORDER_URL = "PRIVARAPurchaseOrderDoc";
        public const string WEBSERVICE_ODATA_PURCHASE_LINES = "PRIVARAPurchaseOrderDocLines";
        /// <summary>
        /// Unlike its neighbours, this name has no PRIVARA prefix. It is used as written.
        /// </summary>
        public const string XML_SALESPRICE_URL = "SalesPrices";
        public const string XML_DROPSHIP_CODE = "DropShipCode";
        /// <summary>
        /// The same text as XML_SO_SELL_TO_CUSTOMER_NUMBER, declared separately.
        /// </summary>
        public const string XML_SALESORDER_DOCUMENT_CUSTOMER_NUMBER = "sellToCustomerNumber";
        public const string XML_SALESORDER_DOCUMENT_CUSTOMER_NAME = "sellToCustomerName";

        /// <summary>
        /// The same text as XML_PO_BUY_FROM_VENDOR_NUMBER, declared separately.
        /// </summary>
        public const string XML_PURCHASE_DOCUMENT_VENDOR_NUMBER = "buyFromVendorNumber";
        public const string XML_PRICE_LIST_ITEMNUMBER = "itemNo";
        /// <summary>
        /// Shows a naming split used throughout the file: lowerCamel spellings such as itemNo and
        /// underscore-separated _NATIVE spellings such as Item_No are different property names.
        /// Newtonsoft's JObject string indexer matches names exactly, so the two halves of a pair
        /// cannot stand in for each other in a body or filter.
        /// </summary>
        public const string FIELD_ITEM_NO_NATIVE = "Item_No";
        public const string XML_POSITIVE = "positive";
        public const string XML_PO_DATE = "orderDate";

        /// <summary>
        /// A lowerCamel and native pair for one date: postingDate and Posting_Date. Choose the one
        /// that matches the resource being addressed.
        /// </summary>
        public const string XML_POSTING_DATE = "postingDate";
        public const string XML_POSTING_DATE_NATIVE = "Posting_Date";
        public const string XML_STATUS = "status";
        /// <summary>
        /// Lot and serial field names. newLotNo and newSerialNo are separate fields from lotNo and
        /// serialNo, not aliases for them.
        /// </summary>
        public const string XML_LOTNO = "lotNo";
        public const string XML_ENTRYNO = "entryNo";
        public const string XML_SERIALNO = "serialNo";
        public const string XML_NEW_LOT_NO = "newLotNo";
        public const string XML_NEW_SERIAL_NO = "newSerialNo";

        /// <summary>
        /// sourceID ends in an upper-case "ID". A lookup for "sourceId" would not find it.
        /// </summary>
        public const string FIELD_SOURCEID = "sourceID";
        public const string FIELD_ORDER_NUMBER = "orderNumber";
        public const string FIELD_ORDER_LINE_NUMBER = "orderLineNumber";
        public const string FIELD_SOURCE_REF_NO = "sourceRefNo";

        /// <summary>
        /// FIELD_SOURCE_SUB_TYPE and XML_SOURCESUBTYPE both hold "sourceSubType", as two separate
        /// declarations.
        /// </summary>
        public const string FIELD_SOURCE_BATCH_NAME = "sourceBatchName";
        public const string FIELD_SOURCE_SUB_TYPE = "sourceSubType";
        public const string FIELD_PACKAGE_NO = "packageNo";
        public const string FIELD_PACK_HEADER_SSCC = "packHeaderSSCC";
        /// <summary>
        /// SSCC is all upper case, while packHeaderSSCC is lowerCamel with the acronym kept in
        /// capitals. Both have to be spelled exactly.
        /// </summary>
        public const string FIELD_SSCC = "SSCC";
        
        /// <summary>
        /// Source fields for reservation and tracking records. sourceSubType is also declared,
        /// under another name, in the lot field group above.
        /// </summary>
        public const string XML_SOURCETYPE = "sourceType";
        public const string XML_SOURCE_NO = "sourceNo";
        public const string XML_SOURCE_LINE_NO = "sourceLineNo";
        public const string XML_SOURCESUBTYPE = "sourceSubType";
        public const string XML_RESERVATIONSTATUS = "reservationStatus";
        /// <summary>
        /// "SalesOrder" and "CreditMemo" have no spaces and read as node-style names, while "Posted
        /// Invoice" and the entries after it carry spaces like option or transaction text. The two
        /// kinds are not interchangeable.
        /// </summary>
        public const string XML_SALESORDER = "SalesOrder";
        public const string XML_INVOICE = "Invoice";
        public const string XML_CREDITMEMO = "CreditMemo";
        public const string XML_POSTED_INVOICE = "Posted Invoice";
        public const string XML_POSTED_CREDITMEMO = "Posted Credit Memo";
        public const string XML_ADVANCE_SHIP_NOTICE = "Advance Ship Notice";
        /// <summary>
        /// More declarations of the texts "Order", "Invoice" and "Credit Memo". Each is separate
        /// from the same-text constants above.
        /// </summary>
        public const string XML_SALES_ORDER_DOCUMENT_TYPE = "Order";
        public const string XML_INVOICE_DOCUMENT_TYPE = "Invoice";
        public const string XML_CREDIT_MEMO_DOCUMENT_TYPE = "Credit Memo";
        /// <summary>
        /// "Sales Return" and DOCTYPE_RETURN_ORDER ("Return Order") are different texts, and an
        /// exact comparison treats them as different.
        /// </summary>
        public const string XML_SALES_RETURN_DOCUMENT_TYPE = "Sales Return";
        public const string XML_PURCHASE_ORDER = "PurchaseOrder";
        public const string XML_TRANSFER_ORDER = "Transfer Order";
        public const string XML_TRANSFER_ORDER_PO = "Transfer Order PO";
        public const string DOCTYPE_RETURN_ORDER = "Return Order";
        public const string XML_TRANSFER_SHIPMENT = "Transfer Shipment";

        /// <summary>
        /// XML_COMMENTS is a single element name, while XML_HEADER_SALES_COMMENTS is a two-step
        /// path built on it.
        /// </summary>
        public const string XML_COMMENTS = "Comments";
        /// <summary>
        /// Read as an XPath location path, "SalesOrder/Comments" selects Comments elements that are
        /// children of SalesOrder children of the context node, one level each. Unlike a
        /// descendant:: path, it does not search deeper.
        /// </summary>
        public const string XML_HEADER_SALES_COMMENTS = "SalesOrder/Comments";
        /// <summary>
        /// Cross reference field names. XML_CROSS_REFERENCE_NUMBER_NATIVE (Cross_Reference_No) is
        /// the underscore spelling of the same concept, and is a different property name.
        /// </summary>
        public const string XML_CROSS_REFERENCE_NUMBER = "crossReferenceNumber";
        public const string XML_CROSS_REFERENCE_TYPE = "crossReferenceType";
        public const string XML_CROSS_REFERENCE_TYPE_NUMBER = "crossReferenceTypeNumber";
        public const string XML_CROSS_REFERENCE_DISCONTINUE_BARCODE = "discontinueBarCode";
        /// <summary>
        /// TRCEDIUnitCost and TRCEDIPrice carry a TRC prefix rather than PRIVARA, and must be used
        /// as written.
        /// </summary>
        public const string XML_PRIVARA_EDI_UNIT_COST = "TRCEDIUnitCost";
        public const string XML_CROSS_REFERENCE_NUMBER_NATIVE = "Cross_Reference_No";
        /// <summary>
        /// "G/L Account" contains a slash and a space, so it needs percent-encoding wherever it is
        /// placed into a URL path by hand.
        /// </summary>
        public const string XML_ITEM_TYPE_GLACCOUNT = "G/L Account";
        public const string XML_LINE_PRIVARA_LINE_PROCESSED = "PRIVARALineProcessed";
        public const string XML_SO_COMMENT_DOCUMENT_LINE_NO = "documentLineNo";
        public const string XML_LINE_PRIVARA_EDI_PRICE = "TRCEDIPrice";
        /// <summary>
        /// Requested_Order_Qty and Requested_Delivery_Date use the underscore style. They are the
        /// names read from the separately configured sales line web service setting,
        /// JFCustomFiledURL.
        /// </summary>
        public const string XML_LINE_JF_REQUESTED_ORDER_QTY = "Requested_Order_Qty";
        public const string XML_LINE_JF_REQUESTED_DELIVERY_DATE = "Requested_Delivery_Date";
        public const string XML_LINE_UNIT_OF_MEASURE_CODE = "unitOfMeasureCode";

        /// <summary>
        /// The two spaced, dashed texts here turn into DOCUMENTTYPE_WAREHOUSE_SHIPMENT and
        /// DOCUMENTTYPE_WAREHOUSE_SHIPMENT_TO when the spaces are removed and the letters are
        /// upper-cased.
        /// </summary>
        public const string XML_WAREHOUSE_SHIPMENT = "Warehouse Order - Shipment";
        public const string XML_WAREHOUSE_SHIPMENT_TO = "Transfer Order - Warehouse Shipment";
        public const string XML_PURCHASE_ORDER_CHANGE = "PurchaseOrderChange";

        /// <summary>
        /// "Warehouse Receipt" with a space. It is separate from the WarehouseReceipt web service
        /// name further down.
        /// </summary>
        public const string IMPORT_OBJECT_TYPE_WAREHOUSE_RECEIPT = "Warehouse Receipt";

        /// <summary>
        /// XML_PO_NO and XML_PO_ITEM_NO both hold "number", and the two _NATIVE values both hold
        /// "No". The header number and the line item number therefore share one field name, told
        /// apart only by which resource is queried.
        /// </summary>
        public const string XML_PO_NO = "number";
        public const string XML_PO_NO_NATIVE = "No";

        public const string XML_PO_ITEM_NO = "number";
        public const string XML_PO_ITEM_NO_NATIVE = "No";
        public const string XML_PO_LINE_NO = "lineNumber";
        public const string XML_PO_LINE_NO_NATIVE = "Line_No";
        /// <summary>
        /// vendorInvoiceNo has a lowerCamel spelling, while the credit memo number is declared here
        /// only in its underscore form, Vendor_Cr_Memo_No.
        /// </summary>
        public const string XML_PO_INVOICE_NUMBER = "vendorInvoiceNo";
        public const string XML_PUR_CR_MEMO_NUMBER = "Vendor_Cr_Memo_No";
        public const string XML_PO_HEADER_REQUEST_URL = "PRIVARAPurchaseOrderDoc";
        /// <summary>
        /// Native page names for purchase credit memo header and lines. They follow the
        /// underscore-free PascalCase style of native pages rather than the PRIVARA style.
        /// </summary>
        public const string WEBSERVICE_ODATA_PUR_CRED_MEMO_HEADER_NATIVE = "PurchaseCreditMemo";
        public const string WEBSERVICE_ODATA_PUR_CRED_MEMO_LINE_NATIVE = "PurchaseCreditMemoSubform";
        /// <summary>
        /// Display texts for purchase and posted documents. They carry spaces and mixed case, so
        /// they must be compared exactly as written.
        /// </summary>
        public const string XML_PURCHASE_INVOICE = "Purchase Invoice";
        public const string XML_PURCHASE_CREDIT_MEMO = "Purchase Credit Memo";
        public const string XML_POSTED_PURCHASE_INVOICE = "Posted Purchase Invoice";
        public const string XML_POSTED_PURCHASE_RECEIPT = "Posted Purchase Receipt";
        public const string XML_POSTED_SALES_SHIPMENT = "Posted Sales Shipment";
        public const string XML_POSTED_SALES_SHIPMENT_NO = "salesSipmentNo";
        /// <summary>
        /// Resource names for receipt and invoice creation and duplicate checks.
        /// XML_CHECK_DUPLICATE_URL is the same purchase order document service as
        /// XML_PURCHASEORDER_URL.
        /// </summary>
        public const string XML_CREATE_RECEIPT_URL = "PRIVARACreatePostRpt";
        public const string XML_CREATE_INVOICE_URL = "PRIVARACreatePostedPurInv";
        public const string XML_CHECK_POSTED_DUPLICATE_URL = "PRIVARAPostedPurInvDoc";
        public const string XML_CHECK_DUPLICATE_URL = "PRIVARAPurchaseOrderDoc";
        /// <summary>
        /// buyFromVendorNumber is declared a second time here, alongside its native twin
        /// Buy_from_Vendor_No. That native name mixes upper and lower case in a way that must be
        /// matched exactly.
        /// </summary>
        public const string XML_PO_BUY_FROM_VENDOR_NUMBER = "buyFromVendorNumber";
        public const string XML_PO_BUY_FROM_VENDOR_NUMBER_NATIVE = "Buy_from_Vendor_No";
        public const string XML_PO_DOC_NO = "documentNumber";
        public const string XML_PO_DOC_NO_NATIVE = "Document_No";

        /// <summary>
        /// Purchase line field pairs: each lowerCamel name sits next to its _NATIVE underscore
        /// form, for example unitCostLcy and Unit_Cost_LCY. XML_ITEM_REF_NO_NATIVE and
        /// XML_PO_LINE_LAST_DIRECT_COST have no partner in the other style.
        /// </summary>
        public const string XML_ITEM_REF_NO_NATIVE = "Item_Reference_No";
        public const string XML_PO_LINE_DESC = "description";
        public const string XML_PO_LINE_DESC_NATIVE = "Description";
        public const string XML_PO_LINE_UOM = "unitOfMeasure";
        public const string XML_PO_LINE_UOM_NATIVE = "Unit_of_Measure";
        public const string XML_PO_LINE_VAR_CODE = "variantCode";
        public const string XML_PO_LINE_VAR_CODE_NATIVE = "Variant_Code";
        public const string XML_PO_LINE_DIRECT_UNIT_COST = "directUnitCost";
        public const string XML_PO_LINE_DIRECT_UNIT_COST_NATIVE = "Direct_Unit_Cost";
        public const string XML_PO_LINE_LAST_DIRECT_COST = "lastDirectCost";
        public const string XML_PO_LINE_UNIT_COST = "unitCost";
        public const string XML_PO_LINE_UNIT_COST_NATIVE = "Unit_Cost";
        public const string XML_PO_LINE_UNIT_COST_LCY = "unitCostLcy";
        public const string XML_PO_LINE_UNIT_COST_LCY_NATIVE = "Unit_Cost_LCY";

        /// <summary>
        /// Resource name for releasing a purchase document. The quantity fields below are
        /// lowerCamel only, except quantity, which also has its native form Quantity.
        /// </summary>
        public const string XML_RELEASE_PURCHASE_DOCUMENT_URL = "PRIVARAReleasePurDoc";
        public const string XML_PO_LINE_QUANTITY = "quantity";
        public const string XML_PO_LINE_QUANTITY_NATIVE = "Quantity";
        public const string XML_PO_LINE_QTY_TO_RECEIVE = "qtyToReceive";
        public const string XML_PO_LINE_QTY_TO_ASSIGN_FOR_COMMENT_ITEM = "qtyToAssign";
        public const string XML_PO_LINE_QTY_RECEIVED = "quantityReceived";
        public const string XML_PO_LINE_QTY_INVOICED = "quantityInvoiced";

        /// <summary>
        /// Address node names. XML_TRANSFER_FROM_ADDRESS and XML_TRANSFER_TO_ADDRESS hold
        /// "PayToAddress" and "ShipToAddress", the same texts as the purchase order pay-to and
        /// ship-to names, so transfer and purchase addresses are read from nodes of the same names.
        /// </summary>
        public const string XML_PO_BUY_FROM_ADDRESS = "BuyFromAddress";
        public const string XML_HEADER_UDF = "HeaderUDF";
        public const string XML_LINE_UDF = "LineUDF";
        public const string XML_PO_PAY_TO_ADDRESS = "PayToAddress";
        public const string XML_PO_SHIP_TO_ADDRESS = "ShipToAddress";
        public const string XML_TRANSFER_FROM_ADDRESS = "PayToAddress";
        public const string XML_TRANSFER_TO_ADDRESS = "ShipToAddress";
        public const string XML_PO_SELL_TO_ADDRESS = "SellToAddress";
        /// <summary>
        /// qtyToInvoice is lowerCamel, and its base-unit form qtyToInvoiceBase appears with the
        /// other base quantities further down.
        /// </summary>
        public const string FIELD_QTY_TO_INVOICE = "qtyToInvoice";

        /// <summary>
        /// Display text for the acknowledgement transaction, with spaces and capitals. It differs
        /// from the upper-case, space-free document type codes.
        /// </summary>
        public const string XML_PURCHASE_ORDER_ACKNOWLEDGEMENT = "Purchase Order Acknowledgement";
        /// <summary>
        /// The URL already carries "?$select=...", so any filter has to follow with "&amp;". For
        /// example appending "&amp;$filter=number eq 'I1'" gives
        /// "PRIVARAItemDetail?$select=number,unitPrice,unitCost,lastDirectCost&amp;$filter=number
        /// eq 'I1'". A second "?" would make the filter part of the select value.
        /// </summary>
        public const string XML_PO_GET_ITEM_DETAIL_URL = "PRIVARAItemDetail?$select=number,unitPrice,unitCost,lastDirectCost";
        public const string XML_PO_TRANSACTION_TYPE = "TransactionType";

        /// <summary>
        /// Status texts in title case. An ordinal comparison against "RELEASED" fails, which
        /// matters because STANDALONEINVOICE_RELEASED below is upper case.
        /// </summary>
        public const string XML_STATUS_RELEASED = "Released";
        public const string XML_STATUS_OPEN = "Open";
        public const string MSG_PO_DOCUMENT_TOTAL_SHOULD_BE_ZERO_OR_GREATER_THANS_ZERO = "Document total should be zero or greater than zero.";
        /// <summary>
        /// One slot, for example ("Acme") gives "Vendor name: Acme".
        /// </summary>
        public const string XML_PO_STRING_VENDOR_NAME = "Vendor name: {0}";
        /// <summary>
        /// Builds an XPath descendant axis step. For example ("Line") gives "descendant::Line",
        /// which selects every Line element below the context node at any depth, not only direct
        /// children.
        /// </summary>
        public const string XPATH_DESCENDANT_XXX = "descendant::{0}";
        /// <summary>
        /// Element names for order, header, item, lot, line and pack nodes. They are case-sensitive
        /// like all XML names.
        /// </summary>
        public const string XML_PO_ORDER = "Order";
        public const string XML_HEADER = "Header";
        public const string XML_PO_ITEM = "Item";
        public const string XML_PO_LOT = "Lot";
        public const string XML_PO_LINE = "Line";
        /// <summary>
        /// Two-step paths. "Invoice/Header" selects Header children of Invoice children of the
        /// context node, and "PurchaseCreditMemo/Header" does the same under PurchaseCreditMemo.
        /// </summary>
        public const string XML_PURCHASE_INVOICE_HEADER = "Invoice/Header";
        public const string XML_PURCHASE_CREDIT_MEMO_HEADER = "PurchaseCreditMemo/Header";
        /// <summary>
        /// The OData v4 JSON annotation that carries an entity's ETag. OData services compare an
        /// ETag sent in If-Match on updates and deletes with the current one, and reject a stale
        /// one with 412 Precondition Failed, so the latest value from a read is the one to send.
        /// </summary>
        public const string XML_PO_ODATA_ETAG = "@odata.etag";

        public const string XML_PURCHASE_ORDER_ACKNOWLEDGEMENT_HEADER = "PurchaseOrderAcknowledgement/Header";
        /// <summary>
        /// "Lines" is the element name for line items in the acknowledgement document; the header
        /// path above it has a slash and this name does not.
        /// </summary>
        public const string XML_PURCHASE_ORDER_LINES = "Lines";
        /// <summary>
        /// The key has a quoted number and a fixed documentType of 'Order'. For example ("P100")
        /// gives "PRIVARAPurchaseOrderDoc(documentType='Order',number='P100')".
        /// </summary>
        public const string XML_PO_UPDATE_PURCHASE_HEADER_URL = "PRIVARAPurchaseOrderDoc(documentType='Order',number='{0}')";
        /// <summary>
        /// Reads purchase order lines from the purchaseOrderLines API set with a fixed field list.
        /// For example ("P100") gives "purchaseOrderLines?$filter=documentType eq 'Order' and
        /// documentNumber eq 'P100'&amp;$select=documentType,...". The filter and select are joined
        /// with "&amp;", so nothing else should add a "?".
        /// </summary>
        public const string XML_PO_UPDATE_API_PURCHASE_HEADER_URL = "purchaseOrderLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,locationCode,expectedReceiptDate,description,description2,unitOfMeasure,lineDiscountPercent,lineDiscountAmount,grossWeight,directUnitCost,netWeight,unitVolume,shortcutDimension1Code,shortcutDimension2Code,genBusPostingGroup,genProdPostingGroup,transactionType,transportMethod,transactionSpecification,taxAreaCode,taxLiable,taxGroupCode,useTax,vatBusPostingGroup,vatProdPostingGroup,requestedReceiptDate,promisedReceiptDate,plannedReceiptDate,orderDate,qtyToInvoice,qtyToReceive,unitCostLcy,qtyToInvoiceBase,qtyToReceiveBase,PRIVARAItemStatus,PRIVARAQtyStatus,UDF1,UDF2,UDF3,UDF4,UDF5,UDF6,UDF7,UDF8,UDF9,UDF10";
        /// <summary>
        /// The same filter and select list as XML_PO_UPDATE_API_PURCHASE_HEADER_URL, but against
        /// the PRIVARAPurchaseOrderDocLines web service. Changing the field list in one leaves the
        /// other untouched.
        /// </summary>
        public const string XML_PO_UPDATE_PURCHASE_LINES_URL = "PRIVARAPurchaseOrderDocLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,locationCode,expectedReceiptDate,description,description2,unitOfMeasure,lineDiscountPercent,lineDiscountAmount,grossWeight,directUnitCost,netWeight,unitVolume,shortcutDimension1Code,shortcutDimension2Code,genBusPostingGroup,genProdPostingGroup,transactionType,transportMethod,transactionSpecification,taxAreaCode,taxLiable,taxGroupCode,useTax,vatBusPostingGroup,vatProdPostingGroup,requestedReceiptDate,promisedReceiptDate,plannedReceiptDate,orderDate,qtyToInvoice,qtyToReceive,unitCostLcy,qtyToInvoiceBase,qtyToReceiveBase,PRIVARAItemStatus,PRIVARAQtyStatus,UDF1,UDF2,UDF3,UDF4,UDF5,UDF6,UDF7,UDF8,UDF9,UDF10";
        /// <summary>
        /// Addresses one line by its three-part key. lineNumber is unquoted because it is numeric.
        /// For example ("P100", 10000) gives
        /// "PRIVARAPurchaseOrderDocLines(documentType='Order',documentNumber='P100',
        /// lineNumber=10000)". The space after the comma is part of the text.
        /// </summary>
        public const string XML_PO_UPDATE_PURCHASE_LINE_URL = "PRIVARAPurchaseOrderDocLines(documentType='Order',documentNumber='{0}', lineNumber={1})";
        /// <summary>
        /// Filter-based rather than key-based, so the response is a collection under "value" even
        /// when one line matches. For example ("P100", 10000) gives
        /// "purchaseOrderLines?$filter=documentType eq 'Order' and documentNumber eq 'P100' and
        /// lineNumber eq 10000".
        /// </summary>
        public const string XML_PO_PURCHASE_DOC_LINES_REQUEST_BY_API_URL = "purchaseOrderLines?$filter=documentType eq 'Order' and documentNumber eq '{0}' and lineNumber eq {1}";

        /// <summary>
        /// A shorter select list aimed at costs, quantities and drop-shipment links.
        /// XML_PO_LINE_DETAIL_REQUEST_BY_API_URL is the API-set form of it. The _944 variant adds
        /// InventoryType and ItemTrackingCode to the same list.
        /// </summary>
        public const string XML_PO_LINE_DETAIL_REQUEST_URL = "PRIVARAPurchaseOrderDocLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,unitCost,directUnitCost,quantity,quantityReceived,quantityInvoiced,unitCostLcy,salesOrderNumber,salesOrderLineNumber,dropShipment,qtyPerUnitOfMeasure,type";
        public const string XML_PO_LINE_DETAIL_REQUEST_BY_API_URL = "purchaseOrderLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,unitCost,directUnitCost,quantity,quantityReceived,quantityInvoiced,unitCostLcy,salesOrderNumber,salesOrderLineNumber,dropShipment,qtyPerUnitOfMeasure,type";
        public const string XML_PO_LINE_DETAIL_REQUEST_URL_944 = "PRIVARAPurchaseOrderDocLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,unitCost,directUnitCost,quantity,quantityReceived,quantityInvoiced,unitCostLcy,InventoryType,ItemTrackingCode,qtyPerUnitOfMeasure,salesOrderNumber,salesOrderLineNumber,dropShipment";
        /// <summary>
        /// vendorShipmentNo is a field name, while PurchaseDocNo and the validation texts below are
        /// setting names and option values.
        /// </summary>
        public const string XML_PO_VENDOR_SHIPMENT_NUMBER = "vendorShipmentNo";
        public const string XML_PO_PURCHASE_DOC_NO = "PurchaseDocNo";
        /// <summary>
        /// The option texts must equal the stored setting value character for character in an
        /// ordinal comparison. FRAMEWORK_PARAM_VALIDATE_AGAINST_UNIT_COST and _DIRECT_UNIT_COST
        /// hold the values "Unit Cost" and "Direct Unit Cost".
        /// </summary>
        public const string XML_PO_VALIDATE_UNIT_COST_AGAINST = "ValidateUnitCostAgainst";
        public const string XML_PO_VALIDATION_ERROR = "ValidationError";
        public const string XML_PO_ASSIGN_MICROSOFT_UNIT_COST = "Assign the Microsoft Unit Cost";
        public const string XML_PO_VALIDATE_ERROR_UNIT_COST = "Validate the Unit Cost (Error if different)";
        public const string XML_PO_VALIDATE_WARN_UNIT_COST = "Validate the Unit Cost (Warn if different)";
        public const string FRAMEWORK_PARAM_VALIDATE_AGAINST_UNIT_COST = "Unit Cost";
        public const string FRAMEWORK_PARAM_VALIDATE_AGAINST_DIRECT_UNIT_COST = "Direct Unit Cost";
        /// <summary>
        /// Message text with no placeholders, so it can be used without string.Format.
        /// </summary>
        public const string XML_PO_RECEIPT_CANNOT_BE_CREATED_AND_LOT_ASSOCIATED = "The Receipt can't be created and lots associated because the PO is not in an open status.";
        /// <summary>
        /// A filter on a single line. For example ("P100", 20000) gives
        /// "PRIVARAPurchaseOrderDocLines?$filter=documentType eq 'Order' and documentNumber eq
        /// 'P100' and lineNumber eq 20000".
        /// </summary>
        public const string XML_PO_PRIVARA_PURCHASE_DOC_LINES_REQUEST_URL = "PRIVARAPurchaseOrderDocLines?$filter=documentType eq 'Order' and documentNumber eq '{0}' and lineNumber eq {1}";
        public const string XML_PO_RECEIPT_CANNOT_CREATE_AS_PO_IS_NOT_OPEN = "The Receipt can't be created and lots associated because the PO is not in an Open status.";
        /// <summary>
        /// locationCode and Pack are names of different kinds: the first is a field and the second
        /// a node.
        /// </summary>
        public const string XML_PO_LOCATION_CODE = "locationCode";
        public const string XML_PO_PACK = "Pack";

        /// <summary>
        /// Header and amount field names. FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE
        /// ("amountIncludingVAT") and FIELD_AMOUNT_INCLUDING_VAT_LOWERCASE ("amountIncludingVat")
        /// differ only in letter case. An exact JSON lookup treats them as two different properties
        /// and finds only the one whose spelling matches the response.
        /// </summary>
        public const string XML_PO_ORDER_ID = "id";
        public const string XML_PO_TOTAL_TAX = "totalTax";
        public const string XML_PO_INVOICE_DISCOUNT_PERCENT = "invoiceDiscountPercent";
        public const string FIELD_AMOUNT_INCLUDING_VAT_UPPERCASE = "amountIncludingVAT";
        /// <summary>
        /// TotalInclVAT_Invoicing is a third spelling of the amount including VAT, in yet another
        /// style. It must be matched exactly like the other two.
        /// </summary>
        public const string FIELD_AMOUNT_INCLUDING_VAT_INVOICING = "TotalInclVAT_Invoicing";
        public const string FIELD_AMOUNT_INCLUDING_VAT_LOWERCASE = "amountIncludingVat";
        public const string FIELD_AMOUNT = "amount";
        public const string FIELD_VAT_BASE_AMOUNT = "vatBaseAmount";
        public const string FIELD_LINE_AMOUNT = "lineAmount";
        public const string FIELD_LINE_DISCOUNT_AMOUNT = "lineDiscountAmount";
        public const string FIELD_INV_DISCOUNT_AMOUNT = "invDiscountAmount";
        /// <summary>
        /// invoiceDiscountAmount is separate from the line-level invDiscountAmount above; the two
        /// are not alternate spellings of one field.
        /// </summary>
        public const string XML_PO_INVOICE_DISCOUNT_AMOUNT = "invoiceDiscountAmount";

        /// <summary>
        /// The placeholders appear in the order {0}, {1}, {4}, {2}, {3}, yet arguments are passed
        /// by index, not by position in the text. So the call needs five arguments, and the fifth
        /// lands between the item and the colon. For example ("Unit Cost", "I1", "5.00", "4.50",
        /// "X") gives "Warning: Unit Cost is different for Item I1 X: Dynamics 365 Business
        /// Central: 5.00. EDI: 4.50." With fewer than five, string.Format throws.
        /// XML_PO_UNIT_COST_ERROR_MESSAGE has the same layout.
        /// </summary>
        public const string XML_PO_UNIT_COST_WARNING_MESSAGE = "Warning: {0} is different for Item {1} {4}: Dynamics 365 Business Central: {2}. EDI: {3}.";
        public const string XML_PO_UNIT_COST_ERROR_MESSAGE = "Error: {0} is different for Item {1} {4}: Dynamics 365 Business Central: {2}. EDI: {3}.";
        /// <summary>
        /// One slot for the item. For example ("I1") gives "...assign its value for Item I1."
        /// </summary>
        public const string XML_PO_UNIT_COST_VERIFICATION_ERROR_MESSAGE = "Error: Field Unit Cost is Read-Only in Dynamic 365 BC, we cannot modify or assign its value for Item {0}.";
        /// <summary>
        /// Two slots, item and a following detail. For example ("I1", "X") gives "Error: Please
        /// assign the unit cost and direct unit cost for Item I1 X."
        /// </summary>
        public const string XML_PO_UNIT_COST_OR_DIRECT_UNIZT_COST_ERROR_MESSAGE = "Error: Please assign the unit cost and direct unit cost for Item {0} {1}.";
        /// <summary>
        /// Three slots: line, item and detail. For example ("10000", "I1", "X") gives "Warning:
        /// Line Number: 10000 Item: I1 X has received more quantity than what was ordered." The
        /// error form has the same slots.
        /// </summary>
        public const string XML_PO_WARNING_ITEM_OVER_SHIP_MESSAGE = "Warning: Line Number: {0} Item: {1} {2} has received more quantity than what was ordered.";
        public const string XML_PO_ERROR_ITEM_OVER_SHIP_MESSAGE = "Error: Line Number: {0} Item: {1} {2} has received more quantity than what was ordered.";
        /// <summary>
        /// Option texts compared against a setting. Only the first word differs, so an exact match
        /// is needed to tell them apart.
        /// </summary>
        public const string XML_PO_OVER_SHIP_AGAINST_WARNING = "Warning On Over Shipment";
        public const string XML_PO_OVER_SHIP_AGAINST_ERROR = "Error On Over Shipment";
        /// <summary>
        /// For example ("I1", "P100") gives "Error: Item I1 does not exist in PO P100."
        /// </summary>
        public const string XML_PO_ITEM_DO_NOT_EXIST = "Error: Item {0} does not exist in PO {1}.";
        public const string XML_PO_ITEM_CODE_CANNOT_BE_EMPTY = "Error: Item No. cannot be empty!";
        /// <summary>
        /// Two slots. For example ("I1", "X") gives "Error: Please enter quantity for item I1 X."
        /// </summary>
        public const string XML_PO_PLEASE_ENTER_ITEM_QUANTITY = "Error: Please enter quantity for item {0} {1}.";
        public const string XML_PO_OVER_SHIPMENT = "OverShipment";
        /// <summary>
        /// An XPath descendant step for shipToCode, selecting that element at any depth below the
        /// context node. XML_PO_SHIP_TO_CODE is the plain name without the axis.
        /// </summary>
        public const string XML_PO_DESCENDANT_SHIP_TO_CODE = "descendant::shipToCode";
        public const string XML_PO_EDI_DROP_SHIP = "EDIDROP";
        public const string XML_PO_SHIP_TO_CODE = "shipToCode";
        public const string XML_PO_PURCHASE_ORDER_ACKNOWLEDGEMENT = "PURCHASEORDERACKNOWLEDGMENT";
        public const string XML_PO_ITEM_ERROR_IN_BC = "Error: Item {0} doesn't exist in Dynamic 365 BC!";
        /// <summary>
        /// The setting key, document type field and its native form. documentType and Document_Type
        /// are two different property names.
        /// </summary>
        public const string FRAMEWORK_PARAM_REMOVE_LINE_ITEM = "RemoveLineItem";
        public const string XML_DOCUMENT_TYPE = "documentType";
        public const string XML_DOCUMENT_TYPE_NATIVE = "Document_Type";
        /// <summary>
        /// A filter on a single header plus a two-field select, joined by "&amp;". For example
        /// ("P100") gives "PRIVARAPurchaseOrderDoc?$filter=documentType eq 'Order' and number eq
        /// 'P100'&amp;$select=number,status".
        /// </summary>
        public const string XML_GET_PO_INFORMATION_URL = "PRIVARAPurchaseOrderDoc?$filter=documentType eq 'Order' and number eq '{0}'&$select=number,status";
        public const string XML_PO_RE_OPEN_REQUEST_URL = "PRIVARAReOpenPurchaseDoc";
        /// <summary>
        /// One slot each for the duplicate document number. For example ("INV1") gives "Error:
        /// Invoice already exists. Duplicate Invoice INV1."
        /// </summary>
        public const string XML_DUPLICATED_INVOICE_ERROR = "Error: Invoice already exists. Duplicate Invoice {0}.";
        public const string XML_DUPLICATED_PUR_CR_MEMO_ERROR = "Error: Credit Memo already exists. Duplicate Credit Memo {0}.";
        public const string XML_PO_CANNOT_FIND_ORDER_ERROR = "Error: Could not find Purchase Order {0} in Dynamic 365 Business Central or Purchase Order Number is missing.";
        /// <summary>
        /// Three slots: limit, item and detail. For example ("5", "I1", "X") gives "Error: You
        /// cannot receive more than 5 units for item I1 X." The invoice form has the same slots.
        /// </summary>
        public const string XML_PO_CANNOT_RECEIVE_MORE_ERROR = "Error: You cannot receive more than {0} units for item {1} {2}.";
        public const string XML_PO_CANNOT_INVOICE_MORE_ERROR = "Error: You cannot invoice more than {0} units for item {1} {2}.";
        /// <summary>
        /// Two slots, order then item. For example ("P100", "I1") gives "Error: Order P100 Multiple
        /// Item I1 is found on the order. Please fill the line Number."
        /// </summary>
        public const string XML_PO_MULTIPLE_ITEM_FOUND_ON_PO = "Error: Order {0} Multiple Item {1} is found on the order. Please fill the line Number.";
        /// <summary>
        /// Three slots. For example ("P100", "I1", "20000") gives "Error: Order P100|Item I1 not
        /// found, or Line No. 20000 not matched." There is no space around the bar.
        /// </summary>
        public const string XML_PO_LINE_NUMBER_ITEM_NOT_FOUND = "Error: Order {0}|Item {1} not found, or Line No. {2} not matched.";
        public const string MESSAGE_WARNING_855_ADDING_ADDITIOAL_ITEM_TO_PO = "Warning: Adding additional item {0} to purchase order.";
        public const string XML_PO_PARTIAL_SHIPPED_MSG = "Partial Posted Purchase Receipt: There may be items and/or quantities from the Purchase Order that are unfulfilled.";
        /// <summary>
        /// Line status and drop-shipment field names. PRIVARAQtyStatus and PRIVARAItemStatus are
        /// also in the select lists of the purchase line URLs above.
        /// </summary>
        public const string XML_PO_LINE_PRIVARA_QTY_STATUS = "PRIVARAQtyStatus";
        public const string XML_PO_LINE_PRIVARA_ITEM_STATUS = "PRIVARAItemStatus";
        public const string XML_PO_LINE_DROP_SHIPMENT = "dropShipment";
        public const string XML_PO_LINE_SALES_ORDER_NUMBER = "salesOrderNumber";
        public const string XML_PO_LINE_SALES_ORDER_LINE_NUMBER = "salesOrderLineNumber";
        public const string XML_PO_LINE_INVOICE_DROP_SHIP_ERROR = "A drop shipment from a purchase order cannot be received and invoiced at the same time.";
        /// <summary>
        /// Lower-case "true", the same spelling as the JSON literal. An ordinal comparison against
        /// bool.ToString(), which returns "True", would not match.
        /// </summary>
        public const string XML_PO_LINE__TRUE = "true";
        /// <summary>
        /// A key with no spaces, unlike XML_SO_UPDATE_SALE_LINE_REQUEST_URL. For example ("S1",
        /// 10000) gives
        /// "PRIVARASalesDocumentLines(documentType='Order',documentNumber='S1',lineNumber=10000)".
        /// </summary>
        public const string XML_PO_UPDATE_SALES_ORDER_LINE_URL = "PRIVARASalesDocumentLines(documentType='Order',documentNumber='{0}',lineNumber={1})";
        public const string XML_PO_SALES_ORDER_NUMBER = "SalesOrderNum";
        public const string XML_PO_CREATE_SALES_INVOICE_URL = "PRIVARACreateSalesInvoice";
        public const string XML_PO_POSTED_SALES_INVOICE_NUMBER = "PostedSalesInvoiceNumber";
        public const string XML_PO_POSTED_SALES_INVOICE = "Posted Sales Invoice";
        /// <summary>
        /// For example ("S1") gives "PRIVARASalesDocumentLines?$filter=documentType eq 'Order' and
        /// documentNumber eq
        /// 'S1'&amp;$select=lineNumber,number,quantityShipped,quantityInvoiced,quantity".
        /// </summary>
        public const string XML_PO_SALES_ORDER_LINE_URL = "PRIVARASalesDocumentLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=lineNumber,number,quantityShipped,quantityInvoiced,quantity";
        public const string XML_PO_SALES_INVOICE = "Sales Invoice";
        /// <summary>
        /// Ends with a space, so text placed directly after it stays separated. For example ("X1")
        /// gives "(Cross Reference Number: X1) ".
        /// </summary>
        public const string XML_ITEM_CROSS_REFERENCE_NUMBER_MESSAGE = "(Cross Reference Number: {0}) ";
        /// <summary>
        /// Line type texts such as "Charge (Item)" carry spaces and parentheses. They must be
        /// compared exactly and encoded when placed in a URL.
        /// </summary>
        public const string XML_ITEM_TYPE_CHARGE_ITEM = "Charge (Item)";
        /// <summary>
        /// Fixed error texts with no placeholders; XML_MUST_ASSIGN_ITEM_CHARGE takes one slot for
        /// the charge.
        /// </summary>
        public const string XML_ERROR_VENDOR_NUMBER_ASN_PO = "Error: Vendor Number is different between ASN and PO.";
        public const string XML_MUST_ASSIGN_ITEM_CHARGE = "Error: You must assign item charge {0}, if you want to invoice it.";
        /// <summary>
        /// The first form takes one slot for the order. The second takes three: invoice amount,
        /// order total and order number. For example ("1250.00", "1200.00", "P100") gives "Error:
        /// Invoice amountIncludingVAT 1250.00 doesn't equal to the Total Incl. VAT 1200.00 in
        /// Purchase Order P100 in Dynamics 365 Business Central."
        /// </summary>
        public const string MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH = "Error: Invoice amountIncludingVAT doesn't equal to the Total Incl. Tax in Purchase Order {0} in Dynamics 365 Business Central.";
        public const string MSG_ERROR_AMOUNT_INCLUDING_VAT_NOT_MATCH_INVOICE_TOTAL = "Error: Invoice amountIncludingVAT {0} doesn't equal to the Total Incl. VAT {1} in Purchase Order {2} in Dynamics 365 Business Central.";

        /// <summary>
        /// Line type texts for comment, resource and fixed asset lines. They are matched exactly
        /// against the line type value.
        /// </summary>
        public const string XML_ITEM_TYPE_COMMENT = "Comment";
        public const string XML_ITEM_TYPE_RESOURCE = "Resource";
        public const string XML_ITEM_TYPE_FIXED_ASSET = "Fixed Asset";
        /// <summary>
        /// Each of these URLs already has "?$select=", so a filter must be added with "&amp;", not
        /// "?". For example XML_ITEMCHARGE_URL + "&amp;$filter=number eq 'C1'" gives
        /// "PRIVARAItemCharge?$select=number&amp;$filter=number eq 'C1'".
        /// </summary>
        public const string XML_ITEM_GL_ACCOUNT_URL = "TRCGLAccount?$select=number,name";
        public const string XML_ITEM_FIXED_ASSET_URL = "PRIVARAFixedAsset?$select=number";
        public const string XML_ITEM_COMMENT_URL = "PRIVARAItemComment?$select=number";
        public const string XML_ITEM_RESOURCE_URL = "PRIVARAItemResource?$select=number,unitPrice,unitCost,directUnitCost";
        public const string XML_ITEMCHARGE_URL = "PRIVARAItemCharge?$select=number";
        /// <summary>
        /// "InvoiceType" is a node name, separate from the invoice type values "Invoice" and
        /// "Credit Memo" above.
        /// </summary>
        public const string XML_INV_INDICATOR_INVOICE_TYPE = "InvoiceType";

        /// <summary>
        /// Catalog item fields, all in the underscore style. XML_ITEM_CATALOG_ITEM ("Item") is a
        /// value and not a field.
        /// </summary>
        public const string XML_ITEM_CATALOG_ITEM = "Item";
        public const string XML_ITEM_CATALOG_ENTRY_NO = "Entry_No";
        public const string XML_ITEM_CATALOG_MNFTR_CODE = "Manufacturer_Code";
        public const string XML_ITEM_CATALOG_VENDOR_NO = "Vendor_No";
        public const string XML_ITEM_CATALOG_VENDOR_ITEM_NO = "Vendor_Item_No";
        public const string XML_ITEM_CATALOG_ITEM_NO = "Item_No";
        public const string XML_ITEM_CATALOG_DESCRIPTION = "Description";
        public const string XML_ITEM_CATALOG_UOM = "Unit_of_Measure";
        public const string XML_ITEM_CATALOG_BLOCKED = "Blocked";
        public const string XML_ITEM_CATALOG_UNIT_PRICE = "Unit_Price";
        public const string XML_ITEM_CATALOG_PUBLISHED_COST = "Published_Cost";
        public const string XML_ITEM_CATALOG_NEGOTIATED_COST = "Negotiated_Cost";
        public const string XML_ITEM_CATALOG_GROSS_WEIGHT = "Gross_Weight";
        public const string XML_ITEM_CATALOG_NET_WEIGHT = "Net_Weight";
        public const string XML_ITEM_CATALOG_ITEM_TMPL_CODE = "Item_Templ_Code";
        public const string XML_ITEM_CATALOG_BAR_CODE = "Bar_Code";

        /// <summary>
        /// Comment sheet values. "Nonstock Item" and "Item" are Table_Name values that choose which
        /// table a comment belongs to, and Line_No orders the comments.
        /// </summary>
        public const string XML_ITEM_CATALOG_COMMENT = "Comment";
        public const string XML_ITEM_CATALOG_COMMENT_TABLE = "Nonstock Item";
        public const string XML_ITEM_CATALOG_ITEM_TABLE = "Item";
        public const string XML_ITEM_CATALOG_COMMENT_LINE_NO = "Line_No";

        /// <summary>
        /// Native names of the purchase price and line discount resources, followed by item fields
        /// in the underscore style.
        /// </summary>
        public const string XML_ITEM_CATALOG_PUR_PRICE = "PurchasePrice";
        public const string XML_ITEM_CATALOG_PUR_LINE_DISC = "PurchaseLineDiscount";
        public const string XML_ITEM_NO = "No";
        public const string XML_ITEM_BASE_UOM = "Base_Unit_of_Measure";
        public const string XML_ITEM_LAST_DIRECT_COST = "Last_Direct_Cost";
        /// <summary>
        /// Purchase price fields, all underscore style. Starting_Date and Ending_Date bound a price
        /// period, and Minimum_Quantity is a separate field in the same record.
        /// </summary>
        public const string XML_PUR_ITEM_NO = "Item_No";
        public const string XML_PUR_VENDOR_NO = "Vendor_No";
        public const string XML_PUR_STARTING_DATE = "Starting_Date";
        public const string XML_PUR_CUR_CODE = "Currency_Code";
        public const string XML_PUR_VARIANT_CODE = "Variant_Code";
        public const string XML_PUR_UOM = "Unit_of_Measure_Code";
        public const string XML_PUR_MINIMUM_QTY = "Minimum_Quantity";
        public const string XML_PUR_DIRECT_UNIT_COST = "Direct_Unit_Cost";
        public const string XML_PUR_LINE_DISC_PCT = "Line_Discount_Percent";
        public const string XML_PUR_ENDING_DATE = "Ending_Date";

        /// <summary>
        /// Fields of a comment sheet record. They are the same texts as the catalog comment fields
        /// above, declared again.
        /// </summary>
        public const string XML_ITEM_COMMENT_SHEET_NO = "No";
        public const string XML_ITEM_COMMENT_SHEET_TABLE_NAME = "Table_Name";
        public const string XML_ITEM_COMMENT_SHEET_COMMENT = "Comment";
        public const string XML_ITEM_COMMENT_SHEET_LINE_NO = "Line_No";

        /// <summary>
        /// sellToCustomerNumber is declared once more here; the name format takes one slot, for
        /// example ("Acme") gives "Customer name: Acme".
        /// </summary>
        public const string XML_SO_SELL_TO_CUSTOMER_NUMBER = "sellToCustomerNumber";
        public const string XML_SO_STRING_CUSTOMER_NAME = "Customer name: {0}";
        /// <summary>
        /// Two slots, document type then number. For example ("Order", "S1") gives
        /// "PRIVARASalesDocumentLines?$filter=documentType eq 'Order' and documentNumber eq
        /// 'S1'&amp;$select=documentType,documentNumber,lineNumber,number,unitPrice".
        /// </summary>
        public const string XML_SO_LINE_DETAIL_REQUEST_URL = "PRIVARASalesDocumentLines?$filter=documentType eq '{0}' and documentNumber eq '{1}'&$select=documentType,documentNumber,lineNumber,number,unitPrice";
        /// <summary>
        /// Setting names and option texts for matching a change to a sales order. The option values
        /// must equal the stored setting text exactly.
        /// </summary>
        public const string XML_SO_MATCH_BASE_ON = "MatchBasedOn";
        public const string XML_SO_UPDATE_OPTION = "SOUpdateOptions";
        public const string XML_SO_PRIVARA_PO_NUMBER = "TRCPONumber";
        public const string XML_SO_PRIVARA_STORE_CODE = "PRIVARAStoreCode";
        public const string XML_SO_PURCHASE_ORDER_CHANGE = "Purchase Order Change";
        public const string XML_SO_PURCHASE_ORDER_CHANGE_HEADER = "PurchaseOrderChange/Header";
        /// <summary>
        /// Update and match option values. "TC PO Number" is a prefix of "TC PO Number and TC Store
        /// Code", so a StartsWith test would accept both, while an equality test tells them apart.
        /// </summary>
        public const string XML_SO_UPDATE_OPTION_REPLACE_ALL = "Replace All";
        public const string XML_SO_UPDATE_OPTION_UPDATE_CHANGED = "Update Changed";
        public const string XML_SO_MATCH_BY_TRCPONUMBER = "TC PO Number";
        public const string XML_SO_MATCH_BY_TRCPONUMBER_AND_TRCSTORECODE = "TC PO Number and TC Store Code";
        /// <summary>
        /// The first takes one slot, the PO number. The second takes two, PO and store number. For
        /// example ("P1", "ST9") gives "Error: There's no corresponding SO for PO Number P1 and
        /// Store number ST9 in Dynamics 365 Business Central."
        /// </summary>
        public const string MESSAGE_SALES_ORDER_NOT_FOUND_FOR_860_BY_TRCPONUMBER = "Error：There's no corresponding SO for PO Number {0} in Dynamics 365 Business Central.";
        public const string MESSAGE_SALES_ORDER_NOT_FOUND_FOR_860_BY_TRCPONUMBER_AND_TRCSOTRECODE = "Error: There's no corresponding SO for PO Number {0} and Store number {1} in Dynamics 365 Business Central.";
        public const string XML_SO_SALES_DOCUMENT_REQUEST_URL = "PRIVARASalesDocument";
        /// <summary>
        /// Item and price errors take one slot each. For example ("I1") gives "Error: Item I1 unit
        /// price cannot be empty!"
        /// </summary>
        public const string XML_SO_ITEM_CANNOT_BE_FOUND = "Error: item {0} cannot be found in Dynamic 365 BC!";
        public const string XML_SO_ITEM_UNIT_PRICE = "unitPrice";
        public const string XML_SO_UNIT_PRICE_EMPTY_ERROR = "Error: Item {0} unit price cannot be empty!";
        public const string XML_SO_UNIT_PRICE_EMPTY_ERROR1 = "Error: Additional Item {0} unit price cannot be empty in 860!";
        public const string XML_SO_PLEASE_PROVIDE_LINE_NUMBER = "Error: Please provide lineNumber!";
        /// <summary>
        /// Three slots: type, number and line. It has a space after each comma. For example
        /// ("Order", "S1", 10000) gives "PRIVARASalesDocumentLines(documentType='Order',
        /// documentNumber='S1', lineNumber=10000)".
        /// </summary>
        public const string XML_SO_UPDATE_SALE_LINE_REQUEST_URL = "PRIVARASalesDocumentLines(documentType='{0}', documentNumber='{1}', lineNumber={2})";
        public const string XML_SO_NUMBER = "number";
        /// <summary>
        /// Fixed error texts. Only the duplicate item message takes a slot, the item number.
        /// </summary>
        public const string XML_SO_PROVIDE_PO_NUM_STORE_NUM = "Error: Please Provide PO number or Store Number.";
        public const string XML_SO_ITEM_EXIST_TWO_LINES_WITH_NONUM_ERROR = "Error: Multiple Item {0} is found. Please fill the line number.";
        public const string XML_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE = "Warehouse Stock Transfer Receipt Advice";

        /// <summary>
        /// Node names for the order header, line and lot in the receipt document.
        /// </summary>
        public const string XML_PO_HEADER = "POHeader";
        public const string XML_944_PO_LINE = "POLine";
        public const string XML_944_PO_LOT = "POLot";
        /// <summary>
        /// For example XML_WAREHOUSE_ERROR_FOR_VENDOR_NUMBER with ("P100") gives "Error: Please
        /// provide vendor number for purchase order P100."
        /// </summary>
        public const string XML_WAREHOUSE_ERROR_FOR_PO_NUMBER = "Error: Please provide order number.";
        public const string XML_WAREHOUSE_ERROR_FOR_VENDOR_NUMBER = "Error: Please provide vendor number for purchase order {0}.";
        /// <summary>
        /// Each begins with "?", so each must come first in the query. For example
        /// XML_WAREHOUSE_ORDER_MATCH_FILTER with ("P100") gives "?$filter=documentType eq 'Order'
        /// and number eq 'P100'". XML_PURCHASE_STATISTICS_MATCH_FILTER uses the native names
        /// Document_Type and No, and gives "?$filter=Document_Type eq 'Order' and No eq 'P100'".
        /// XML_PURCHASE_DOCUMENT_MATCH_FILTER takes the type as its first slot.
        /// </summary>
        public const string XML_WAREHOUSE_ORDER_MATCH_FILTER = "?$filter=documentType eq 'Order' and number eq '{0}'";
        public const string XML_PURCHASE_STATISTICS_MATCH_FILTER = "?$filter=Document_Type eq 'Order' and No eq '{0}'";
        public const string XML_PURCHASE_DOCUMENT_MATCH_FILTER = "?$filter=documentType eq '{0}' and number eq '{1}'";
        /// <summary>
        /// One slot for the order number, placed before the quoted status word.
        /// </summary>
        public const string XML_WAREHOUSE_ERROR_PO_STATUS = "Error: Purchase Order {0} status is not 'Released'.";

        /// <summary>
        /// Resource, field and value for a mandatory-setting check. XML_FIELD_VALUE is upper-case
        /// "TRUE", unlike the lower-case "true" in XML_PO_LINE__TRUE, so an ordinal test matches
        /// only one of them.
        /// </summary>
        public const string XML_WEB_SERVICE_PURCHASE_PAY_SETUP = "PRIVARAPurPaySetUp";
        public const string XML_FIELD_EXTEND_DOCUMENT_MANDATORY = "extDocNoMandatory";
        public const string XML_FIELD_VALUE = "TRUE";
        /// <summary>
        /// One slot for the order number. For example ("P100") gives "Error: Please provide vendor
        /// invoice number for PO P100."
        /// </summary>
        public const string XML_WAREHOUSE_ERROR_VENDOR_INVOICE_NUMBER = "Error: Please provide vendor invoice number for PO {0}.";

        /// <summary>
        /// OData JSON responses for a collection put the records in an array named "value".
        /// Single-entity reads return the object itself without that wrapper.
        /// </summary>
        public const string XML_JSON_VALUE = "value";
        
        //944--->Transfer Order      
        public const string WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_SELECT = "PRIVARATransferOrderLine?$filter=documentNumber eq '{0}' and derivedFromLineNo eq {1}";
        /// <summary>
        /// Key form with a space after the comma. For example ("T1", 10000) gives
        /// "PRIVARATransferOrderLine(documentNumber='T1', lineNumber=10000)".
        /// </summary>
        public const string WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_LINE_UPDATE = "PRIVARATransferOrderLine(documentNumber='{0}', lineNumber={1})";        
        /// <summary>
        /// Filter form, so the result is a collection under "value". For example ("T1", 10000)
        /// gives "PRIVARATransferOrderLine?$filter=documentNumber eq 'T1' and lineNumber eq 10000".
        /// </summary>
        public const string XML_TO_PRIVARA_TRANSFER_DOC_LINES_REQUEST_URL = "PRIVARATransferOrderLine?$filter=documentNumber eq '{0}' and lineNumber eq {1}";
        /// <summary>
        /// Node names for the transfer order header, line and lot.
        /// </summary>
        public const string XML_TRANSFER_FIELD_TOHEADER = "TOHeader";
        public const string XML_TRANSFER_FIELD_TOLINE = "TOLine";
        public const string XML_TRANSFER_FIELD_TOLOT = "TOLot";
        /// <summary>
        /// Each takes one slot for the order number. For example XML_LOCATION_CODE_ERROR with
        /// ("T1") gives "Error: Please provide location code for order T1."
        /// </summary>
        public const string XML_TRANSFER_ORDER_STATUS_ERROR = "Error: Transfer Order {0} status is not 'Released'.";
        /// <summary>
        /// transferfromCode is in lower case after "transfer", and the pair XML_TRANSFER_TO_CODE
        /// reads "transfertoCode". They must be matched in exactly that spelling.
        /// </summary>
        public const string XML_TRANSFER_FROM_CODE = "transferfromCode";
        public const string XML_TRANSFER_FROM_CODE_ERROR = "Error: Please provide transfer from code for order {0}.";
        public const string XML_TRANSFER_TO_CODE_ERROR = "Error: Please provide transfer to code for order {0}.";
        public const string XML_LOCATION_CODE_ERROR = "Error: Please provide location code for order {0}.";
        /// <summary>
        /// directTransfer is a field name; TransferDocNo is a setting or node name, followed by the
        /// resource names for creating transfer receipts and shipments.
        /// </summary>
        public const string XML_TRANSFER_FIELD_DIRECT_TRANSFER = "directTransfer";
        public const string XML_TRANSFER_DOC_NUMBER = "TransferDocNo";
        public const string WEBSERVICE_ODATA_PRIVARA_CREATE_TRANSFER_RECEIPT = "PRIVARACreateTranferRpt";
        public const string WEBSERVICE_ODATA_PRIVARA_CREATE_TRANSFER_SHIP = "PRIVARACreateTransferShip";
        /// <summary>
        /// qtytoShip and qtytoReceive use a lower-case "to". They are different property names from
        /// qtyToShip and qtyToReceive declared elsewhere, and exact lookups keep them apart.
        /// </summary>
        public const string XML_TRANSFER_QTY_TO_SHIP = "qtytoShip";
        public const string XML_TRANSFER_QTY_SHIPPED = "quantityShipped";
        /// <summary>
        /// For example ("5", "I1") gives "Error: You cannot ship more than 5 units for item I1."
        /// </summary>
        public const string XML_TRANFER_SHIP_ERROR = "Error: You cannot ship more than {0} units for item {1}.";
        /// <summary>
        /// One slot used for the order or shipment number. For example ("T1") gives "Error: Cannot
        /// find order number or shipment number T1 in Dynamic 365 BC, please provide correct
        /// number."
        /// </summary>
        public const string XML_PO_AND_TO_MATCHED_ERROR = "Error: Cannot find order number or shipment number {0} in Dynamic 365 BC, please provide correct number.";
        /// <summary>
        /// Posted document texts, followed by the transfer order resource and its key form. For
        /// example WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_UPDATE with ("T1") gives
        /// "PRIVARATransferOrder(number='T1')".
        /// </summary>
        public const string XML_TRANSFER_POSTED_TRANSFER_SHIPMENT = "Posted Transfer Shipment";
        public const string XML_TRANSFER_POSTED_TRANSFER_RECEIPT = "Posted Transfer Receipt";
        public const string WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER = "PRIVARATransferOrder";
        public const string WEBSERVICE_ODATA_PRIVARA_TRANSFER_ORDER_UPDATE = "PRIVARATransferOrder(number='{0}')";
        public const string XML_TRANSFER_QTY_TO_RECEIVE = "qtytoReceive";
        /// <summary>
        /// InventoryType is the same field name that appears in the _944 select list above.
        /// </summary>
        public const string XML_LINE_LEVEL_INVENTORY_TYPE = "InventoryType";
        public const string XML_944_ERROR_ORDER_NUMBER = "Error: Please provide Order Number for 944 export.";
        /// <summary>
        /// Two slots, item then order. For example ("I1", "T1") gives "Error: Item I1 does not
        /// exist in TO T1."
        /// </summary>
        public const string XML_TRANFER_ITEM_DOES_NOT_EXIST = "Error: Item {0} does not exist in TO {1}.";
        /// <summary>
        /// These two lack the "Error:" prefix that most neighbouring messages carry, and take no
        /// arguments.
        /// </summary>
        public const string XML_TRANFER_PROVIDE_SERIAL_NUMBER = "Please provide Serial No.!";
        public const string XML_TRANFER_PROVIDE_LOT_NUMBER = "Please provide Lot No.!";
        public const string XML_TRANSFER_LOT_ITEM_NO = "itemNo";
        /// <summary>
        /// qtyPerUnitOfMeasure is also part of several purchase line select lists above.
        /// </summary>
        public const string FIELD_QTY_PER_UOM = "qtyPerUnitOfMeasure";

        /// <summary>
        /// Transaction names for transfer shipments and posting. TXN_TRANSFER_SHIPMENT holds the
        /// same text as XML_TRANSFER_SHIPMENT.
        /// </summary>
        public const string TXN_TRANSFER_SHIPMENT = "Transfer Shipment";
        public const string TXN_POST_TRANSFER_ORDER_TO_RECEIPT = "Post Transfer Order To Receipt";
        public const string TXN_POST_TRANSFER_ORDER_TO_SHIPMENT = "Post Transfer Order To Shipment";
        /// <summary>
        /// Names for warehouse shipment and receipt numbers and the receipt location. LocationCode
        /// here is PascalCase, unlike locationCode elsewhere.
        /// </summary>
        public const string XML_WHSE_SHIPMENT_NUMBER = "WhseShipmentNumber";
        public const string XML_WHSE_RECEIPT_NUMBER = "WhseReceiptNumber";
        public const string XML_WHSE_RECEIPT_LOCATION_CODE = "LocationCode";

        /// <summary>
        /// Resource names for creating lot and serial entries on purchase, sales and transfer
        /// documents. expirationDate and warrantyDate are the lot date fields.
        /// </summary>
        public const string XML_CREATE_PURCHASE_LOT_SERIAL = "PRIVARACreatePurLotSerial";
        public const string XML_CREATE_SALES_LOT_SERIAL = "PRIVARACreateSalesLotSerial";
        public const string XML_CREATE_TRANSFER_LOT_SERIAL="PRIVARACreateTransferToLotSerial";
        public const string XML_LOT_EXPIRATION_DATE = "expirationDate";
        public const string XML_LOT_WARRANTY_DATE = "warrantyDate";

        /// <summary>
        /// List node names. XML_PARTNERLIST_NODE and BSP_FIELD_PARTNERLIST both hold "PartnerList".
        /// </summary>
        public const string XML_PARTNERLIST_NODE = "PartnerList";
        public const string XML_ITEMLIST_NODE = "ItemList";
        public const string XML_ADDRESSLIST_NODE = "AddressList";
        public const string XML_TRANSACTIONLIST_NODE = "TransactionList";
        public const string BSP_FIELD_PARTNERLIST = "PartnerList";
        /// <summary>
        /// Name fields come in two styles: displayName, name and searchName are lowerCamel, while
        /// the contact forms Name and Search_Name are native. A contact record is read with the
        /// latter.
        /// </summary>
        public const string BSP_FIELD_DISPLAYNAME = "displayName";
        public const string BSP_FIELD_NAME = "name";
        public const string BSP_FIELD_SEARCH_NAME = "searchName";
        public const string BSP_FIELD_CONTACT_NAME = "Name";
        public const string BSP_FIELD_CONTACT_SEARCH_NAME = "Search_Name";
        public const string BSP_FIELD_CONTACT = "contact";
        /// <summary>
        /// Customer fields. id is the record's inner identifier, while number is the visible
        /// customer number; Contact_Company_No and CompanyNumber belong to other record kinds.
        /// </summary>
        public const string BSP_FIELD_CUSTOMER_NUMBER = "number";
        public const string BSP_FIELD_CUSTOMER_CAMPAIGN_NO = "campaignNo";
        public const string BSP_FIELD_CUSTOMER_CONTACT_COMPANY_NO = "Contact_Company_No";
        public const string BSP_FIELD_CUSTOMER_INNERID = "id";
        public const string BSP_FIELD_CUSTOMER_EMAIL = "eMail";
        public const string BSP_FIELD_CUSTOMER_PHONENUMBER = "phoneNumber";
        public const string BSP_FIELD_INTEGRATION_CUSTOMER_NUMBER = "CompanyNumber";
        public const string BSP_FIELD_INTEGRATION_CUSTOMER_NO = "No";
        /// <summary>
        /// Shipping and invoicing flag names. SoNum and InvoiceNumber are PascalCase, while shipped
        /// and createInvoice are lowerCamel.
        /// </summary>
        public const string BSP_FIELD_SHIPPED = "shipped";
        public const string BSP_FIELD_SONUM = "SoNum";
        public const string BSP_FIELD_CREATEINVOICE = "createInvoice";
        public const string BSP_FIELD_INVOICENUMBER = "InvoiceNumber";
        public const string BSP_FIELD_WORK_DESCRIPTION = "workDescr";
        /// <summary>
        /// Address fields. county holds the state, as the constant name BSP_FIELD_STATE shows, and
        /// countryRegionCode holds the country letter code.
        /// </summary>
        public const string BSP_FIELD_ADDRESS = "address";
        public const string BSP_FIELD_ADDRESS2 = "address2";
        public const string BSP_FIELD_POSTALCODE = "postCode";
        public const string BSP_FIELD_CITY = "city";
        public const string BSP_FIELD_STATE = "county";
        public const string BSP_FIELD_COUNTRY_LETTER_CODE = "countryRegionCode";
        public const string BSP_FIELD_ADDRESS_CODE = "code";
        /// <summary>
        /// Item type and number in both styles: type and Type, number and No. gtin and GTIN differ
        /// only in case and are therefore distinct JSON property names.
        /// </summary>
        public const string BSP_FIELD_ITEM_TYPE = "type";
        public const string BSP_FIELD_ITEM_TYPE_NATIVE = "Type";
        public const string BSP_FIELD_ITEM_NUMBER = "number";
        public const string BSP_FIELD_ITEM_NUMBER_NATIVE = "No";
        public const string FIELD_GTIN_LOWERCASE = "gtin";
        public const string FIELD_GTIN_UPPERCASE = "GTIN";
        public const string FIELD_SHELF_NUMBER = "shelfNumber";
        /// <summary>
        /// Line item fields. unitPrice sits next to directUnitCost, which the constant names as the
        /// unit cost.
        /// </summary>
        public const string BSP_FIELD_ITEM_UNITPRICE = "unitPrice";
        public const string BSP_FIELD_ITEM_UNITCOST = "directUnitCost";
        public const string BSP_FIELD_TIEM_DESCTIPTION = "description";
        public const string BSP_FIELD_TIEM_ID = "id";
        public const string BSP_FIELD_TIEM_LINEDETAILS = "lineDetails";
        public const string BSP_FIELD_TIEM_UNITOFMEASURE = "unitOfMeasure";
        /// <summary>
        /// Line and structure fields for items and kits. parentItemNo and quantityPer describe
        /// components under a parent item.
        /// </summary>
        public const string XML_ITEM_LINENUMBER = "lineNumber";
        public const string XML_ITEM_QUANTITY = "quantity";
        public const string XML_ITEM_PARENTITEMNO = "parentItemNo";
        public const string XML_ITEM_QUANTITYPER = "quantityPer";
        public const string XML_ITEM_SHIPMENTLINE = "shipmentLine";
        public const string BSP_FIELD_ITEM_ID = "itemID";
        /// <summary>
        /// Base-unit quantity fields. Each holds a quantity in the item's base unit rather than in
        /// the line's unit of measure.
        /// </summary>
        public const string FIELD_QTY_TO_SHIP = "qtyToShip";
        public const string FIELD_QUANTITY_BASE = "quantityBase";
        public const string FIELD_OUTSTANDING_QTY_BASE = "outstandingQtyBase";
        public const string FIELD_QTY_TO_INVOICE_BASE = "qtyToInvoiceBase";
        public const string FIELD_QTY_TO_SHIP_BASE = "qtyToShipBase";
        public const string FIELD_QTY_SHIPPED_NOT_INVOICED_BASE = "qtyShippedNotInvdBase";
        public const string FIELD_QTY_SHIPPED_BASE = "qtyShippedBase";
        public const string FIELD_QTY_INVOICED_BASE = "qtyInvoicedBase";
        public const string FIELD_QUANTITY_INVOICED_BASE = "quantityInvoicedBase";
        public const string FIELD_RESERVED_QTY_BASE = "reservedQtyBase";
        /// <summary>
        /// Shipping state fields. completelyShipped and completelyReceived are separate fields for
        /// the outbound and inbound sides.
        /// </summary>
        public const string XML_QUANTITYSHIPPED = "quantityShipped";
        public const string XML_COMPLETELY_SHIPPED = "completelyShipped";
        public const string XML_COMPLETETY_RECEIVED = "completelyReceived";
        public const string XML_LINENO = "lineNo";
        public const string FIELD_INVENTORY = "Inventory";
        public const string FIELD_RETURN_QTY_TO_RECEIVE = "returnQtyToReceive";
        /// <summary>
        /// Document date and number names. Document_Date is native, while documentDate and number
        /// are lowerCamel.
        /// </summary>
        public const string XML_DOCUMENT_DATE_NATIVE = "Document_Date";
        public const string XML_SALESDOCUMENT_ORDERNUMBER = "number";
        public const string XML_SALESDOCUMENT_DATE = "documentDate";
        public const string XML_ASNTYPE = "ASNType";
        /// <summary>
        /// Node names for external references, a PO number field, and address and party blocks.
        /// </summary>
        public const string BSP_FIELD_EXTERNALREF = "ExternalRef";
        public const string BSP_FIELD_UDF_PRIVARA_PONbr = "U_PRIVARA_PONbr";
        public const string BSP_FIELD_BILLTOADDRESS = "BillToAddress";
        public const string BSP_FIELD_SHIPTOADDRESS = "ShipToAddress";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS = "CustomerAddress";
        public const string BSP_FIELD_CUSTOMER = "Customer";
        public const string BSP_FIELD_VENDOR = "Vendor";
        /// <summary>
        /// shipTo fields carry a shipTo prefix (shipToAddress, shipToCity, and so on), while the
        /// plain address fields below them have none. The ship-to and base address of one record
        /// are therefore different properties.
        /// </summary>
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOADDRESS1 = "shipToAddress";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOADDRESS2 = "shipToAddress2";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCITY = "shipToCity";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOZIP = "shipToPostCode";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTY = "shipToCounty";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTRY = "shipToCountryRegionCode";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCODE = "shipToCode";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTONAME1 = "shipToName";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTONAME2 = "shipToName2";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCONTACT = "shipToContact";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOUPSZONE = "shipToUPSZone";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_ADDRESS1 = "address";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_ADDRESS2 = "address2";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_CITY = "city";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_ZIP = "postCode";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_COUNTY = "county";
        public const string BSP_FIELD_CUSTOMER_SHIPTOADDRESS_COUNTRY = "countryRegionCode";
        /// <summary>
        /// Sales header extension fields and packing names. PRIVARAStoreCode and TRCPONumber are
        /// declared again here under XML_FIELD_ names.
        /// </summary>
        public const string XML_FIELD_CUSTOMER_PRICE_GROUP = "customerPriceGroup";
        public const string XML_FIELD_PRIVARA_STORE_CODE = "PRIVARAStoreCode";
        public const string XML_FIELD_PRIVARA_LOCATION_CODE = "PRIVARALocationCode";
        public const string XML_FIELD_PRIVARA_PO_NUMBER = "TRCPONumber";
        public const string XML_FIELD_ASN_TYPE = "ASNType";
        public const string XML_FIELD_PALLET_ID = "palletID";
        public const string XML_PALLET_UCC = "palletUCC";
        public const string XML_FIELD_SHIPNUMBER = "shipNumber";
        /// <summary>
        /// Node names for shipment, order, package and item levels, plus packageID and the webApi
        /// flag name.
        /// </summary>
        public const string XML_FIELD_TARE = "Tare";
        public const string XML_FIELD_SHIPMENT = "Shipment";
        public const string XML_FIELD_ORDER = "Order";
        public const string XML_FIELD_PACKAGE = "Package";
        public const string XML_FIELD_ITEM = "Item";
        public const string XML_FIELD_PACKAGE_ID = "packageID";
        public const string XML_FIELD_WEBAPI = "webApi";
        public const string XML_TRANSFER_TO_CODE = "transfertoCode";
        public const string XML_FIELD_WAREHOUSE_STOCK_TRANSFER_ADVICE = "WarehouseStockTransferReceiptAdvice";
        public const string XML_INVENTROY_REPORT = "Inventory Report";

        /// <summary>
        /// Transaction names for item journal and reclassification journal.
        /// </summary>
        public const string TXN_ITEM_JOURNAL = "ItemJournal";
        public const string TXN_ITEM_RECLASSIFICATION = "ItemReclassification";
        /// <summary>
        /// Journal and document fields in the native style. Document_No and Doc_No are different
        /// names, not alternate spellings.
        /// </summary>
        public const string FIELD_JOURNAL_BATCH_NAME = "Journal_Batch_Name";
        public const string FIELD_JOURNAL_TEMPLATE_NAME = "Journal_Template_Name";
        public const string FIELD_JOURNAL_TEMPLATE_TYPE = "Journal_Template_Type";
        public const string FIELD_NAME = "Name";
        public const string FIELD_VERSION = "Version";
        public const string FIELD_NO_SERIES = "No_Series";
        public const string FIELD_DOCUMENT_NO = "Document_No";
        public const string FIELD_DOC_NO = "Doc_No";
        public const string FIELD_LINE_NO = "Line_No";
        public const string FIELD_LOCATION_CODE_NATIVE = "Location_Code";
        public const string FIELD_QTY = "Quantity";
        public const string FIELD_ENTRY_TYPE = "Entry_Type";
        /// <summary>
        /// shipmentAgentCode, shippingAgentCode and PRIVARAShippingAgentCode are three distinct
        /// field names. Each has to be used with the resource that defines it.
        /// </summary>
        public const string FIELD_SHIPMENT_AGENT_CODE = "shipmentAgentCode";
        public const string FIELD_SHIPPING_AGENT_CODE = "shippingAgentCode";
        public const string FIELD_PRIVARA_SHIPPING_AGENT_CODE = "PRIVARAShippingAgentCode";
        public const string FIELD_SHIPMENT_METHOD_CODE = "shipmentMethodCode";
        /// <summary>
        /// Source document fields in both styles: sourceDocument and Source_Document, number and
        /// No.
        /// </summary>
        public const string FIELD_SOURCE_DOCUMENT = "sourceDocument";
        public const string FIELD_SHIPMENT_DATE = "shipmentDate";
        public const string FIELD_PRIVARA_SHIPMENT_DATE = "PRIVARAShipmentDate";
        public const string FIELD_NUMBER = "number";
        public const string FIELD_PRIVARA_3PL = "PRIVARA3PL";
        public const string FIELD_SOURCE_DOCUMENT_NATIVE = "Source_Document";
        public const string FIELD_NO = "No";
        public const string FIELD_SOURCE_NO_NATIVE = "Source_No";
        public const string FIELD_CODE = "Code";
        public const string FIELD_PRIVARA_SOURCE_LINE_NO = "PRIVARASourceLineNo";
        public const string FIELD_DOC_STATUS_NATIVE = "Document_Status";
        public const string FIELD_TABLE_ID = "Table_ID";
        /// <summary>
        /// Setting keys for the connection. The key text is matched as written, including its
        /// spelling.
        /// </summary>
        public const string FRAMEWORK_PARAM_REQUESTURL = "ResquestURL";
        public const string FRAMEWORK_PARAM_COMPANYNAME = "CompanyName";
        public const string FRAMEWORK_PARAM_USERID = "UserID";
        public const string FRAMEWORK_PARAM_PASSWORD = "Password";
        public const string FRAMEWORK_PARAM_ACCESSKEY = "AccessKey";
        /// <summary>
        /// Credential type values for the connection setting. They are compared as exact text.
        /// </summary>
        public const string FRAMEWORK_PARAM_WINDOWS = "Windows";
        public const string FRAMEWORK_PARAM_NAVUSERPASSWORD = "NavUserPassword";
        public const string FRAMEWORK_PARAM_ACCESSCONTROLSERVICE = "AccessControlService";
        /// <summary>
        /// OAuth option texts, with spaces and a dash. They must equal the stored setting value
        /// exactly.
        /// </summary>
        public const string FWK_PARAM_OAUTH2_USER_IMPERSON = "OAuth2 - User Impersonation";
        public const string FWK_PARAM_OAUTH2_S2S = "OAuth2 - Service to Service";
        /// <summary>
        /// OAuth state keys share the "OAuth." prefix, so they group together under that name.
        /// </summary>
        public const string FRAMEWORK_PARAM_OAUTH_ACCESS_TOKEN = "OAuth.AccessToken";
        public const string FRAMEWORK_PARAM_OAUTH_REFRESH_TOKEN = "OAuth.RefreshToken";
        public const string FRAMEWORK_PARAM_OAUTH_EXPIRE_TIME = "OAuth.Expire";
        public const string FRAMEWORK_PARAM_OAUTH_ESTABLISH_TIME = "OAuth.Establish";
        public const string FRAMEWORK_PARAM_OAUTH_USER_NAME = "OAuth.UserName";
        public const string FRAMEWORK_PARAM_OAUTH_CUSTOMER_PROFILE_ID = "OAuth.CustomerProfileId";
        public const string FRAMEWORK_PARAM_OAUTH_BSP_COMPANY_ID = "OAuth.BspCompanyId";
        /// <summary>
        /// The setting key that switches OAuth2 on.
        /// </summary>
        public const string FRAMEWORK_PARAM_ENABLE_OAUTH2 = "EnableOAuth2";

        /// <summary>
        /// Customer node names and contact fields. firstName, lastName, email and phoneNo are the
        /// fields the customer criteria options below refer to.
        /// </summary>
        public const string XML_CUSTOMER = "Customer";
        public const string XML_CUSTOMER_CONTACT = "CustomerContact";
        public const string XML_CUSTOMER_ADDRESS = "CustomerAddress";
        public const string XML_NAME = "name";
        public const string XML_FIRST_NAME = "firstName";
        public const string XML_LAST_NAME = "lastName";
        public const string XML_EMAIL = "email";
        public const string XML_PHONE_NO = "phoneNo";
        public const string XML_CUSTOMER_POSTING_GROUP = "customerPostingGroup";
        public const string XML_GEN_BUS_POSTING_GROUP = "genBusPostingGroup";
        /// <summary>
        /// Customer creation setting keys. The criteria values list field combinations such as
        /// "First Name, Last Name, Email"; each is one string with commas and spaces and must match
        /// exactly.
        /// </summary>
        public const string FRAMEWORK_PARAM_ENABLECUSTOMERCREATION = "EnableCustomerCreationOnExport";
        public const string FRAMEWORK_PARAM_CUSTOMER_CRITRIA = "CustomerVerificationonExport";
        public const string FRAMEWORK_PARAM_CUSTOMER_CRITRIA_CUSTOMER_NAME = "Customer Name";
        public const string FRAMEWORK_PARAM_CUSTOMER_CRITRIA_FIRSTNAME_LASTNAME_EMAIL = "First Name, Last Name, Email";
        public const string FRAMEWORK_PARAM_CUSTOMER_CRITRIA_FIRSTNAME_LASTNAME_PHONE = "First Name, Last Name, Phone";
        public const string FRAMEWORK_PARAM_CUSTONER_CRITRIA_LASTNAME_EMAIL = "Last Name, Email";
        public const string FRAMEWORK_PARAM_CUSTOMER_CRITRIA_FIRSTNAME_LASTNAME = "First Name, Last Name";
        public const string FRAMEWORK_PARAM_CUSTONER_CONTACT_INTEGRATION_WITH_CUSTOMER_NUMBER = "IntegrationCustomerNo";
        /// <summary>
        /// Search setting keys come in groups per control: CRITERIA picks the match kind, VALUE
        /// holds a single value, and RANGEFROM and RANGETO bound a range. For example
        /// MATCHNAME.CRITERIA, MATCHNAME.VALUE, MATCHNAME.RANGEFROM and MATCHNAME.RANGETO belong
        /// together.
        /// </summary>
        public const string FRAMEWORK_PARAM_PARTNERTYPE = "PARTNERTYPE";
        public const string FRAMEWORK_PARAM_PARTNERVALUE = "PARTNERVALUE";
        public const string FRAMEWORK_PARAM_MATCHNAME_CRITERIA = "MATCHNAME.CRITERIA";
        public const string FRAMEWORK_PARAM_MATCHNAME_VALUE = "MATCHNAME.VALUE";
        public const string FRAMEWORK_PARAM_MATCHNAME_RANGEFROM = "MATCHNAME.RANGEFROM";
        public const string FRAMEWORK_PARAM_MATCHNAME_RANGETO = "MATCHNAME.RANGETO";
        public const string FRAMEWORK_PARAM_SHIPTONAME_CRITERIA = "SHIPTONAME.CRITERIA";
        public const string FRAMEWORK_PARAM_SHIPTONAME_VALUE = "SHIPTONAME.VALUE";
        public const string FRAMEWORK_PARAM_SHIPTONAME_RANGEFROM = "SHIPTONAME.RANGEFROM";
        public const string FRAMEWORK_PARAM_SHIPTONAME_RANGETO = "SHIPTONAME.RANGETO";
        public const string FRAMEWORK_PARAM_SHIPTONAME = "SHIPTONAME";
        public const string FRAMEWORK_PARAM_SHIPTYPE = "SHIPTYPE";
        public const string FRAMEWORK_PARAM_ITEMTYPE = "ITEMTYPE";
        /// <summary>
        /// Criteria values STARTSWITH, ENDSWITH, CONTAINS, NONE and RANGE are the same texts as the
        /// MATCHCRITERIA_ constants. FRAMEWORK_PARAM_ALL is mixed case ("All").
        /// </summary>
        public const string FRAMEWORK_PARAM_STARTSWITH = "STARTSWITH";
        public const string FRAMEWORK_PARAM_ENDSWITH = "ENDSWITH";
        public const string FRAMEWORK_PARAM_CONTAINS = "CONTAINS";
        public const string FRAMEWORK_PARAM_NONE = "NONE";
        public const string FRAMEWORK_PARAM_RANGE = "RANGE";
        public const string FRAMEWORK_PARAM_ALL = "All";
        /// <summary>
        /// Document number and date range keys follow the same dotted grouping. STARTDATE and
        /// ENDDATE bound the document date.
        /// </summary>
        public const string FRAMEWORK_PARAM_DOCUMENTNUMBER_CRITERIA = "DOCUMENTNUMBER.CRITERIA";
        public const string FRAMEWORK_PARAM_DOCUMENTNUMBER_RANGEFROM = "DOCUMENTNUMBER.RANGEFROM";
        public const string FRAMEWORK_PARAM_DOCUMENTNUMBER_RANGETO = "DOCUMENTNUMBER.RANGETO";
        public const string FRAMEWORK_PARAM_DOCUMENTNUMBER_VALUE = "DOCUMENTNUMBER.VALUE";
        public const string FRAMEWORK_PARAM_DOCUMENT_STARTDATE = "DOCUMENTDATE.STARTDATE";
        public const string FRAMEWORK_PARAM_DOCUMENT_ENDDATE = "DOCUMENTDATE.ENDDATE";
        /// <summary>
        /// Partner name selection keys, grouped like the name match keys.
        /// </summary>
        public const string FRAMEWORK_PARAM_PARTNER_NAME_SELECTION_CRITERIA = "PARTNERNAMESELECTION.CRITERIA";
        public const string FRAMEWORK_PARAM_PARTNERNAMESELECTION_RANGEFROM = "PARTNERNAMESELECTION.RANGEFROM";
        public const string FRAMEWORK_PARAM_PARTNERNAMESELECTION_RANGETO = "PARTNERNAMESELECTION.RANGETO";
        public const string FRAMEWORK_PARAM_PARTNERNAMESELECTION_VALUE = "PARTNERNAMESELECTION.VALUE";
        /// <summary>
        /// Order status, ship address match, ship date choice and shipment date range keys.
        /// </summary>
        public const string FRAMEWORK_PARAM_ORDERSTATUS = "ORDERSTATUS";
        public const string FRAMEWORK_PARAM_SHIPADDR_CRITERIA = "SHIPADDR.CRITERIA";
        public const string FRAMEWORK_PARAM_SHIPADDR_VALUE = "SHIPADDR.VALUE";
        public const string FRAMEWORK_PARAM_SHIP_DATE_SELECTION = "SHIPDATESELECTION";
        public const string FRAMEWORK_PARAM_SHIPMENT_STARTDATE = "SHIPMENTDATE.STARTDATE";
        public const string FRAMEWORK_PARAM_SHIPMENT_ENDDATE = "SHIPMENTDATE.ENDDATE";
        /// <summary>
        /// The price list date range uses its own STARTDATE and ENDDATE pair under PRICELISTDATE.
        /// </summary>
        public const string FRAMEWORK_PARAM_PRICELIST_STARTDATE = "PRICELISTDATE.STARTDATE";
        public const string FRAMEWORK_PARAM_PRICELIST_ENDDATE = "PRICELISTDATE.ENDDATE";
        public const string FRAMEWORK_PARAM_SHIPAGMTHD = "SHIPAGMTHD";
        public const string FRAMEWORK_ASN_TYPE = "ASNTYPE";
        /// <summary>
        /// Date option values. The same texts are declared again as the SHIPDUEDATE_ constants.
        /// </summary>
        public const string DATE_TODAY = "TODAY";
        public const string DATE_TOMORROW = "TOMORROW";
        public const string DATE_TODAYANDTOMORROW = "TODAYANDTOMORROW";
        public const string DATE_THISWEEK = "THISWEEK";
        public const string DATE_RANGE = "RANGE";
        public const string DATE_7_DAYS_PRIOR_TO_TODAY = "PRIORTOTODAY";
        /// <summary>
        /// Further setting keys, one per option, each matched as exact text.
        /// </summary>
        public const string FRAMEWORK_PARAM_ASN_TYPE_ON_IMPORT = "ASNTypeOnImport";
        public const string FRAMEWORK_PARAM_UDF_NAME = "UDFNAME";
        public const string FRAMEWORK_PARAM_UDF_VALUE = "UDFVALUE";
        public const string FRAMEWORK_PARAM_PROCESSING_MODE = "PROCESSINGMODE";
        public const string FRAMEWORK_PARAM_ITEM_TYPES = "ITEMTYPES";
        public const string FRAMEWORK_PARAM_LOCATION_CODE = "LOCATIONCODE";
        public const string FRAMEWORK_PARAM_CUSTOMER_NO = "CUSTOMERNO";
        public const string FRAMEWORK_PARAM_CURRENCY_CODE = "CURRENCYCODE";
        /// <summary>
        /// These two keys have the value "CURRENCYCODE"; the credential and item filter keys
        /// follow.
        /// </summary>
        public const string FRAMEWORK_PARAM_PRICE_LIST_DATE = "CURRENCYCODE";
        public const string FRAMEWORK_PARAM_CREDENTIAL_TYPE = "CREDENTIALTYPE";
        public const string FRAMEWORK_PARAM_ITEM_CATEGORY = "ITEMCATEGORY";
        public const string FRAMEWORK_PARAM_PRODUCT_POSTING_GROUP = "PRODPOSTINGGROUP";
        public const string FRAMEWORK_PARAM_WAREHOUSE_CLASS_CODE = "WAREHOUSECLASSCODE";
        public const string FRAMEWORK_PARAM_INVENTORY_POSTING_GROUP = "INVENTORYPOSTINGGROUP";
        /// <summary>
        /// Upper-case setting keys for pull options and the third-party logistics switch.
        /// </summary>
        public const string FRAMEWORK_PARAM_SUM_ACROSS_LOCATION = "SUMACROSSLOCATION";
        public const string FRAMEWORK_PARAM_PULL_ALL_FIELDS = "PULLALLFIELDS";
        public const string FRAMEWORK_PARAM_INCLUDED_QUANTITY = "INCLUDEDQUANTITY";
        public const string FRAMEWORK_PARAM_3PL = "THIRDPARTYLOGISTICS";
        public const string FRAMEWORK_PARAM_PULL_ITEM_VARIANT_DETAILS = "PULLITEMVARIANTDETAILS";
        public const string FRAMEWORK_PARAM_PULL_ITEM_TRANSLATION = "PULLITEMTRANSLATION";
        public const string FRAMEWORK_PARAM_PULL_ITEM_PRICE_LIST = "PULLITEMPRICELIST";
        public const string FRAMEWORK_PARAM_RESEND_REQUEST_TIME_PERIOD = "RESENDREQUESTTIMEPERIOD";
        /// <summary>
        /// The two keys differ only in letter case. A case-sensitive lookup finds only the one
        /// whose spelling matches the stored key, while a case-insensitive one would treat them as
        /// equal.
        /// </summary>
        public const string FRAMEWORK_PARAM_PULL_RECORD_EACH_TIME = "PullRecordEachTime";
        public const string FRAMEWORK_PARAM_PULL_RECORD_EACH_TIME_UPPERCASE = "PULLRECORDEACHTIME";
        /// <summary>
        /// Partner name filter keys, grouped like the other dotted CRITERIA, VALUE and RANGE keys.
        /// </summary>
        public const string FRAMEWORK_PARAM_PARTNER_NAME_FILTER_CRITERIA = "PARTNERNAMEFILTER.CRITERIA";
        public const string FRAMEWORK_PARAM_PARTNERNAME_FILTER_RANGEFROM = "PARTNERNAMEFILTER.RANGEFROM";
        public const string FRAMEWORK_PARAM_PARTNERNAME_FILTER_RANGETO = "PARTNERNAMEFILTER.RANGETO";
        public const string FRAMEWORK_PARAM_PARTNERNAME_FILTER_VALUE = "PARTNERNAMEFILTER.VALUE";
        /// <summary>
        /// Inventory type, interval, third-party basis, authentication type and transaction search
        /// UDF keys.
        /// </summary>
        public const string FRAMEWORK_PARAM_PARTNERNAME_INVENTORY_TYPE = "INVENTORYTYPE";
        public const string FRAMEWORK_PARAM_PARTNERNAME_INTERVAL = "INTERVAL";
        public const string FRAMEWORK_PARAM_3PL_FILTER_BASEDON = "THIRDPARTYBASEDON";
        public const string FRAMEWORK_PARAM_AUTHENTICATION_TYPE = "AUTHENTICATIONTYPE";
        public const string FRAMEWORK_PARAM_TXN_SEARCH_FILTER_UDF_NAME = "TXNSEARCHFILTERUDFNAME";
        public const string FRAMEWORK_PARAM_TXN_SEARCH_FILTER_UDF_VALUE = "TXNSEARCHFILTERUDFVALUE";
        public const string FRAMEWORK_PARAM_REVISION_NUMBER = "REVISIONNUMBER";
        /// <summary>
        /// Mixed-case and upper-case spellings of the same two keys. As with the pull record pair
        /// above, which one matches depends on whether the lookup ignores case.
        /// </summary>
        public const string FRAMEWORK_PARAM_IF_PULL_ITEM_XREF = "IfPullItemXRef";
        public const string FRAMEWORK_PARAM_IF_PULL_ITEM_XREF_UPPERCASE = "IFPULLITEMXREF";
        public const string FRAMEWORK_PARAM_PULL_ITEM_XREF_FOR = "PullItemXRefFor";
        public const string FRAMEWORK_PARAM_PULL_ITEM_XREF_FOR_UPPERCASE = "PULLITEMXREFFOR";
        /// <summary>
        /// Purchase order creation setting keys.
        /// </summary>
        public const string FRAMEWORK_PARAM_PARTNER_LEVEL = "UsePartnerLevelSettings";
        public const string FRAMEWORK_PARAM_CREATEPOAS = "CreatePOas";
        public const string FRAMEWORK_PARAM_DUPLICATE_PO = "DuplicatePO";
        public const string FRAMEWORK_PARAM_PRICE_VERIFICATION = "PriceVerification";
        /// <summary>
        /// NextDocNumbr plus "." plus a field name gives the dotted keys below it. For example
        /// FRAMEWORK_PARAM_NEXT_DOCUMENT_NUMBR + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD
        /// gives "NextDocNumbr.NEXTDOCUMENTNUMBER", the same text as
        /// FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM.
        /// </summary>
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUMBR = "NextDocNumbr";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_EMPTY = "NextDocNumbr.NEXTDOCNUMEMPTY";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_PREFIX_FLAG = "NextDocNumbr.NEXTDOCNUMPREFIXFLAG";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_PREFIX = "NextDocNumbr.NEXTDOCNUMPREFIX";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM = "NextDocNumbr.NEXTDOCUMENTNUMBER";

        /// <summary>
        /// Component, transaction key and consolidation setting keys. ConsolidatedBy takes one of
        /// the CONSOLIDATE_OPTION_ texts at the end of the constants.
        /// </summary>
        public const string FRAMEWORK_PARAM_INCLUDE_COMPONENTS = "IncludeComponents";
        public const string FRAMEWORK_PARAM_TRANSACTIONKEY = "TRANSACTIONKEY";
        public const string FRAMEWORK_PARAM_CONSOLIDATEDBY = "ConsolidatedBy";

        /// <summary>
        /// Setting key for overriding lots already allocated on a sales order.
        /// </summary>
        public const string FRAMEWORK_PARAM_LOTOVERRIDE = "OverrideLotsAllocatedOnSalesOrder";

        /// <summary>
        /// Switches for invoice, receipt, release, posting and duplicate checks. Each name is a
        /// setting key and must match the stored key exactly.
        /// </summary>
        public const string FRAMEWORK_PARAM_EXPORTASINOIVE = "ExportasInvoiceandShipment";
        public const string FRAMEWORK_PARAM_RELEASE_PURCHASE_INVOICE = "ReleasePurchaseInvoice";
        public const string FRAMEWORK_PARAM_DUPLICATE_INVOICE_CHECK = "DuplicateInvoiceCheck";
        public const string FRAMEWORK_PARAM_DUPLICATE_CREDIT_MEMO_CHECK = "DuplicateVendorCreditMemoCheck";
        public const string FRAMEWORK_PARM_CREATE_RECEIPT_AND_INVOICE = "CreateReceiptandInvoice";
        public const string FRAMEWORK_PARM_REOPEN_PURCHASE_ORDER = "UpdatedReleasePurchaseOrder";
        public const string FRAMEWORK_PARM_REOPEN_SALES_ORDER = "UpdatedReleaseSalesOrder";
        public const string FRAMEWORK_PARM_RELEASE_SALES_ORDER_ON_EXPORT = "ReleaseSalesOrderOnExport";
        public const string FRAMEWORK_PARM_NOT_POST_SALES_ORDER = "NotPostSalesOrder";
        public const string FRAMEWORK_PARM_NOT_POST_INCOMPLETE_SALES_ORDER = "NotPostInCompleteSalesOrder";
        public const string FRAMEWORK_PARM_CREATE_SHIPMENT_AND_RECEIPT = "CreateShipmentandReceipt";
        public const string FRAMEWORK_PARM_CREATE_CREATE_SALES_INVOICE_DURING_ASN_EXPORT = "CreateSalesInvoiceASN";
        public const string FRAMEWORK_PARM_CREATE_SALES_INVOICE_DURING_INVOICE_EXPORT = "CreateSalesInvoice810Export";
        public const string FRAMEWORK_PARAM_ADDNOTEXISTSHIPTOADDRESS = "AddNotExistShipToAddress";
        public const string FRAMEWORK_PARAM_DO_NOT_CHECK_INVOICE_TOTAL_MISMATCH = "DoNotCheckInvoiceTotalMismatch";
        public const string FRAMEWORK_PARAM_EXPORT_STANDALONE_INVOICE = "ExportStandaloneInvoice";
        /// <summary>
        /// This key names a setting that holds a web service name, not an on or off switch.
        /// </summary>
        public const string FRAMEWORK_PARAM_JUSTFOOD_SALES_LINE_WEB_SERVC = "JFCustomFiledURL";
        /// <summary>
        /// API and export behaviour switches. EnableAPI is mixed case, while ENABLEAPIFORIMPORT is
        /// upper case.
        /// </summary>
        public const string FRAMEWORK_PARAM_ENABLEAPI = "EnableAPI";
        public const string FRAMEWORK_PARAM_ENABLE_API_FOR_IMPORT_UPPERCASE = "ENABLEAPIFORIMPORT";
        public const string FRAMEWORK_PARAM_UPDATE_PRICE_EXCEPTION_FLAG = "UpdatePriceExceptionFlag";
        public const string FRAMEWORK_PARAM_TRIGGER_ON_AFTER_INSERT_PRIVARA_SALES_ORDER = "OnAfterInsertPRIVARASalesOrder";
        public const string FRAMEWORK_PARAM_ADD_BILL_TO_ADDRESS_FOR_SALES_HEADER = "AddBillToAddress";
        public const string FRAMEWORK_PARAM_POST_TRANSFER_ORDER_TO_SHIPMENT = "PostTransferOrderToShip";
        public const string FRAMEWORK_PARAM_POST_WAREHOUSE_SHIPMENT = "PostWarehouseShipment";
        public const string FRAMEWORK_PARAM_OMIT_ZERO_INV_CR = "OmitZeroInvCr";
        public const string FRAMEWORK_PARAM_RELEASE_PURCHASE_ORDER = "ReleasedPurchaseOrder";
        public const string FRAMEWORK_PARAM_SALES_RETURN_POST_CREDIT_MEMO = "PostReturnToCreditMemo";
        public const string FRAMEWORK_PARAM_POST_ITEM_JOURNAL = "PostItemJournal";
        public const string FRAMEWORK_PARAM_POST_ITEM_RECLASSIFICATION_JOURNAL = "PostItemReclassificationJournal";
        /// <summary>
        /// Upper-case keys for the filter length limit and for omitting zero invoices.
        /// </summary>
        public const string FRAMEWORK_PARAM_FILTER_LENGTH_LIMIT = "FILTERLENGTHLIMIT";
        public const string FRAMEWORK_PARAM_OMIT_ZERO_INVOICE = "OMITZEROINVOICE";        
        public const string FRAMEWORK_PARAM_CREATE_POSTED_WAREHOUSE_RECEIPT = "CreatePostedReceipt";
        /// <summary>
        /// The bare field names that follow a dotted prefix. NEXTDOCNUMEMPTY, NEXTDOCNUMPREFIXFLAG,
        /// NEXTDOCNUMPREFIX and NEXTDOCUMENTNUMBER complete the NextDocNumbr, NextCatalogEntryNo
        /// and NextInvNumbr keys.
        /// </summary>
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD_EMPTY = "NEXTDOCNUMEMPTY";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD_PREFIX_FLAG = "NEXTDOCNUMPREFIXFLAG";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD_PREFIX = "NEXTDOCNUMPREFIX";
        public const string FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD = "NEXTDOCUMENTNUMBER";

        /// <summary>
        /// Catalog entry numbering uses the same suffixes under its own prefix. For example
        /// "NextCatalogEntryNo" + "." + "NEXTDOCNUMPREFIX" gives
        /// "NextCatalogEntryNo.NEXTDOCNUMPREFIX".
        /// </summary>
        public const string FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO = "NextCatalogEntryNo";
        public const string FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_EMPTY = "NextCatalogEntryNo.NEXTDOCNUMEMPTY";
        public const string FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_PREFIX_FLAG = "NextCatalogEntryNo.NEXTDOCNUMPREFIXFLAG";
        public const string FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_PREFIX = "NextCatalogEntryNo.NEXTDOCNUMPREFIX";
        public const string FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO_NEXT_DOCUMENT_NUM = "NextCatalogEntryNo.NEXTDOCUMENTNUMBER";
        public const string FRAMEWORK_PARAM_CATALOG_UPDATE_COMMENTS = "UpdateCatalogComments";

        /// <summary>
        /// Result status, lot quantity and VAT line consolidation keys, followed by culture,
        /// refresh and tolerance settings.
        /// </summary>
        public const string FRAMEWORK_PARAM_INCLUDE_RESULT_WITH_SENT_STATUS = "INCLUDERESULTWITHSENTSTATUS";
        public const string FRAMEWORK_PARAM_CALCULATELOTQTY_FOR_944_WAREHOUSE_RECEIPT = "CalculateLotQty";
        public const string FRAMEWORK_PARAM_IMPORT_CONSO_VAT_AMOUNT_LINES_UPPERCASE = "CONSOVATAMOUNTLINES";
        public const string FRAMEWORK_PARAM_BC_CULTURE_NAME = "BCCultureName";
        public const string FRAMEWORK_PARAM_MANUAL_REFRESH_TIME = "ManualRefreshTime";
        public const string FRAMEWORK_PARAM_MAX_ALLOWED_TOLERANCE_VALUE = "MaximumAllowedToleranceValue";
        public const string FRAMEWORK_PARAM_TOLERANCE_GLACCOUNT = "ToleranceGLAccount";
        /// <summary>
        /// Invoice numbering keys under the NextInvNumbr prefix, with the same four suffixes.
        /// </summary>
        public const string FRAMEWORK_PARAM_NEXT_INVOICE_NUM_EMPTY = "NextInvNumbr.NEXTDOCNUMEMPTY";
        public const string FRAMEWORK_PARAM_NEXT_INVOICE_NUM_PREFIX_FLAG = "NextInvNumbr.NEXTDOCNUMPREFIXFLAG";
        public const string FRAMEWORK_PARAM_NEXT_INVOICE_NUM_PREFIX = "NextInvNumbr.NEXTDOCNUMPREFIX";
        public const string FRAMEWORK_PARAM_NEXT_INVOICE_NUM = "NextInvNumbr.NEXTDOCUMENTNUMBER";
        /// <summary>
        /// Release and post switches for sales invoices on export.
        /// </summary>
        public const string FRAMEWORK_PARM_RELEASE_SALES_INVOICE_ON_EXPORT = "ReleaseSalesInvoiceOnExport";

        public const string FRAMEWORK_PARM_POST_SALES_INVOICE_ON_EXPORT = "PostSalesInvoiceOnExport";



        /// <summary>
        /// Document type codes are upper case without spaces, so they match display texts only
        /// after normalising. For example "Purchase Order - Transfer Order" with spaces removed and
        /// then upper-cased becomes "PURCHASEORDER-TRANSFERORDER", the text of
        /// TXN_TYPE_PURCHASE_ORDER_DASH_TRANSFER_ORDER_TRIM_UPPER.
        /// </summary>
        public const string DOCUMENTTYPE_TYPE = "DOCUMENTTYPE";
        public const string DOCUMENTTYPE_SALES_ORDER = "SALESORDER";
        public const string DOCUMENTTYPE_PURCHASE_ORDER = "PURCHASEORDER";
        public const string TXN_TYPE_PURCHASE_ORDER_DASH_TRANSFER_ORDER_TRIM_UPPER = "PURCHASEORDER-TRANSFERORDER";
        public const string DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE = "WAREHOUSESHIPPINGADVICE";
        public const string DOCUMENTTYPE_INVOICE = "INVOICE";
        public const string DOCUMENTTYPE_PURCHASE_CREDIT_MEMO = "PURCHASECREDITMEMO";
        public const string DOCUMENTTYPE_PURCHASE_ORDER_ACKNOWLEDGEMENT = "PURCHASEORDERACKNOWLEDGEMENT";
        /// <summary>
        /// The parentheses survive the normalising. "Purchase Order Acknowledgement (Quote)"
        /// becomes "PURCHASEORDERACKNOWLEDGEMENT(QUOTE)".
        /// </summary>
        public const string DOCUMENTTYPE_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE = "PURCHASEORDERACKNOWLEDGEMENT(QUOTE)";
        public const string DOCUMENTTYPE_CREDITMEMO = "CREDITMEMO";
        public const string DOCUMENTTYPE_POSTED_INVOICE = "POSTEDINVOICE";
        public const string DOCUMENTTYPE_POSTED_CREDITMEMO = "POSTEDCREDITMEMO";
        /// <summary>
        /// DOCUMENTTYPE_ADVANCE_SHIP_NOTICE keeps its spaces, while DOCUMENTTYPE_ASN does not. Only
        /// the second equals the normalised form of "Advance Ship Notice".
        /// </summary>
        public const string DOCUMENTTYPE_ADVANCE_SHIP_NOTICE = "ADVANCE SHIP NOTICE";
        public const string DOCUMENTTYPE_ASN = "ADVANCESHIPNOTICE";
        public const string DOCUMENTTYPE_ASN_SOI = "ADVANCESHIPNOTICESOI";
        public const string DOCUMENTTYPE_PURCHASE_ORDER_CHANGE = "PURCHASEORDERCHANGE";
        public const string DOCUMENTTYPE_TRANSFER_ORDER = "TRANSFERORDER";
        /// <summary>
        /// Dashes survive the normalising. "Purchase Order - WHS - 3PL" becomes
        /// "PURCHASEORDER-WHS-3PL", and "Warehouse Order - Shipment" becomes
        /// "WAREHOUSEORDER-SHIPMENT".
        /// </summary>
        public const string DOCUMENTTYPE_PUCHASE_ORDER_WHS_3PL = "PURCHASEORDER-WHS-3PL";
        public const string DOCUMENTTYPE_SALES_RETURN_ORDER = "SALESRETURNORDER";
        public const string DOCUMENTTYPE_SALES_RETURN_RECEIPT = "SALESRETURNRECEIPT";
        public const string DOCUMENTTYPE_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE = "WAREHOUSESTOCKTRANSFERRECEIPTADVICE";
        public const string DOCUMENTTYPE_TRANSFER_SHIPMENT = "TRANSFERSHIPMENT";
        public const string DOCUMENTTYPE_WAREHOUSE_SHIPMENT = "WAREHOUSEORDER-SHIPMENT";
        public const string DOCUMENTTYPE_WAREHOUSE_SHIPMENT_TO = "TRANSFERORDER-WAREHOUSESHIPMENT";
        public const string DOCUMENTTYPE_TRANSFER_ORDER_SHIPMENT = "TRANSFERORDER-SHIPMENT";

        /// <summary>
        /// Journal, booking, receipt and catalog codes in the same normalised style. "Warehouse
        /// Receipt - Purchase Order" becomes "WAREHOUSERECEIPT-PURCHASEORDER".
        /// </summary>
        public const string DOCUMENTTYPE_ITEM_JOURNAL = "ITEMJOURNAL";
        public const string DOCUMENTTYPE_ITEM_RECLASSIFICATION = "ITEMRECLASSIFICATION";

        public const string DOCUMENTTYPE_TRANSPORT_BOOKING = "TRANSPORTBOOKING";
        public const string DOCUMENT_TYPE_WAREHOUSE_RECEIPT_PURCHASE_ORDER = "WAREHOUSERECEIPT-PURCHASEORDER";
        public const string DOCUMENT_TYPE_WAREHOUSE_RECEIPT_TRANSFER_ORDER = "WAREHOUSERECEIPT-TRANSFERORDER";
        public const string DOCUMENTTYPE_ITEM_CATALOG = "ITEMCATALOG";
        public const string DOCUMENTTYPE_SALES_INVOICE = "SALESINVOICE";
        /// <summary>
        /// Ship address criteria values, the same texts as MATCHCRITERIA_STARTSWITH,
        /// MATCHCRITERIA_ENDSWITH and MATCHCRITERIA_CONTAINS.
        /// </summary>
        public const string SHIPADDRSTARTSWITH = "STARTSWITH";
        public const string SHIPADDRENDSWITH = "ENDSWITH";
        public const string SHIPADDRCONTAINS = "CONTAINS";

        // Price Option
        public const string PRICE_OPTION_ASSIGN_D365BC_PRICE = "Assign the Dynamics 365 Unit Price";
        /// <summary>
        /// Price option texts. They share words such as "Assign the Dynamics 365 Unit Price", so
        /// only an exact comparison tells the plain form from the one ending "(Warning)".
        /// </summary>
        public const string PRICE_OPTION_ASSIGN_EDI_PRICE_WITH_WARN = "Assign the EDI Unit Price (Warning)";
        public const string PRICE_OPTION_DIFF_D365BC_AND_EDI_PRICE_WITH_ERROR = "Validate EDI/Dynamics 365 Price (Error if Different)";
        public const string PRICE_OPTION_ASSIGN_D365BC_PRICE_WITH_WARN = "Assign the Dynamics 365 Unit Price (Warning)";

        /// <summary>
        /// The slots appear as {0}, {3}, {1}, {2}, so four arguments are needed and the fourth
        /// follows the item. For example ("I1", "9.50", "10.00", "X1") gives "Price difference for
        /// Item: I1 X1 EDI price: 9.50 Dynamics365 price: 10.00."
        /// </summary>
        public const string MESSAGE_WARNING_PRICE_DIFF = "Price difference for Item: {0} {3} EDI price: {1} Dynamics365 price: {2}.";
        /// <summary>
        /// Starts with a space, so it can be appended straight after the price difference text,
        /// giving "...price: 10.00. Dynamics 365 price has been assigned.".
        /// MESSAGE_WARNING_ASSIGN_EDI_PRICE has no leading space.
        /// </summary>
        public const string MESSAGE_WARNING_ASSIGN_D365BC_PRICE = " Dynamics 365 price has been assigned.";
        public const string MESSAGE_WARNING_ASSIGN_EDI_PRICE = "EDI price has been assigned.";

        /// <summary>
        /// These messages end with "\n", so joining several with plain concatenation puts each on
        /// its own line. For example ("Sales Order") gives "Error Parsing Sales Order Export
        /// XML...\n".
        /// </summary>
        public const string MESSAGE_EXPORT_TXN_NUMBER_ERROR = "Error Parsing {0} Export XML...\n";
        public const string MESSAGE_ITEM_MISSING_ERROR = "Item Line {0}: {1} does not exist in Dynamics 365. \n";
        /// <summary>
        /// Two slots, type then item. For example ("Item", "I1") gives "Quantity is needed for
        /// Item: Type Item, I1.\n". The price form is the same.
        /// </summary>
        public const string MESSAGE_QTY_MISSING_ERROR = "Quantity is needed for Item: Type {0}, {1}.\n";
        public const string MESSAGE_PRICE_MISSING_ERROR = "EDI Price is needed for Item: Type {0}, {1}.\n";
        /// <summary>
        /// A fixed message naming the Purchase Order setting. MESSAGE_ERROR_NEXT_DOC_NUM_INFO_EMPTY
        /// below takes the transaction name as a slot instead.
        /// </summary>
        public const string MESSAGE_CUSTOMER_NUMBER_INFOR_EMPTY = "Please set a Prefix and Number under the “Next Document Number” control within the Purchase Order (export) integration Framework Settings window.";
        /// <summary>
        /// A fixed digit count of 17 in the text. MESSAGE_ERROR_NEXT_DOC_NO_EXCEED takes the count
        /// as a slot.
        /// </summary>
        public const string MESSAGE_NUMBER_EXCEED = "The Number in the 'Next Customer Number' control cannot exceed 17 digits.";
        public const string MESSAGE_CUSTOMER_CREATION_PLEASE_SELECT_CRITERIA = "Please select a value for customer criteria.";
        public const string MESSAGE_CUSTOMER_CREATION_CUSTOMER_NOT_EXIST_BY_CRITERIA = "Customer does not exist";
        public const string MESSAGE_INVENTORYID_NOT_EXIST = "Item code was missing.";
        /// <summary>
        /// The slots are swapped relative to the text: {1} is the type and {0} the item. For
        /// example ("I1", "Item") gives "Error: Type Item, Item # I1 does not exist in Dynamics 365
        /// BC."
        /// </summary>
        public const string MESSAGE_INVENTORYID_NOT_EXIST_IN365 = "Error: Type {1}, Item # {0} does not exist in Dynamics 365 BC.";
        /// <summary>
        /// Two slots, order then item, and the text ends with a space. For example ("S1", "I1")
        /// gives "Error: Unable to create shipment.  Sales Order S1 does not contain I1 or
        /// LineNumber mismatched. ". The return receipt form is the same.
        /// </summary>
        public const string MESSAGE_INVENTORYID_NOT_EXIST_IN365_945 = "Error: Unable to create shipment.  Sales Order {0} does not contain {1} or LineNumber mismatched. ";
        public const string MESSAGE_INVENTORYID_NOT_EXIST_IN_SALES_RETURN = "Error: Unable to create Return Receipt.  Sales Return Order {0} does not contain {1} or LineNumber mismatched. ";
        /// <summary>
        /// Fixed status and validation texts with no slots.
        /// </summary>
        public const string STATUS_MESSAGE_OK = "Status OK";
        public const string MESSAGE_MISSING_FIRSTNAME_OR_LASTNAME = "The Firstname or LastName is empty! Please check it and try again.";
        public const string MESSAGE_MISSING_LASTNAME = "The  LastName is empty! Please check it and try again.";
        public const string MESSAGE_MISSING_CUSTOMERNAME = "The Customer Name is empty! Please check it and try again.";
        public const string MESSAGE_MISSING_EMAIL = "The Email Address is empty! Please check it and try again.";
        public const string MESSAGE_MISSING_PHONE = "The Phone Number is empty! Please check it and try again.";
        public const string MESSAGE_MISSING_EMAIL_LASTNAME = "The Email Address or Lastname is empty! Please check it and try again.";
        public const string STATUS_MESSAGE_TRANSACTION_SUCCESSFUL = "Transaction Successful";
        /// <summary>
        /// One slot each for the created customer or the updated document number. For example
        /// ("WS1") with MSG_WARNING_WS_UPDATED gives "Warehouse Shipment WS1 is updated."
        /// </summary>
        public const string MSG_WARNING_CUSTOMER_CREATED = "Customer Creation Warning: '{0}' has been created in Dynamics 365.";
        public const string MSG_WARNING_WS_UPDATED = "Warehouse Shipment {0} is updated.";
        public const string MSG_WARNING_WR_UPDATED = "Warehouse Receipt {0} is updated.";
        /// <summary>
        /// Two slots, PO number then location code or store code. For example ("P1", "L1") gives
        /// "The PO number P1 with location code L1 has already existed in Dynamics 365."
        /// </summary>
        public const string MESSAGE_DUPLICATE_ORDER_ERROR = "The PO number {0} with location code {1} has already existed in Dynamics 365.";
        public const string MESSAGE_DUPLICATE_ORDER_ERROR_WAREHOUSE = "The PO number {0} with store code {1} has already existed in Dynamics 365.";
        /// <summary>
        /// One slot for the document number in each.
        /// </summary>
        public const string MESSAGE_SO_EMPTY_ERROR = "Error: Sales Order {0} does not exist in Dynamics 365 BC.";
        public const string MESSAGE_SO_RET_EMPTY_ERROR = "Error: Sales Return Order {0} does not exist in Dynamics 365 BC.";
        public const string MESSAGE_NO_SELL_TO_CUSTOMER_NO = "No sell to customer number is found!";
        public const string MESSAGE_PO_EMPTY_ERROR = "Error: Purchase Order {0} does not exist in Dynamics 365 BC.";
        /// <summary>
        /// Three slots: required status, number and current status. For example ("Released",
        /// "P100", "Open") gives "Status must be equal to 'Released' in Purchase Header: Document
        /// Type=Order, No.=P100. Current value is 'Open'."
        /// </summary>
        public const string MESSAGE_PO_STATUS_VALIDATION_ERROR = "Status must be equal to '{0}' in Purchase Header: Document Type=Order, No.={1}. Current value is '{2}'.";
        /// <summary>
        /// Warehouse shipment validation texts. The line-level ones take the item number as their
        /// only slot.
        /// </summary>
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_NUMBER = "Warehouse Shipment No. cannot be empty!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LOCATION_CODE = "Warehouse Shipment Location Code cannot be empty!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_NOT_EXISTING = "Cannot find the Warehouse Shipment with No.: '{0}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_CANNOT_SENT_0_ITEM_LINES = "Current Txn cannot send 0 Item Line.";
        /// <summary>
        /// The whole text is the single argument, so the message equals whatever is passed in.
        /// </summary>
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_LINE_ERROR_TITLE = "{0}";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ITEM_NUMBER = "Item No. on the line cannot be empty!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_NUMBER = "Line Number is required for Item '{0}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_ORDER_DOCUMENT_NUMBER = "Document Number on Order node cannot be empty!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_WITHOUT_LINE_DOCUMENT_NUMBER = "Document Number on the line cannot be empty for Item '{0}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_QTY_TO_SHIP_EMPTY = "Qty to Ship on the line cannot be empty for Item '{0}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_QTY_TO_SHIP_LESS_THAN_0 = "Qty to Ship on the line cannot be less than 0 for Item '{0}'!";
        /// <summary>
        /// Two slots, limit then item. For example ("10", "I1") gives "You cannot ship quantity
        /// more than 10 for Item 'I1'!"
        /// </summary>
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_945_QTY_TO_SHIP_CANNOT_OVERSHIP = "You cannot ship quantity more than {0} for Item '{1}'!";
        /// <summary>
        /// One slot for the shipment number.
        /// </summary>
        public const string MESSAGE_ERROR_WAREHOUSE_SHIPMENT_FAILED_WITHOUT_POSTED_WHSE_SHIP_NUMBER = "Warehouse Shipment (No. {0}) failed to post, please check exported data!";
        /// <summary>
        /// Three slots: item, current quantity, required quantity. For example ("I1", 3, 5) gives
        /// "Qty. to Handle (Base) in the item tracking assigned to the document line for item I1 is
        /// currently 3. It must be 5."
        /// </summary>
        public const string MSG_ERROR_ITEM_XXX_CURRENT_LOT_QTY_XXX_SHOULD_BE_XXX = "Qty. to Handle (Base) in the item tracking assigned to the document line for item {0} is currently {1}. It must be {2}.";
        /// <summary>
        /// Warehouse receipt validation texts, mirroring the shipment ones above.
        /// </summary>
        public const string MESSAGE_ERROR_WAREHOUSE_RECEIPT_WITHOUT_NUMBER = "Warehouse Receipt No. cannot be empty!";
        public const string MESSAGE_ERROR_WAREHOUSE_RECEIPT_NOT_EXISTING = "Cannot find the Warehouse Receipt with No.: '{0}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_RECEIPT_QTY_TO_RECEIVE_CANNOT_OVERSHIP = "You cannot receive quantity more than {0} for Item '{1}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_RECEIPT_QTY_TO_RECEIVE_LESS_THAN_0 = "Qty on the line cannot be less than 0 for Item '{0}'!";
        public const string MESSAGE_ERROR_WAREHOUSE_RECEIPT_QTY_TO_RECEIVE_EMPTY = "Qty on the line cannot be empty for Item '{0}'!";
        /// <summary>
        /// A fixed message for a shipment where no item lines were filled.
        /// </summary>
        public const string MESSAGE_ERROR_945_SHIPMENT_FAIL_AS_NO_FULLFILLED_ITEM = "Shipment could not be created as no items were fulfilled by the Warehouse!";
        /// <summary>
        /// One slot, which fills the version text in the message. Its other text is fixed.
        /// </summary>
        public const string MESSAGE_ERROR_945_SHIPMENT_QTY_TO_SHIP_CANNOT_BE_DECIMAL_FOR_LOW_VERSION = "Qty to Ship cannot support decimal value in current AllaDex Extension version: {0}, please upgrade it to 8.5.2.51 (or higher) in Business Central!";

        /// <summary>
        /// A fixed message for a missing header document number.
        /// </summary>
        public const string MESSAGE_ERROR_WAREHOUSE_RECEIPT_WITHOUT_ORDER_DOCUMENT_NUMBER = "Document Number on Header node cannot be empty!";

        /// <summary>
        /// Success and validation texts. The sales return messages take one slot for the order and
        /// two for line and item.
        /// </summary>
        public const string MESSAGE_ITEM_SYNC_SUCCESSFUL = "Item Successful";
        public const string MESSAGE_CUSTOMER_DIFFERENT_BETWEEN_SALES_ORDER_AND_860 = "Error: Customer Number is different between Purchase Order Change and SO.";
        public const string MESSAGE_ERROR_ENABLE_CREATE_RECEIPT_AND_INVOICE_FOR_ADDITIONAL_NON_ITEM = "Please enable \"Create Receipt and Invoice\" for Invoice Export if you need to invoice additional non-item lines.";
        public const string MESSAGE_ERROR_SALES_RETURN_QTY_IS_OVERRECEIVED = "Line '{0}' Item '{1}' is already fully received.";
        public const string MESSAGE_ERROR_SALES_RETURN_QTY_IS_PARTIALRECEIVED = "Sales Return Order '{0}' is partially received.";
        /// <summary>
        /// Journal messages. The batch and transaction ones take one slot for the name.
        /// </summary>
        public const string MESSAGE_ERROR_ITEM_JOURNAL_BATCH_CANNOT_BE_EMPTY = "Batch Name cannot be empty!";
        public const string MESSAGE_ERROR_ITEM_JOURNAL_BATCH_DOES_NOT_EXIST = "Batch Name: {0} does not exist.";
        public const string MESSAGE_ERROR_ITEM_IS_REQUIRED = "Item is required for Transaction: {0}. It cannot be empty!";
        public const string MESSAGE_WARNING_ITEM_JOURNAL_LINE_CREATED_NOT_POSTED = "{0} Line has been created but not posted.";
        /// <summary>
        /// One slot for the receipt number.
        /// </summary>
        public const string MSG_ERROR_WAREHOUSE_RECEIPT_FAILED_TO_POST = "Warehouse Receipt (No. {0}) failed to post, please check exported data!";
        /// <summary>
        /// Catalog and numbering messages. The warning forms take one slot for the detail text.
        /// </summary>
        public const string MESSAGE_ERROR_ITEM_CATALOG_ENTRY_NO_EMPTY = "The field 'entryNo' cannot be empty!";
        public const string MESSAGE_ERROR_ITEM_CATALOG_FAIL = "Fail to create Item Catalog!";
        public const string MESSAGE_ERROR_NEXT_DOC_NUM_INFO_EMPTY = "Please set a Prefix and Number under the “Next Document Number” control within the {0} (export) integration Framework Settings window.";
        public const string MESSAGE_ERROR_NEXT_DOC_NO_EXCEED = "The Number in the 'Next Customer Number' control cannot exceed {0} digits.";
        public const string MESSAGE_WARNING_ITEM_CATALOG_COMMENTS_FAIL = "Fail to update/create comments: {0}";
        public const string MESSAGE_WARNING_ITEM_CATALOG_ITEMS_FAIL = "Fail to update items: {0}";
        public const string MESSAGE_WARNING_ITEM_CATALOG_PUR_PRICES_FAIL = "Fail to update/create purchase prices: {0}";
        public const string MESSAGE_WARNING_ITEM_CATALOG_PUR_LINE_DISC_FAIL = "Fail to  update/create purchase line discounts: {0}";
        /// <summary>
        /// Required-field messages with no slots.
        /// </summary>
        public const string MESSAGE_ERROR_ITEMNO_IS_EMPTY = "Item number is required for Lot node. It cannot be empty.";
        public const string MESSAGE_ERROR_SELLTOCUSTOMER_IS_EMPTY = "The field 'sellToCustomerNumber' is required when creating the sales order.";
        public const string MESSAGE_ERROR_SOURCEREFNO_IS_EMPTY = "The field 'sourceRefNo' is required for Lot node. It cannot be empty.";
        public const string MSG_ERROR_SOURCEID_IS_REQUIRED_BUT_EMPTY = "The field 'sourceID' is required for Lot node. It cannot be empty.";
        public const string MSG_ERROR_LINE_REQUIRED_FOR_TRANSFER_ORDER_RELEASE = "At least 1 line is required to release the Transfer Order!";
        /// <summary>
        /// Messages for missing values in the invoice total check.
        /// </summary>
        public const string MESSAGE_ERROR_TOLERANCE_GLACCOUNT_IS_EMPTY = "Tolerance G/L Account is required for Invoice Total Validation. It cannot be empty.";
        public const string MESSAGE_ERROR_AMOUNT_INCLUDING_VAT_IS_EMPTY = "amountIncludingVAT is required for Invoice Total Validation. It cannot be empty.";
        #region  Transaction Name
        /// <summary>
        /// Transaction names add a space and a suffix to a base name. For example
        /// TRANSACTION_ADVANCE_SHIP_NOTICE + " " + ASN_ADDON_SOI gives "Advance Ship Notice SOI",
        /// the text of TRANSACTION_ADVANCE_SHIP_NOTICE_SOI.
        /// </summary>
        public const string TRANSACTION_ADVANCE_SHIP_NOTICE = "Advance Ship Notice";
        public const string TRANSACTION_ADVANCE_SHIP_NOTICE_SOI = "Advance Ship Notice SOI";
        public const string TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI = "Advance Ship Notice SOPI";
        public const string TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP = "Advance Ship Notice SOIP";
        public const string TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI = "Advance Ship Notice SOTPI";
        public const string TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP = "Advance Ship Notice SOITP";
        /// <summary>
        /// The warehouse shipping advice names follow the same rule. For example "Warehouse
        /// Shipping Advice" + " " + "SOTPI" gives "Warehouse Shipping Advice SOTPI".
        /// </summary>
        public const string TRANSACTION_WAREHOUSE_SHIPPING_ADVICE = "Warehouse Shipping Advice";
        public const string TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOI = "Warehouse Shipping Advice SOI";
        public const string TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOPI = "Warehouse Shipping Advice SOPI";
        public const string TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOIP = "Warehouse Shipping Advice SOIP";
        public const string TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOTPI = "Warehouse Shipping Advice SOTPI";
        public const string TRANSACTION_WAREHOUSE_SHIPPING_ADVICE_SOITP = "Warehouse Shipping Advice SOITP";
        /// <summary>
        /// Inventory report and catalog transaction names.
        /// </summary>
        public const string TRANSACTION_INVENTORY_REPORT = "Inventory Report";
        public const string TRANSACTION_CATALOG = "Catalog";
        /// <summary>
        /// ASN type texts, each paired by name with a suffix below. ASN_SOI is "NO PACK" and
        /// ASN_ADDON_SOI is "SOI". The type text carries spaces, while the suffix does not.
        /// </summary>
        public const string ASN_SOI = "NO PACK";
        public const string ASN_SOPI = "PICK AND PACK";
        public const string ASN_SOIP = "STANDARD";
        public const string ASN_SOTPI = "PALLET PICK AND PACK";
        public const string ASN_SOITP = "PALLET STANDARD";
        /// <summary>
        /// The five suffixes match the endings of the transaction names above.
        /// </summary>
        public const string ASN_ADDON_SOI = "SOI";
        public const string ASN_ADDON_SOPI = "SOPI";
        public const string ASN_ADDON_SOIP = "SOIP";
        public const string ASN_ADDON_SOTPI = "SOTPI";
        public const string ASN_ADDON_SOITP = "SOITP";
        /// <summary>
        /// Upper-case invoice states. "RELEASED" is not equal to XML_STATUS_RELEASED ("Released")
        /// in an ordinal comparison.
        /// </summary>
        public const string STANDALONEINVOICE_OPEN = "OPEN";
        public const string STANDALONEINVOICE_RELEASED = "RELEASED";
        public const string STANDALONEINVOICE_POSTED = "POSTED";
        /// <summary>
        /// From here on, constants are private and visible only inside this class.
        /// TRANSACTION_INVOICE and the names after it are display texts with spaces.
        /// </summary>
        private const string TRANSACTION_INVOICE = "Invoice";
        private const string TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT = "Purchase Order Acknowledgement";
        private const string TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT_QUOTE = "Purchase Order Acknowledgement (Quote)";
        private const string TRANSACTION_CREDITMEMO = "Credit Memo";
        private const string TRANSACTION_POSTED_INVOICE = "Posted Invoice";
        private const string TRANSACTION_POSTED_CREDITMEMO = "Posted Credit Memo";
        private const string TRANSACTION_SALESORDER = "Sales Order";
        private const string TRANSACTION_WAREHOUSE_SHIPPING_ORDER = "Warehouse Shipping Order";
        private const string TRANSACTION_SHIPMENT = "Shipment";
        private const string TRANSACTION_PURCHASE_ORDER = "Purchase Order";
        private const string TRANSACTION_PURCHASE_ORDER_CHANGE = "Purchase Order Change";
        private const string TRANSACTION_TRANSFER_ORDER = "Transfer Order";
        /// <summary>
        /// TRANSACTION_TRANSFER_ORDER_PO holds "Purchase Order WHS", which differs from its
        /// constant name. Go by the text.
        /// </summary>
        private const string TRANSACTION_TRANSFER_ORDER_PO = "Purchase Order WHS";
        private const string TRANSACTION_SALES_RETURN_ORDER = "Sales Return Order";
        private const string TRANSACTION_PURCHASE_ORDER_WHS_SPL = "Purchase Order - WHS - 3PL";
        private const string TRANSACTION_TRANSFER_SHIPMENT = "Transfer Shipment";
        private const string TRANSACTION_WAREHOUSE_SHIPMENT = "Warehouse Order - Shipment";
        private const string TRANSACTION_WAREHOUSE_SHIPMENT_TO = "Transfer Order - Warehouse Shipment";
        private const string TRANSACTION_TRANSFER_ORDER_SHIPMENT = "Transfer Order - Shipment";

        /// <summary>
        /// Booking and warehouse receipt transaction names, each using the spaced dash form.
        /// </summary>
        private const string TRANSACTION_TRANSPORT_BOOKING = "Transport Booking";
        private const string TRANSACTION_WAREHOUSE_RECEIPT_PURCHASE_ORDER = "Warehouse Receipt - Purchase Order";
        private const string TRANSACTION_WAREHOUSE_RECEIPT_TRANSFER_ORDER = "Warehouse Receipt - Transfer Order";
        private const string TXN_PURCHASE_ORDER_DASH_TRANSFER_ORDER = "Purchase Order - Transfer Order";
        private const string TXN_PURCHASE_ORDER_SALES_INVOICE = "Sales Invoice";

        /// <summary>
        /// Private OData web service and API entity names. As with the public ones, the lowerCamel
        /// names are API sets and the PRIVARA-prefixed ones are web services.
        /// </summary>
        private const string WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LIST = "PRIVARASalesDocumentList";
        private const string WEBSERVICE_ODATA_PRIVARA_POSTED_INV_LIST = "PRIVARAPostedInvoiceList";
        private const string WEBSERVICE_ODATA_PRIVARA_SHIP_LIST = "PRIVARAShipmentList";
        private const string WEBSERVICE_POSTEDINVOICE = "PRIVARAPostedInvoice";
        private const string WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO = "PRIVARAPostedCreditMemo";
        private const string WEBSERVICE_ODATA_PRIVARA_POSTED_CREDIT_MEMO_LIST = "PRIVARAPostedCreditMemoList";
        private const string WEBSERVICE_CUSTOMER_DETAIL = "PRIVARACustomerDetail";
        private const string WEBSERVICE_ODATA_PRIVARA_ITEM_DETAIL = "PRIVARAItemDetail";
        private const string WEBSERVICE_INVENTORY_ITEM = "PRIVARAInventoryItem";
        private const string WEBSERVICE_INVENTORY_ITEM_BASE = "PRIVARAInventoryItemBase";
        /// <summary>
        /// inventoryItems and inventoryItemBases are the API-set counterparts of the two PRIVARA
        /// inventory services above.
        /// </summary>
        private const string WEBSERVICE_API_INVENTORY_ITEM = "inventoryItems";
        private const string WEBSERVICE_API_INVENTORY_ITEM_BASE = "inventoryItemBases";
        private const string WEBSERVICE_API_ITEM_VARIANT = "itemVariantDetails";
        private const string WEBSERVICE_ODATA_PRIVARA_LOCATION_CODE = "PRIVARALocationCode";
        /// <summary>
        /// LocationCard and PRIVARALocationCard are two different resource names.
        /// </summary>
        private const string WEBSERVICE_ODATA_LOCATION_CARD = "LocationCard";
        private const string WEBSERVICE_ODATA_PRIVARA_LOCATION_CARD = "PRIVARALocationCard";
        private const string WEBSERVICE_ASSEMBLIES = "PRIVARAAssemblies";
        private const string WEBSERVICE_SHIPMENT = "PRIVARAShipment";
        private const string WEBSERVICE_ODATA_PRIVARA_PACK_HEADER = "PRIVARAPackageListWS";
        private const string WEBSERVICE_ODATA_PRIVARA_PACK_LINE = "PRIVARAPackageLineWS";
        private const string WEBSERVICE_PURCHASE_ORDER_LIST = "PRIVARAPurchaseOrderList";
        private const string WEBSERVICE_ODATA_TRANSFER_ORDER_LIST = "PRIVARATransferOrderList";
        private const string WEBSERVICE_PURCHASE_ORDER_WHS_LIST = "PRIVARAPurchaseOrderWHSList";
        /// <summary>
        /// A second purchase order list service name, with a 943 suffix, alongside
        /// PRIVARAPurchaseOrderWHSList.
        /// </summary>
        private const string WEBSERVICE_PURCHASE_ORDER_WHS_LIST_NEW = "PRIVARAPurchaseHeaderList_943";
        private const string WEBSERVICE_ODATA_PRIVARA_POSTED_WAREHOUSE_RECEIPT = "PRIVARAWarehouseReceipt";
        private const string WEBSERVICE_SHIPTOADDRESS = "PRIVARAShiptoAddress";
        private const string WEBSERVICE_INVENTROY_REPORT = "PRIVARAInventoryReport";
        private const string WEBSERVICE_TRANSFER_ORDER = "PRIVARATransferOrder";
        private const string WEBSERVICE_TRANSFER_ORDER_LINE = "PRIVARATransferOrderLine";
        /// <summary>
        /// TRC-prefixed service names for purchase-to-transfer orders, with the API forms
        /// purchaseOrdersFor943 and purchaseLinesFor943.
        /// </summary>
        private const string WEBSERVICE_PO_TRANSFER_ORDER = "TRCPOTransferOrder";
        private const string WEBSERVICE_PO_TRANSFER_ORDER_LINE = "TRCPOTransferOrderLine";
        private const string WEBSERVICE_TO_TRANSFER_SHIPMENT = "PRIVARATransferShipmentTo943Line";
        private const string WEBSERVICE_API_TRANSFER_SHIPMENT_LINE = "transferShipmentLines";
        private const string WEBSERVICE_API_PO_TRANSFER_ORDER = "purchaseOrdersFor943";
        private const string WEBSERVICE_API_PO_TRANSFER_ORDER_LINE = "purchaseLinesFor943";
        private const string WEBSERVICE_ODATA_PRIVARA_WHSE_SHIP_LINE = "PRIVARAWhseShipmentLine";
        private const string WEBSERVICE_ODATA_POST_WHSE_SHIP = "PRIVARAPostWhseShip";
        private const string WEBSERVICE_ODATA_POSTED_WHSE_SHIP_LINE = "PRIVARAPostedWhseShipLine";
        /// <summary>
        /// Ends with "?", so query options follow directly. For example + "$select=name" gives
        /// "PRIVARACompanyInfo?$select=name". A second "?" would be read as part of the first
        /// option.
        /// </summary>
        private const string WEBSERVICE_COMPANY_INFO = "PRIVARACompanyInfo?";
        /// <summary>
        /// Singular entity names next to the plural set names. An OData path uses the plural set
        /// name.
        /// </summary>
        private const string WEBSERVICE_API_SALES_ORDER_ENTITY = "salesOrder";
        private const string WEBSERVICE_API_SALES_QUOTE_ENTITY = "salesQuote";
        private const string WEBSERVICE_API_SALES_INVOICE_ENTITY = "salesInvoice";
        private const string WEBSERVICE_API_SALES_ORDER_HEADERS = "salesOrders";
        /// <summary>
        /// Key plus select. For example ("S1") gives
        /// "salesOrders(documentType='Order',number='S1')?$select=documentType,number".
        /// </summary>
        private const string WEBSERVICE_API_SALES_ORDER_HEADERS_UPDATE = "salesOrders(documentType='Order',number='{0}')?$select=documentType,number";
        private const string WEBSERVICE_API_SALES_ORDER_LINES = "salesOrderLines";
        /// <summary>
        /// The first fixes documentType to 'Order' and takes number and line. The second takes the
        /// type as its first slot. For example ("Quote", "Q1", 10000) gives
        /// "salesOrderLines(documentType='Quote',documentNumber='Q1',lineNumber=10000)?$select=...".
        /// </summary>
        private const string WEBSERVICE_API_SALES_ORDER_LINES_UPDATE = "salesOrderLines(documentType='Order',documentNumber='{0}',lineNumber={1})?$select=documentType,documentNumber,number,lineNumber,quantity,qtyToShip,unitPrice";
        private const string WEBSERVICE_API_SALES_ORDER_LINES_UPDATE_BY_DOC_TYPE = "salesOrderLines(documentType='{0}',documentNumber='{1}',lineNumber={2})?$select=documentType,documentNumber,number,lineNumber,quantity,qtyToShip,unitPrice";
        /// <summary>
        /// API sets for comments, packing, lot and serial, and warehouse lines. The purchase line
        /// set name is declared twice, as WEBSERVICE_API_PURCHASE_LINES and
        /// WEBSERVICE_API_PURCHASE_ORDER_LINE.
        /// </summary>
        private const string WEBSERVICE_API_SALES_COMMENT_LINES = "salesCommentLines";
        private const string WEBSERVICE_API_PACK_HEADER = "packHeaders";
        private const string WEBSERVICE_API_PACK_LINE = "packLines";
        private const string WEBSERVICE_API_CREATE_SALES_LOT_SERIAL = "createSalesLotSerials";
        private const string WEBSERVICE_API_ASSIGN_LOT_SERIAL = "assignLotSerials";
        private const string WEBSERVICE_API_WHSE_SHIP_LINE = "whseShipLines";
        private const string WEBSERVICE_API_PURCHASE_LINES = "purchaseOrderLines";
        private const string WEBSERVICE_API_POSTED_INVOICE = "postedInvoices";
        private const string WEBSERVICE_API_POSTED_INVOICE_LINE = "postedInvoiceLines";
        private const string WEBSERVICE_API_PURCHASE_ORDER = "purchaseOrders";
        private const string WEBSERVICE_API_PURCHASE_ORDER_LINE = "purchaseOrderLines";
        private const string WEBSERVICE_API_SALES_SHIPMENT = "salesShipments";
        private const string WEBSERVICE_API_SALES_SHIPMENT_LINE = "salesShipmentLines";
        private const string WEBSERVICE_API_POSTED_CREDIT_MEMO = "postedCreditMemos";
        private const string WEBSERVICE_API_POSTED_CREDIT_MEMO_LINE = "postedCreditMemoLines";
        private const string WEBSERVICE_API_ITEM_DETAILS = "items";
        /// <summary>
        /// Both base select lists end with completelyReceived and leave no trailing comma. The
        /// fragments below begin with a comma so they can be appended directly. For example
        /// ...,completelyReceived + ",overReceiptCode,overReceiptQuantity" gives
        /// ...,completelyReceived,overReceiptCode,overReceiptQuantity.
        /// </summary>
        private const string WEBSERVICE_API_PURCHASE_LINES_FILTER_WITH_BASE_SELECT = "purchaseOrderLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,description,unitCost,directUnitCost,quantity,quantityReceived,quantityInvoiced,unitCostLcy,InventoryType,ItemTrackingCode,variantCode,unitOfMeasure,qtyPerUnitOfMeasure,salesOrderNumber,salesOrderLineNumber,dropShipment,completelyReceived";
        private const string WEBSERVICE_ODATA_PURCHASE_ORDER_LINE_FILTER_AND_SELECT_BASE_FIELD = "PRIVARAPurchaseOrderDocLines?$filter=documentType eq 'Order' and documentNumber eq '{0}'&$select=documentType,documentNumber,lineNumber,number,type,description,unitCost,directUnitCost,quantity,quantityReceived,quantityInvoiced,unitCostLcy,InventoryType,ItemTrackingCode,variantCode,unitOfMeasure,qtyPerUnitOfMeasure,salesOrderNumber,salesOrderLineNumber,dropShipment,completelyReceived";
        private const string WEBSERVICE_PURCHASE_ORDER_LINE_PREVIOUS_OVER_RECEIPT_FIELD = ",overReceiptCode,overReceiptQuantity";
        /// <summary>
        /// A superset of the previous fragment: the same two fields first, then the line, item,
        /// vendor and default over-receipt fields.
        /// </summary>
        private const string WEBSERVICE_PURCHASE_ORDER_LINE_NEW_OVER_RECEIPT_FIELD = ",overReceiptCode,overReceiptQuantity,PRIVARALineOverReceiptPercent,PRIVARAItemOverReceiptCode,PRIVARAItemOverReceiptPercent,PRIVARAVendorOverReceiptCode,PRIVARAVendorOverReceiptPercent,PRIVARADefaultOverReceiptCode,PRIVARADefaultOverReceiptPercent";
        /// <summary>
        /// Adds the native Item_Reference_No to a lowerCamel select list. A service has to expose a
        /// property by that exact name for the select to succeed.
        /// </summary>
        private const string WEBSERVICE_PURCHASE_ORDER_LINE_SELECT_ITEM_REFERENCE_NO = ",Item_Reference_No";
        /// <summary>
        /// For example ("P100", 10000) gives
        /// "purchaseOrderLines(documentType='Order',documentNumber='P100',lineNumber=10000)", with
        /// no spaces in the key.
        /// </summary>
        private const string WEBSERVICE_API_PURCHASE_ORDER_LINE_UPDATE = "purchaseOrderLines(documentType='Order',documentNumber='{0}',lineNumber={1})";
        /// <summary>
        /// Transfer order API names. The update forms take the number, and for lines also the line
        /// number.
        /// </summary>
        private const string WEBSERVICE_API_TRANSFER_ORDER_HEADER = "transferOrders";
        private const string WEBSVC_API_TRANSFER_ORDER_ENTITY = "transferOrder";
        private const string WEBSVC_API_TRANSFER_ORDER_LINE_ENTITY = "transferOrderLine";
        private const string WEBSERVICE_API_TRANSFER_ORDER_HEADER_UPDATE = "transferOrders(number='{0}')";
        private const string WEBSERVICE_API_TRANSFER_ORDER_LINE = "transferOrderLines";
        /// <summary>
        /// A filter on derivedFromLineNo, not lineNumber. For example ("T1", 10000) gives
        /// "transferOrderLines?$filter=documentNumber eq 'T1' and derivedFromLineNo eq 10000".
        /// </summary>
        private const string WEBSERVICE_API_TRANSFER_ORDER_LINE_SELECT = "transferOrderLines?$filter=documentNumber eq '{0}' and derivedFromLineNo eq {1}";
        private const string WEBSERVICE_API_TRANSFER_ORDER_LINE_UPDATE = "transferOrderLines(documentNumber='{0}',lineNumber={1})";
        /// <summary>
        /// Extension info and item reference resources. ItemReferenceEntries and itemReferences are
        /// the OData and API forms of related resource names.
        /// </summary>
        private const string WEBSERVICE_ODATA_PRIVARA_GET_EXTENSION_INFO = "PRIVARAGetExtensionInfo";
        private const string WEBSERVICE_ODATA_PRIVARA_GET_ITEM_CROSS_REFERENCE = "PRIVARAGetItemCrossReference";
        private const string WEBSERVICE_ODATA_ITEM_REFERENCE_ENTRIES = "ItemReferenceEntries";
        private const string WEBSERVICE_API_ITEM_REFERENCE_ENTRIES = "itemReferences";
        /// <summary>
        /// Release and reopen services for sales documents, then codeunit and procedure names.
        /// These fit REQUEST_CALL_UNBOUND_ACTION. For example ("BASE", "PRIVARASales",
        /// "GetVATAmountLines", "C1") gives "BASE/PRIVARASales_GetVATAmountLines?company=C1".
        /// </summary>
        private const string WEBSERVICE_ODATA_RELEASE_SALES_ORDER = "PRIVARAReleaseSODoc";
        private const string WEBSERVICE_ODATA_REOPEN_SALES_ORDER = "PRIVARAReOpenSODoc";
        private const string WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_SALES = "PRIVARASales";
        private const string WEBSERVICE_ODATA_PROCEDURE_COMPLETE_CREATION = "CompleteCreation";
        private const string WEBSERVICE_ODATA_PROCEDURE_GET_VAT_AMOUNT_LINES = "GetVATAmountLines";
        /// <summary>
        /// Extension management and comment sheet resources, with OData and API names side by side.
        /// </summary>
        private const string WEBSERVICE_ODATA_EXTENSION_MGT = "ExtensionMgt";
        private const string WEBSERVICE_ODATA_WHSE_COMMENT_SHEET = "WarehouseCommentSheet";
        private const string WEBSERVICE_API_WHSE_COMMENT_SHEET = "whseCommentLines";
        /// <summary>
        /// OData and API forms of the sales line UDF resource, followed by the transfer codeunit
        /// name.
        /// </summary>
        private const string WEBSERVICE_ODATA_PRIVARA_SALES_DOCUMENT_LINES_UDF = "PRIVARASalesDocumentLinesUDF";
        private const string WEBSERVICE_API_PRIVARA_SALES_DOCUMENT_LINES_UDF = "salesOrderLineUDFs";
        private const string WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_TRANSFER = "PRIVARATransfer";
        /// <summary>
        /// Key plus select for a purchase header. For example ("P100") gives
        /// "PRIVARAPurchaseOrderDoc(documentType='Order',number='P100')?$select=documentType,number".
        /// </summary>
        private const string WEBSERVICE_ODATA_PURCHASE_ORDER_HEADERS_UPDATE = "PRIVARAPurchaseOrderDoc(documentType='Order',number='{0}')?$select=documentType,number";
        /// <summary>
        /// Codeunit and procedure names for item tracking and journals, plus generic procedure
        /// names. Release, Reopen, Post and Option fill the procedure slot of
        /// REQUEST_CALL_UNBOUND_ACTION after an underscore.
        /// </summary>
        private const string WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_ITEM_TRACKING = "PRIVARAItemTracking";
        private const string WEBSERVICE_ODATA_PROCEDURE_ASSIGN_TO_ITEM_JOURNAL = "AssignToItemJournal";
        private const string WEBSERVICE_ODATA_PROCEDURE_ASSIGN_TO_ITEM_RECLASSIFICATION = "AssignToItemReclassification";
        private const string WEBSERVICE_ODATA_PROCEDURE_RELEASE = "Release";
        private const string WEBSERVICE_ODATA_PROCEDURE_REOPEN = "Reopen";
        private const string WEBSERVICE_ODATA_PROCEDURE_POST = "Post";
        private const string WEBSERVICE_ODATA_PROCEDURE_OPTION = "Option";
        /// <summary>
        /// Two slots. For example ("Order", "S1") gives
        /// "PRIVARASalesDocument(documentType='Order',number='S1')".
        /// </summary>
        private const string WEBSERVICE_UPDATE_SALES_HEADER_FOR_860 = "PRIVARASalesDocument(documentType='{0}',number='{1}')";
        /// <summary>
        /// Journal resources, followed by native warehouse receipt, purchase and transfer page
        /// names. The PART names (WhseReceiptLines, PurchLines, TransferLines) are line part names.
        /// </summary>
        private const string WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_BATCH = "PRIVARAItemJournalBatch";
        private const string WEBSERVICE_ODATA_PRIVARA_ITEM_JOURNAL_LINE = "PRIVARAItemJournalLine";
        private const string WEBSERVICE_ODATA_CODE_UNIT_PRIVARA_ITEM_JOURNAL = "PRIVARAItemJournal";
        private const string WEBSERVICE_ODATA_WAREHOUSE_RECEIPT = "WarehouseReceipt";
        private const string WEBSERVICE_ODATA_PART_WHSE_RECEIPT_LINES = "WhseReceiptLines";
        private const string WEBSERVICE_ODATA_PURCHASE_ORDER = "PurchaseOrder";
        private const string WEBSERVICE_ODATA_PART_PURCH_LINES = "PurchLines";
        private const string WEBSERVICE_ODATA_TRANSFER_ORDER = "TransferOrder";
        private const string WEBSERVICE_ODATA_PART_TRANSFER_LINES = "TransferLines";
        private const string WEBSERVICE_API_WHSE_RECEIPT_LINES = "whseReceiptLines";
        /// <summary>
        /// The two header update keys use different key field names: number for the shipment list
        /// and No for the receipt. For example ("WR1") with the receipt form gives
        /// "WarehouseReceipt(No='WR1')".
        /// </summary>
        private const string WEBSERVICE_UPDATE_WHSE_SHIPMENT_HEADER = "PRIVARAWhseShipmentList(number='{0}')";
        private const string WEBSERVICE_UPDATE_WHSE_RECEIPT_HEADER = "WarehouseReceipt(No='{0}')";
        /// <summary>
        /// Native resource names for catalog, comments, items, prices and discounts, followed by
        /// dimension and lot resources.
        /// </summary>
        private const string WEBSERVICE_ODATA_ITEM_CATALOG = "CatalogItemCard";
        private const string WEBSERVICE_ODATA_COMMENT_SHEET = "CommentSheet";
        private const string WEBSERVICE_ODATA_ITEM = "ItemCard";
        private const string WEBSERVICE_ODATA_PURCHASE_PRICES = "PurchasePrices";
        private const string WEBSERVICE_ODATA_PURCHASE_LINE_DISCOUNTS = "PurchaseLineDiscounts";
        private const string WEBSERVICE_ODATA_PRIVARA_DEFAULT_DIMENSION = "PRIVARADefaultDimension";
        private const string WEBSERVICE_ODATA_PRIVARA_ASSIGN_LOT_SERIAL = "PRIVARAAssginLotSerial";
        private const string WEBSERVICE_ODATA_PRIVARA_INVOICED_LOT_SERIAL = "PRIVARAInvoicedLotSerial";

        /// <summary>
        /// API sets for ledger, reservation and tracking entries.
        /// </summary>
        private const string WEBSERVICE_API_ITEM_LEDGER_ENTRIES = "itemLedgerEntries";
        private const string WEBSERVICE_API_RESERVATION_ENTRIES = "reservationEntries";
        private const string WEBSERVICE_API_TRACKING_SPECIFICATIONS = "trackingSpecifications";
        /// <summary>
        /// Bound action names that fill the {3} slot of REQUEST_CALL_BOUND_ACTION after "NAV.".
        /// PostToShip, PostToShipAndInv and PostToInv are three distinct actions.
        /// </summary>
        private const string WEBSVC_ODATA_ACTION_POSTTOSHIP = "PostToShip";
        private const string WEBSVC_ODATA_ACTION_POSTTOSHIPANDINV = "PostToShipAndInv";
        private const string WEBSERVICE_ODATA_PURCHASE_ORDER_STATISTICS = "PurchaseOrderStatistics";

        private const string WEBSVC_ODATA_ACTION_POSTTOINV = "PostToInv";
        #endregion
        /// <summary>
        /// The same texts as the DATE_ constants, declared under another prefix.
        /// </summary>
        public const string SHIPDUEDATE_TODAY = "TODAY";
        public const string SHIPDUEDATE_TOMORROW = "TOMORROW";
        public const string SHIPDUEDATE_TODAYANDTOMORROW = "TODAYANDTOMORROW";
        public const string SHIPDUEDATE_THISWEEK = "THISWEEK";
        public const string SHIPDUEDATE_RANGE = "RANGE";
        /// <summary>
        /// Ship-to option texts with spaces and parentheses, matched exactly against the stored
        /// option.
        /// </summary>
        public const string SHIPTOOPTION_DEFAULT = "Default (Vendor Address)";
        public const string SHIPTOOPTION_CUSTOM = "Custom Address";
        public const string SHIPTOOPTION_ALTERNATE = "Alternate Vendor Address";
        /// <summary>
        /// Fields of the extension info response. extensionName is compared with a fixed name, and
        /// the four version parts are whole numbers that together form a System.Version.
        /// </summary>
        private const string FIELD_EXTENSION_NAME = "extensionName";
        private const string FIELD_ALLADEX = "AllaDex";
        private const string FIELD_VERSION_MAJOR = "versionMajor";
        private const string FIELD_VERSION_MINOR = "versionMinor";
        private const string FIELD_VERSION_BUILD = "versionBuild";
        private const string FIELD_VERSION_REVISION = "versionRevision";
        private const string FIELD_VALUE = "value";
        /// <summary>
        /// OData JSON error responses carry a top-level "error" object, while success responses for
        /// collections carry "value". Checking for "error" first tells a failed response apart.
        /// </summary>
        private const string FIELD_ERROR = "error";
        /// <summary>
        /// Keys for the platform and extension version texts.
        /// </summary>
        private const string FIELD_BC_APP_VERSION = "BC_App_Version";
        private const string FIELD_PRIVARA_EXT_VERSION = "PRIVARA_Ext_Version";
        /// <summary>
        /// ITEM_TYPE_INVENTORY holds the same text as FIELD_INVENTORY.
        /// </summary>
        public const string ITEM_TYPE_INVENTORY = "Inventory";
        /// <summary>
        /// A suffix with its own leading dash. For example "S1" + SUFFIX_ASN gives "S1-ASN".
        /// </summary>
        public const string SUFFIX_ASN = "-ASN";
        /// <summary>
        /// Match criteria values, the same texts as the STARTSWITH, ENDSWITH, CONTAINS, NONE and
        /// RANGE framework values.
        /// </summary>
        public const string MATCHCRITERIA_NONE = "NONE";
        public const string MATCHCRITERIA_STARTSWITH = "STARTSWITH";
        public const string MATCHCRITERIA_CONTAINS = "CONTAINS";
        public const string MATCHCRITERIA_ENDSWITH = "ENDSWITH";
        public const string MATCHCRITERIA_RANGE = "RANGE";
        /// <summary>
        /// Consolidation option texts. Several contain "and" plus another field, so only an exact
        /// comparison separates "DC Code" from "DC Code and Bill of Lading".
        /// </summary>
        public const string CONSOLIDATE_OPTION_PO_NO = "Purchase Order Number";
        public const string CONSOLIDATE_OPTION_PO_NO_AND_DC_CODE = "Purchase Order and DC Code";
        public const string CONSOLIDATE_OPTION_DC_CODE_NO_AND_BOL = "DC Code and Bill of Lading";
        public const string CONSOLIDATE_OPTION_DC_CODE = "DC Code";
        public const string CONSOLIDATE_OPTION_STORE_CODE = "Store Code";
        public const string CONSOLIDATE_OPTION_BILL_OF_LADING = "Bill of Lading";
        public const string CONSOLIDATE_OPTION_STORE_CODE_AND_BOL = "Bill of Lading and Store Code";
        /// <summary>
        /// Invoice total matching options. They share the prefix "Match Invoice to ", so a
        /// StartsWith test would not tell them apart.
        /// </summary>
        public const string MATCH_INVOICE_TO_PURCHASE_ORDER_TOTAL = "Match Invoice to Purchase Order Total";
        public const string MATCH_INVOICE_TO_INVOICE_TOTAL = "Match Invoice to Invoice Total";

        /// <summary>
        /// Log manager for this instance. It is null until assigned, so any logging call before
        /// that would fail.
        /// </summary>
        private LogMgr _LogMgr;
        /// <summary>
        /// Holds the class name as plain text, not from nameof, so renaming the class leaves this
        /// string unchanged.
        /// </summary>
        private const string _sCLASS_NAME = "BSPDynamics365BC";
        /// <summary>
        /// Configuration settings for this instance. Null until assigned.
        /// </summary>
        private ConfigSettings _oConfigSettings;
        /// <summary>
        /// Collected warning texts. Not initialised here, so it is null until a list is assigned.
        /// </summary>
        private List<string> _WarningMessageList;
        #endregion
        //Authentication
        private string _sBaseUrl;
        /// <summary>
        /// Request URL, company name and credentials for the connection. All are null until
        /// assigned.
        /// </summary>
        private string _sRequestURL;
        private string _sBCCompanyName;
        private string _sBCTenantSuffix = "";
        private string _sUserName;
        private string _sUserPassword;
        private string _sAccessKey;
        /// <summary>
        /// Separate base URLs for API sets and OData v4 services. Per the split described at the
        /// transfer shipment entity name, a resource name must be joined to the base that matches
        /// its kind.
        /// </summary>
        private string _sBaseAPIURL;
        private string _sBaseODataV4Url;
        /// <summary>
        /// Two HttpClient instances. HttpClient is built to be reused for many requests, and its
        /// DefaultRequestHeaders apply to every request sent through it, so headers set on one
        /// client do not reach the other.
        /// </summary>
        private HttpClient _HttpClient;
        private HttpClient _HttpAPIClient;
        /// <summary>
        /// Two XmlDocument fields, one named for OData and one for the API. Both are null until
        /// loaded.
        /// </summary>
        private XmlDocument _xmlODataMetadataDoc;
        private XmlDocument _xmlApiMetadataDoc;
        /// <summary>
        /// Created with the instance, so it is an empty list rather than null before anything is
        /// added.
        /// </summary>
        private List<String> _lstODataV4SvcName = new List<string>();
        /// <summary>
        /// Document search criteria fields, one per DOCUMENTNUMBER and DOCUMENTDATE key. They stay
        /// null until read from settings.
        /// </summary>
        private string _sMatchDocumentCriteria;
        private string _sDocumentNumberFrom;
        private string _sDocumentNumberTo;
        private string _sDocumentNumberValue;
        private string _sDocumentStartDate;
        private string _sDocumentEndDate;

        /// <summary>
        /// Partner name selection, order status and revision fields, paired by name with the
        /// PARTNERNAMESELECTION, ORDERSTATUS and REVISIONNUMBER keys.
        /// </summary>
        private string _sPartnerNameSelectionCriteria;
        private string _sPartnerNameSelectionTo;
        private string _sPartnerNameSelectionFrom;
        private string _sPartnerNameSelectionValue;
        private string _sOrderStatus;
        private string _sRevisionNo;
        /// <summary>
        /// Ship address, ship method and ship date fields, paired by name with the SHIPADDR,
        /// SHIPAGMTHD, SHIPDATESELECTION and SHIPMENTDATE keys.
        /// </summary>
        private string _sShipAddrCriteria;
        private string _sShipAddrValue;
        private string _sShipAgentOrMethodCode;
        private string _sShipDateSelection;
        private string _sShipmentStartDate;
        private string _sShipmentEndDate;
        /// <summary>
        /// ASN type and UDF name and value fields.
        /// </summary>
        private string _sASNType;
        private string _sUDFName;
        private string _sUDFValue;
        /// <summary>
        /// Item filter fields for types, location, customer and currency, plus the price list date
        /// range.
        /// </summary>
        private string _sItemTypes;
        private string _sLocationCode;
        private string _sCustomerNO;
        private string _sCurrencyCode;
        private string _sPriceListStartDate;
        private string _sPriceListEndDate;
        /// <summary>
        /// Credential and Windows authentication types, then item posting, category and warehouse
        /// class filters.
        /// </summary>
        private string _sCredentialType;
        private string _sWindowsAuthType;
        private string _sProdPostingGroup;
        private string _sInvyPostingGroup;
        private string _sItemCategory;
        private string _sWarehouseClassCode;
        /// <summary>
        /// Summing, quantity and third-party logistics settings held as strings.
        /// </summary>
        private string _sSummasLoction;
        private string _sIncludeQuantity;
        private string _s3PL;
        /// <summary>
        /// Pull options as booleans. They are false until set, since a bool field starts false.
        /// </summary>
        private bool _bPullAllFields;
        private bool _bPullItemVariantDetails;
        private bool _bIfPullItemXRef;
        private bool _bPullItemTranslation;
        /// <summary>
        /// Extension version parts as ints. They are 0 until set, so a comparison made before they
        /// are read sees version 0.0.0.0.
        /// </summary>
        private int _iVersionMajor;
        private int _iVersionMinor;
        private int _iVersionBuild;
        private int _iVersionRevision;
        /// <summary>
        /// The current request node. Null until assigned.
        /// </summary>
        private XmlNode _XmlRequest;

        /// <summary>
        /// Platform and extension versions as System.Version objects. Both are null until assigned.
        /// </summary>
        private Version _vBCVersion;
        private Version _vPRIVARAExtVersion;
        /// <summary>
        /// Region, purchase order status, third-party basis and interval. The int starts at 0.
        /// </summary>
        private string _sBCRegion;
        private string _sPurchaseOrderStatus;
        private string _s3PLBasedOn;
        private int _iInterval;
        /// <summary>
        /// API switches and over-receipt and credit memo flags. All start false.
        /// </summary>
        private bool _bIfEnableAPI;
        private bool _bIfEnableApiForImport;
        private bool _bIfUseAPI;
        private bool _bOverReceiptStatus; // Based on Parameter;
        private bool _bTransformInvToCredMemo; //Credit Memo Check
        /// <summary>
        /// Starts at 0, set explicitly here although that is also the default for an int.
        /// </summary>
        private int _iResponseIndex = 0;
        /// <summary>
        /// Bill-to address option and catalog numbering state, paired by name with the
        /// NextCatalogEntryNo keys.
        /// </summary>
        private bool _bAddBillToAddressOnSalesHeaderAsCustomAddress;
        private bool _bCatalogNextEntryNoEmpty;
        private bool _bCatalogNextEntryNoPrefix;
        private string _sCatalogNextEntryNoPrefix;
        private int _iCatalogNextEntryNo;

        /// <summary>
        /// Flags for including sent results, calculating lot quantities, consolidating VAT lines
        /// and the warehouse shipment option. All start false.
        /// </summary>
        private bool _bIncludeResultWithSentStatus;
        private bool _bCalculateLotQty;
        private bool _bConsolidateVatAmountLines;
        private bool _b945AgainstWhseShip;

        // from Drop Down List For Search Criteria
        private string _sPartnerValue;
        /// <summary>
        /// Partner and name match criteria fields, paired by name with the PARTNERTYPE,
        /// PARTNERVALUE and MATCHNAME keys.
        /// </summary>
        private string _sPartnerType;
        private string _sMatchNameCriteria;
        private string _sMatchNameRangeFrom;
        private string _sMatchNameRangeTo;
        private string _sMatchNameValue;
        /// <summary>
        /// Ship-to name criteria and ship type fields, paired by name with the SHIPTONAME and
        /// SHIPTYPE keys.
        /// </summary>
        private string _sShipToNameCriteria;
        private string _sShipToNameRangeFrom;
        private string _sShipToNameRangeTo;
        private string _sShipToNameValue;
        private string _sShipTypeName;
        /// <summary>
        /// Holds a transaction key, per its trailing note.
        /// </summary>
        private string _sOldCustomerID; //transaction key
        /// <summary>
        /// Partner name filter fields, paired by name with the PARTNERNAMEFILTER keys.
        /// </summary>
        private string _sPartnerNameFilterCriteria;
        private string _sPartnerNameFilterRangeFrom;
        private string _sPartnerNameFilterRangeTo;
        private string _sPartnerNameFilterValue;
        /// <summary>
        /// Customer, item type and partner id fields. All are null until assigned.
        /// </summary>
        private string _sCustomerNum;
        private string _sCustomerCreationOrNot;
        private string _sItemType;
        private string _partnerId;
        /// <summary>
        /// Created with the instance, so it holds an empty list rather than null at first.
        /// </summary>
        private List<ResponseStatus> _ResponseStatusList = new List<ResponseStatus>();
        /// <summary>
        /// Transaction keys held as one string. Null until assigned.
        /// </summary>
        private string _sTransactionKeys;

        /// <summary>
        /// These lists have no access modifier, so they are private. Each is created with the
        /// instance, so entries added during one call stay for later calls on the same object
        /// unless they are removed.
        /// </summary>
        List<string> _lstSalesInvoiceTxnId = new List<string>();
        List<string> _lstSalesCreditMemoTxnId = new List<string>();
        List<string> _lstPostedSalesInvoiceTxnId = new List<string>();
        List<string> _lstPostedSalesCreditMemoTxnId = new List<string>();
        List<string> _lstASNFromPostedSalesShipmentTxnId = new List<string>();
        List<string> _lstPOAckFromSalesOrderTxnId = new List<string>();
        List<string> _lstPOAckFromSalesQuoteTxnId = new List<string>();
        List<string> _lstWSOFromSalesOrderTxnId = new List<string>();
        List<string> _lstPurchaseOrderTxnId = new List<string>();
        List<string> _lstPurchaseOrderChangeTxnId = new List<string>();
        List<string> _lstInventoryReportTxnId = new List<string>();
        List<string> _lstTransferOrderTxnId = new List<string>();
        List<string> _lstTransferOrderFromPurchaseOrderTxnId = new List<string>();
        List<string> _lstSalesReturnOrderTxnId = new List<string>();
        /// <summary>
        /// Lists for transfer shipments, catalogs and warehouse shipment sources, created empty
        /// like the ones above.
        /// </summary>
        List<string> _lstTransferShipmentTxnId = new List<string>();
        List<string> _lstItemCatalogTxnId = new List<string>();
        List<string> _lstWSOFromWarehouseShipmentTxnId = new List<string>();
        List<string> _lstWSOFromWarehouseShipmentTOTxnId = new List<string>();
        List<string> _lstWSOFromTransferOrderTxnId = new List<string>();
        /// <summary>
        /// Lists for transport bookings and warehouse receipts by source, created empty.
        /// </summary>
        List<string> _lstTransportBookFromSalesOrderTxnId = new List<string>();
        List<string> _lstTransportBookFromWhseShipTxnId = new List<string>();
        List<string> _lstTransportBookFromWhseReceiptTxnId = new List<string>();
        List<string> _lstWhseReceiptFromPurchaseTxnId = new List<string>();
        List<string> _lstWhseReceiptFromTransferTxnId = new List<string>();
        /// <summary>
        /// Written with its full namespace although System.Xml.Linq is already imported; either
        /// form names the same XElement type. Null until assigned.
        /// </summary>
        private System.Xml.Linq.XElement _xeFrameworkConfigXML;
        /// <summary>
        /// OAuth2, address update and zero-invoice flags. All start false.
        /// </summary>
        private bool _bIfEnableOAuth2;
        private bool _bUpdateAddress;
        private bool _bIfOmitZeroInvoice;
    }
}
