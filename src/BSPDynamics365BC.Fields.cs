/*
 * Holds constants and per-instance settings shared by the other parts of this partial class. Some
 * fields set how queries run: the page size for pulling lines, the length that item number filters
 * are split under, and the culture used to parse lot quantities.
 */
using System.Collections.Generic;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    internal partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region Class Constant
        public const string LEFT_PARENTHESES = "(";
        public const string RIGHT_PARENTHESES = ")";
        public const string VERSION_8_10_0_134 = "8.10.0.134";
        public const string VERSION_8_5_0_50 = "8.5.0.50";

        //item catalog variants
        public const string FIELD_ITEM_VARIANT = "Variant";
        public const string XML_ITEM_CATALOG_UNIT_OF_MEASURE_CODE = "Item_No";
        public const string XML_CATALOG_ITEM_VARIANT_CODE = "Code";
        public const string XML_ITEM_VARIANT_DESCRIPTION_1 = "Description";
        public const string XML_ITEM_VARIANT_DESCRIPTION_2 = "Description_2";
        public const string XML_WH_INV_LOCATION_CODE = "Location_Code";
        public const string XML_ITEM_VARIANT_QUANTITY_PURCHASE_ORDER = "Qty_on_Purch_Order";
        public const string XML_ITEM_VARIANT_QUANTITY_SALES_ORDER = "Qty_on_Sales_Order";
        public const string XML_ITEM_VARIANT_QUANTITY_ON_HAND = "Qty_on_Hand";
        public const string XML_ITEM_VARIANT_QUANTITY_IN_TRANSIT = "Qty_in_Transit";

        //purchase order header UDFs of a deletion request
        public const string TMOREQUEST_TYPE_DELETION = "Deletion";
        public const string DYNAMICS365BC_FIELD_TRC_STATUS = "TRCStatus";
        public const string VALUE_STATUS_VOID = "Void";
        #endregion

        #region Private member
        /// <summary>
        /// Page size for line queries. Paging continues while a page comes back full. Example: with
        /// 200, a full page of 200 leads to a request at skip 200, and a page of 150 ends the loop.
        /// </summary>
        private int _iPullRecordEachTime = 200;
        /// <summary>
        /// Passed to FormUpRequestFilter so that item number filters are split into requests that
        /// stay under this length.
        /// </summary>
        private int _iFilterLengthLimit = 2000;
        private int _iResendRequestTimePeriod = 3;
        private float _fBCVersion;
        private string _sPullItemXRefFor;
        private string _sShipToOption;
        private string _sTxnSearchFilterUDFName;
        private string _sTxnSearchFilterUDFValue;
        private string _sInventoryType;
        /// <summary>
        /// Read again from configuration for each lot quantity that is parsed. When it is empty,
        /// lot quantities are copied as written.
        /// </summary>
        private string _sBCCultureName;
        private string _s945SourceDoc;
        private string _sDocumentType;
        private bool _bPullItemPriceList;
        /// <summary>
        /// Running index to transaction key of the records written in one import.
        /// </summary>
        private Dictionary<int, string> _dicResponseData = new Dictionary<int, string>();
        #endregion
    }
}
