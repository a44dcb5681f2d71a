/*
 * Exports item catalog data from an XML request to Business Central OData services, sent as
 * batched requests. Each Item node is first looked up by vendor and vendor item number. An
 * unmatched item becomes a new catalog entry (POST). A match with no linked item gets its entry
 * patched. A match with a linked item gets the item itself patched, and its purchase prices, line
 * discounts and comments are replaced. Requests are gathered in separate lists during the loop and
 * sent afterwards in a fixed order. The catalog POST/PATCH batch runs first and aborts everything
 * on failure. The later batches only add warnings, followed by an OK status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Net.Http;
using System.Xml;

using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using Obdalia.Int.Platform.PropertyMgr;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        /// <summary>
        /// Reads every Item node, queues the OData requests it needs, then sends the batches.
        /// Failures of the first batch, or of anything before it, end up in the outer catch: an
        /// Error status is added to _ResponseStatusList and the exception is rethrown. Failures of
        /// later batches become Warning statuses and processing continues.
        /// </summary>
        private void ProcessItemCatalog(XmlNode xmlRequest)
        {
            string METHOD_NAME = "ProcessItemCatalog()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            // Holds the responses of the catalog POST/PATCH batch. Deferred comments look up their
            // new entry numbers here after that batch returns.
            List<JObject> returnlist = new List<JObject>();
            // Stays true unless the catalog batch fails or returns a response without an entry
            // number. While it is false, the later batches and the OK status are skipped.
            bool validInput = true;
            try
            {
                string transType = xmlRequest.SelectSingleNode(string.Format($"//{XML_TRANSACTION}")).Attributes["TransactionType"].Value;
                transType.Replace(Str.WhiteSpace, string.Empty);
                // The partner reference comes from the first Vendor_No element anywhere in the
                // request. It selects the partner-level configuration loaded below.
                string partner_reference = xmlRequest.SelectSingleNode(string.Format("//{0}", "Vendor_No"))?.InnerText;
                string itemcatalogno = string.Empty;

                // Selects every Item element at any depth, so items nested under different parents
                // are all processed.
                List<XmlNode> xItemCatalogs = xmlRequest.SelectNodes(string.Format("//{0}", "Item")).Cast<XmlNode>().ToList();

                // Gets the catalog entry POSTs and PATCHes; this list is sent first and must fully
                // succeed.
                List<ChildBatchRequest> postchildBatchRequests = new List<ChildBatchRequest>();
                // Gets both comment DELETEs and comment POSTs. It is sent last, and because
                // deletes are queued before posts for the same item, old comment lines are removed
                // before the new ones are created.
                List<ChildBatchRequest> deletechildBatchRequests = new List<ChildBatchRequest>();
                List<ChildBatchRequest> itempatchchildBatchRequests = new List<ChildBatchRequest>();
                List<ChildBatchRequest> itempurchasepricechildBatchRequests = new List<ChildBatchRequest>();
                List<ChildBatchRequest> itempurlinediscountchildBatchRequests = new List<ChildBatchRequest>();
                // Gets comment nodes of brand-new catalog entries that have no entry number yet.
                // They are turned into POSTs once the catalog batch has returned their numbers.
                List<XmlNode> iteamCatalogCommentsNodes = new List<XmlNode> { };

                // Loads the partner-level settings, which must happen before the configuration
                // flags below are read.
                GetPartnerLevelConfigSettings(partner_reference, transType);
                _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL);
                // When true, the existing comment lines of an entry or item are deleted before the
                // incoming comments are posted. When false, incoming comments are only added.
                bool isUpdateComment = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_CATALOG_UPDATE_COMMENTS);
                foreach (XmlNode xItem in xItemCatalogs)
                {
                    bool isEntryNoExist = false;
                    bool itemExists = false;
                    string entryno = xItem.SelectSingleNode(XML_ITEM_CATALOG_ENTRY_NO)?.InnerText;
                    string vendorno = xItem.SelectSingleNode("Vendor_No")?.InnerText;
                    string vendoritemno = xItem.SelectSingleNode(XML_ITEM_CATALOG_VENDOR_ITEM_NO)?.InnerText;
                    string blocked = xItem.SelectSingleNode(XML_ITEM_CATALOG_BLOCKED)?.InnerText;

                    string itemno = string.Empty;
                    string eTag = string.Empty;

                    List<XmlNode> xComments = xItem.SelectNodes("Comment").Cast<XmlNode>().ToList();
                    List<XmlNode> xPurPrices = xItem.SelectNodes($"{XML_ITEM_CATALOG_PUR_PRICE}").Cast<XmlNode>().ToList();
                    List<XmlNode> xPurLineDiscs = xItem.SelectNodes($"{XML_ITEM_CATALOG_PUR_LINE_DISC}").Cast<XmlNode>().ToList();

                    // Single quotes are doubled so a value such as O'Brien becomes O''Brien inside
                    // the quoted OData literal.
                    string url = $"?$filter=Vendor_No eq '{EscapeODataString(vendorno)}' and Vendor_Item_No eq '{EscapeODataString(vendoritemno)}'";
                    JArray arrEntry = GetReturnJArray(url, WEBSERVICE_ODATA_ITEM_CATALOG);

                    // No matching catalog entry: a new entry number is drawn from the configured
                    // number series. An Entry_No given in the XML is not used.
                    if (arrEntry is null || arrEntry.Count == 0)
                    {
                        entryno = SetNextDocNbr(transType, FRAMEWORK_PARAM_NEXT_CATALOG_ENTRY_NO);
                    }
                    else
                    {
                        // Only the first match is used. An entry counts as linked to an item when
                        // its Item_No is non-empty, and its eTag is kept for the PATCH.
                        JObject result = arrEntry.FirstOrDefault() as JObject;
                        entryno = result[XML_ITEM_CATALOG_ENTRY_NO].ToString();
                        itemno = result["Item_No"]?.ToString();
                        eTag = result[XML_PO_ODATA_ETAG]?.ToString();
                        isEntryNoExist = true;
                        itemExists = !string.IsNullOrEmpty(itemno);
                    }

                    // The catalog entry is written only while no item is linked. Once an item
                    // exists, the item record is patched further down instead.
                    if (!itemExists)
                    {
                        JObject itemCatalogPost = new JObject();
                        // The entry number is sent only on create. For an existing entry it is
                        // already part of the PATCH URL.
                        if (!isEntryNoExist &&  !String.IsNullOrEmpty(entryno))
                        {
                            itemCatalogPost[XML_ITEM_CATALOG_ENTRY_NO] = entryno;
                        }

                        // Builds the request body from the Item's child elements. Element names
                        // not listed in the switch are ignored, and `continue` skips to the next
                        // child node.
                        foreach (XmlNode xData in xItem.ChildNodes)
                        {
                            decimal decimalValue;
                            switch (xData.Name)
                            {
                                case XML_ITEM_CATALOG_GROSS_WEIGHT:
                                case XML_ITEM_CATALOG_NET_WEIGHT:
                                case XML_ITEM_CATALOG_PUBLISHED_COST:
                                case XML_ITEM_CATALOG_NEGOTIATED_COST:
                                case XML_ITEM_CATALOG_UNIT_PRICE:
                                    // Values that do not parse as decimal are left out rather than
                                    // sent as zero; for example, "12.5" is sent as 12.5, and "abc"
                                    // is omitted.
                                    if (!decimal.TryParse(xData.InnerText, out decimalValue)) continue;
                                    itemCatalogPost[xData.Name] = decimalValue;
                                    break;

                                case XML_ITEM_CATALOG_MNFTR_CODE:
                                case "Description":
                                case "Unit_of_Measure":
                                case XML_ITEM_CATALOG_ITEM_TMPL_CODE:
                                case XML_ITEM_CATALOG_BAR_CODE:
                                    if (string.IsNullOrEmpty(xData.InnerText)) continue;
                                    itemCatalogPost[xData.Name] = xData.InnerText;
                                    break;

                                // Vendor keys are set only on create. An existing entry already
                                // has the values it was matched by.
                                case "Vendor_No":
                                case XML_ITEM_CATALOG_VENDOR_ITEM_NO:
                                    if (!isEntryNoExist && !string.IsNullOrEmpty(xData.InnerText))
                                    {
                                        itemCatalogPost[xData.Name] = xData.InnerText;
                                    }
                                    break;
                            }
                        }
                        if (!isEntryNoExist)
                        {
                            postchildBatchRequests.Add(new ChildBatchRequest(itemCatalogPost, WEBSERVICE_ODATA_ITEM_CATALOG, null, REQUEST_METHOD_POST, null));
                        }
                        else
                        {
                            // Entry_No is URL-encoded into the key segment. The eTag from the
                            // lookup travels with the PATCH.
                            string patchURL = WEBSERVICE_ODATA_ITEM_CATALOG + string.Format("(Entry_No='{0}')", Str.ToURLString(entryno));
                            postchildBatchRequests.Add(new ChildBatchRequest(itemCatalogPost, patchURL, eTag, REQUEST_METHOD_PATCH, null));
                        }
                    }

                    // Item Catalog Comment
                    if (xComments != null && xComments.Count > 0)
                    {
                        // batch for create item comment table
                        if (string.IsNullOrEmpty(entryno))
                        {
                            // An empty entry number means none was read or drawn. The vendor keys
                            // are stored as attributes on the request's own comment nodes, so the
                            // nodes can be matched to the POST responses after the catalog batch
                            // returns.
                            foreach (XmlNode comment in xComments)
                            {
                                XmlAttribute attr_vendorno = comment.OwnerDocument.CreateAttribute("Vendor_No");
                                XmlAttribute attr_vendoritemno = comment.OwnerDocument.CreateAttribute(XML_ITEM_CATALOG_VENDOR_ITEM_NO);

                                attr_vendorno.InnerText = vendorno;
                                attr_vendoritemno.InnerText = vendoritemno;
                                comment.Attributes.Append(attr_vendorno);
                                comment.Attributes.Append(attr_vendoritemno);
                            }
                            iteamCatalogCommentsNodes.AddRange(xComments);
                        }
                        else
                        {
                            //Map comment sheet with tableName Item
                            string tableName = itemExists ? "Item" : XML_ITEM_CATALOG_COMMENT_TABLE;
                            // Comments for a linked item go to the Item table under its own
                            // item number. Otherwise they go to the catalog comment table under
                            // the entry number.
                            string no = itemExists ? itemno : entryno;

                            // Delete all item comments
                            if (isUpdateComment)
                            {
                                // Reads the existing comment lines for this number and table. One
                                // DELETE is queued per line, keyed by No, Table_Name and Line_No.
                                string commenturl = $"?$filter=No eq '{EscapeODataString(no)}'" +
                                                $" and Table_Name eq '{EscapeODataString(tableName)}'";

                                JArray commentsheetitems = GetReturnJArray(commenturl, WEBSERVICE_ODATA_COMMENT_SHEET);
                                foreach (JToken commentsheetitem in commentsheetitems)
                                {
                                    string linNo = ((JObject)commentsheetitem)["Line_No"]?.ToString();
                                    // Line_No is numeric in the key, so it is unquoted, while No
                                    // and Table_Name are quoted, escaped strings.
                                    string commentSheetPath = $"CommentSheet(No='{EscapeODataString(no)}', Table_Name='{EscapeODataString(tableName)}', Line_No={linNo})";
                                    deletechildBatchRequests.Add(new ChildBatchRequest(null, commentSheetPath, null, REQUEST_METHOD_DELETE, null));
                                }
                            }

                            // Create new item comments
                            foreach (XmlNode node in xComments)
                            {
                                // Each comment is posted with No and the table name, plus one
                                // field per child element with non-empty text. The child element
                                // names are used as the OData field names.
                                JObject commentPost = new JObject();
                                commentPost["No"] = no;
                                commentPost[XML_ITEM_COMMENT_SHEET_TABLE_NAME] = tableName;
                                foreach (XmlNode innerNode in node.ChildNodes)
                                {
                                    if (!string.IsNullOrEmpty(innerNode.InnerText))
                                    {
                                        commentPost[innerNode.Name] = innerNode.InnerText;
                                    }
                                }
                                deletechildBatchRequests.Add(new ChildBatchRequest(commentPost, WEBSERVICE_ODATA_COMMENT_SHEET, null, REQUEST_METHOD_POST, null));
                            }
                        }
                    }

                    if (itemExists)
                    {
                        // The item is read again to get its own eTag for the PATCH. The catalog
                        // entry's eTag belongs to a different record.
                        string itemurl = $"?$filter=No eq '{EscapeODataString(itemno)}'";
                        JArray arritems = GetReturnJArray(itemurl, WEBSERVICE_ODATA_ITEM);
                        JObject itemresult = (arritems.FirstOrDefault() as JObject);
                        string itemETag = itemresult[XML_PO_ODATA_ETAG]?.ToString();
                        JObject itempatch = new JObject();

                        foreach (XmlNode xData in xItem.ChildNodes)
                        {
                            switch (xData.Name)
                            {
                                // Blocked is sent only when the text parses as a boolean
                                // ("true"/"false", any case). Otherwise the field is left
                                // unchanged.
                                case XML_ITEM_CATALOG_BLOCKED:
                                    bool blockedValue;
                                    if (!bool.TryParse(xData.InnerText, out blockedValue)) break;
                                    itempatch[xData.Name] = blockedValue;
                                    break;
                                case XML_ITEM_CATALOG_GROSS_WEIGHT:
                                case XML_ITEM_CATALOG_NET_WEIGHT:
                                case XML_ITEM_CATALOG_UNIT_PRICE:
                                    decimal decimalValue;
                                    if (!decimal.TryParse(xData.InnerText, out decimalValue)) break;
                                    itempatch[xData.Name] = decimalValue;
                                    break;
                                // The negotiated cost from the catalog is written to the item's
                                // last direct cost field rather than a field of the same name.
                                case XML_ITEM_CATALOG_NEGOTIATED_COST:
                                    decimal negotiatedCost;
                                    if (!decimal.TryParse(xData.InnerText, out negotiatedCost)) break;
                                    itempatch[XML_ITEM_LAST_DIRECT_COST] = negotiatedCost;
                                    break;
                                case "Description":
                                    if (string.IsNullOrEmpty(xData.InnerText)) break;
                                    itempatch[xData.Name] = xData.InnerText;
                                    break;
                                // The catalog unit of measure is written to the item's base unit
                                // of measure.
                                case "Unit_of_Measure":
                                    if (!string.IsNullOrEmpty(xData.InnerText))
                                    {
                                        itempatch[XML_ITEM_BASE_UOM] = xData.InnerText;
                                    }
                                    break;
                            }
                        }

                        // The item PATCH is queued even when no field parsed, so an empty body is
                        // still sent with the item's eTag.
                        string patchurl = WEBSERVICE_ODATA_ITEM + string.Format("(No='{0}')", Str.ToURLString(itemno));
                        itempatchchildBatchRequests.Add(new ChildBatchRequest(itempatch, patchurl, itemETag, REQUEST_METHOD_PATCH, null));

                        // Post Item Purchase Cost
                        if (xPurPrices != null && xPurPrices.Count > 0)
                        {
                            // All existing purchase prices of the item are fetched once. Each
                            // incoming price is compared against them in memory.
                            string itempurcashurl = $"?$filter=Item_No eq '{EscapeODataString(itemno)}'";
                            JArray arrItemPurs = GetReturnJArray(itempurcashurl, WEBSERVICE_ODATA_PURCHASE_PRICES);

                            foreach (XmlNode xData in xPurPrices)
                            {
                                // Builds the six-part key of a purchase price. Vendor falls back
                                // to the Item's Vendor_No, Starting_Date to "0001-01-01",
                                // Minimum_Quantity to "0", and the codes to empty strings.
                                string vendor = !string.IsNullOrEmpty(xData.SelectSingleNode("Vendor_No")?.InnerText) ? xData.SelectSingleNode("Vendor_No")?.InnerText : vendorno;
                                string startingDate = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_STARTING_DATE)?.InnerText) ? xData.SelectSingleNode(XML_PUR_STARTING_DATE)?.InnerText : "0001-01-01";
                                string curCode = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_CUR_CODE)?.InnerText) ? xData.SelectSingleNode(XML_PUR_CUR_CODE)?.InnerText : "";
                                string varCode = !string.IsNullOrEmpty(xData.SelectSingleNode("Variant_Code")?.InnerText) ? xData.SelectSingleNode("Variant_Code")?.InnerText : "";
                                string uom = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_UOM)?.InnerText) ? xData.SelectSingleNode(XML_PUR_UOM)?.InnerText : "";
                                string miniQty = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_MINIMUM_QTY)?.InnerText) ? xData.SelectSingleNode(XML_PUR_MINIMUM_QTY)?.InnerText : "0";

                                // A price matches only when all six key fields are equal as exact
                                // strings to the text returned by the service.
                                JObject itemPur = arrItemPurs.Where(e => e["Vendor_No"]?.ToString() == vendor &&
                                e[XML_PUR_STARTING_DATE]?.ToString() == startingDate &&
                                e[XML_PUR_CUR_CODE]?.ToString() == curCode &&
                                e["Variant_Code"]?.ToString() == varCode &&
                                e[XML_PUR_UOM]?.ToString() == uom &&
                                e[XML_PUR_MINIMUM_QTY]?.ToString() == miniQty).Select(e => e as JObject).FirstOrDefault();
                                if (itemPur != null)
                                {
                                    // Delete URL for the matching price. Starting_Date and
                                    // Minimum_Quantity are unquoted as date and number literals,
                                    // and the other key parts are quoted strings.
                                    string pruchurl = WEBSERVICE_ODATA_PURCHASE_PRICES + string.Format("(Item_No='{0}', Vendor_No='{1}', Starting_Date={2}, Currency_Code='{3}', Variant_Code='{4}', Unit_of_Measure_Code='{5}', Minimum_Quantity={6})",
                                        Str.ToURLString(itemno), Str.ToURLString(vendor), Str.ToURLString(startingDate), Str.ToURLString(curCode), Str.ToURLString(varCode), Str.ToURLString(uom), Str.ToURLString(miniQty));

                                    // An existing price is replaced by delete-then-post. The
                                    // DELETE is queued before the POST in the same list, so
                                    // removal comes first in the batch.
                                    itempurchasepricechildBatchRequests.Add(new ChildBatchRequest(null, pruchurl, null, REQUEST_METHOD_DELETE, null));
                                }

                                // Item_No and Vendor_No are always set, because the vendor may
                                // come from the Item-level fallback rather than the price node.
                                JObject itemPurcashPost = new JObject();
                                itemPurcashPost["Item_No"] = itemno;
                                itemPurcashPost["Vendor_No"] = vendor;

                                foreach (XmlNode xPurCash in xData.ChildNodes)
                                {
                                    decimal decimalValue;
                                    switch (xPurCash.Name)
                                    {
                                        case XML_PUR_MINIMUM_QTY:
                                        case "Direct_Unit_Cost":
                                            // Quantities and costs that do not parse as decimal
                                            // are left out of the body.
                                            if (!decimal.TryParse(xPurCash.InnerText, out decimalValue)) continue;
                                            itemPurcashPost[xPurCash.Name] = decimalValue;
                                            break;

                                        case XML_PUR_CUR_CODE:
                                        case "Variant_Code":
                                        case XML_PUR_UOM:
                                            // Empty codes are omitted from the body, even though
                                            // the match key above treats them as empty strings.
                                            string value = !string.IsNullOrEmpty(xPurCash.InnerText) ? xPurCash.InnerText : "";
                                            if (string.IsNullOrEmpty(value)) continue;
                                            itemPurcashPost[xPurCash.Name] = value;
                                            break;
                                        case XML_PUR_STARTING_DATE:
                                        case XML_PUR_ENDING_DATE:
                                            // A missing or empty date is sent as "0001-01-01". An
                                            // empty Ending_Date element therefore becomes that
                                            // date.
                                            string dateValue = !string.IsNullOrEmpty(xPurCash.InnerText) ? xPurCash.InnerText : "0001-01-01";
                                            itemPurcashPost[xPurCash.Name] = dateValue;
                                            break;
                                    }
                                }

                                itempurchasepricechildBatchRequests.Add(new ChildBatchRequest(itemPurcashPost, WEBSERVICE_ODATA_PURCHASE_PRICES, null, REQUEST_METHOD_POST, null));
                            }
                        }

                        // Post Item Purchase Line Discount
                        if (xPurLineDiscs != null && xPurLineDiscs.Count > 0)
                        {
                            // Line discounts follow the same fetch, match, delete-then-post
                            // pattern as purchase prices. They use the same six-field key and the
                            // same defaults.
                            string linurl = $"?$filter=Item_No eq '{EscapeODataString(itemno)}'";
                            JArray arrPresentItemPurLines = GetReturnJArray(linurl, WEBSERVICE_ODATA_PURCHASE_LINE_DISCOUNTS);

                            foreach (XmlNode xData in xPurLineDiscs)
                            {
                                string vendor = !string.IsNullOrEmpty(xData.SelectSingleNode("Vendor_No")?.InnerText) ? xData.SelectSingleNode("Vendor_No")?.InnerText : vendorno;
                                string startingDate = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_STARTING_DATE)?.InnerText) ? xData.SelectSingleNode(XML_PUR_STARTING_DATE)?.InnerText : "0001-01-01";
                                string curCode = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_CUR_CODE)?.InnerText) ? xData.SelectSingleNode(XML_PUR_CUR_CODE)?.InnerText : "";
                                string varCode = !string.IsNullOrEmpty(xData.SelectSingleNode("Variant_Code")?.InnerText) ? xData.SelectSingleNode("Variant_Code")?.InnerText : "";
                                string uom = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_UOM)?.InnerText) ? xData.SelectSingleNode(XML_PUR_UOM)?.InnerText : "";
                                string miniQty = !string.IsNullOrEmpty(xData.SelectSingleNode(XML_PUR_MINIMUM_QTY)?.InnerText) ? xData.SelectSingleNode(XML_PUR_MINIMUM_QTY)?.InnerText : "0";

                                // A discount matches only when vendor, starting date, currency,
                                // variant, unit of measure and minimum quantity all equal the
                                // existing record's text.
                                JObject itemPur = arrPresentItemPurLines.Where(e => e["Vendor_No"]?.ToString() == vendor &&
                                e[XML_PUR_STARTING_DATE]?.ToString() == startingDate &&
                                e[XML_PUR_CUR_CODE]?.ToString() == curCode &&
                                e["Variant_Code"]?.ToString() == varCode &&
                                e[XML_PUR_UOM]?.ToString() == uom &&
                                e[XML_PUR_MINIMUM_QTY]?.ToString() == miniQty).Select(e => e as JObject).FirstOrDefault();

                                if (itemPur != null)
                                {
                                    string pruchurl = WEBSERVICE_ODATA_PURCHASE_LINE_DISCOUNTS + string.Format("(Item_No='{0}', Vendor_No='{1}', Starting_Date={2}, Currency_Code='{3}', Variant_Code='{4}', Unit_of_Measure_Code='{5}', Minimum_Quantity={6})",
                                        Str.ToURLString(itemno), Str.ToURLString(vendor), Str.ToURLString(startingDate), Str.ToURLString(curCode), Str.ToURLString(varCode), Str.ToURLString(uom), Str.ToURLString(miniQty));

                                    itempurlinediscountchildBatchRequests.Add(new ChildBatchRequest(null, pruchurl, null, REQUEST_METHOD_DELETE, null));
                                }

                                // The discount body always carries Item_No and the resolved
                                // vendor, plus the parsed fields of the discount node.
                                JObject itemPurDiscountPost = new JObject();
                                itemPurDiscountPost["Item_No"] = itemno;
                                itemPurDiscountPost["Vendor_No"] = vendor;

                                foreach (XmlNode xPurDiscount in xData.ChildNodes)
                                {
                                    decimal decimalValue;
                                    switch (xPurDiscount.Name)
                                    {
                                        case XML_PUR_MINIMUM_QTY:
                                        case XML_PUR_LINE_DISC_PCT:
                                            // Minimum quantity and discount percentage that do not
                                            // parse as decimal are left out.
                                            if (!decimal.TryParse(xPurDiscount.InnerText, out decimalValue)) continue;
                                            itemPurDiscountPost[xPurDiscount.Name] = decimalValue;
                                            break;

                                        case XML_PUR_CUR_CODE:
                                        case "Variant_Code":
                                        case XML_PUR_UOM:
                                            string value = !string.IsNullOrEmpty(xPurDiscount.InnerText) ? xPurDiscount.InnerText : "";
                                            if (string.IsNullOrEmpty(value)) continue;
                                            itemPurDiscountPost[xPurDiscount.Name] = value;
                                            break;

                                        case XML_PUR_STARTING_DATE:
                                        case XML_PUR_ENDING_DATE:
                                            // An empty date is sent as "0001-01-01", the same
                                            // default the match key uses for Starting_Date.
                                            string dateValue = !string.IsNullOrEmpty(xPurDiscount.InnerText) ? xPurDiscount.InnerText : "0001-01-01";
                                            itemPurDiscountPost[xPurDiscount.Name] = dateValue;
                                            break;
                                    }
                                }
                                itempurlinediscountchildBatchRequests.Add(new ChildBatchRequest(itemPurDiscountPost, WEBSERVICE_ODATA_PURCHASE_LINE_DISCOUNTS, null, REQUEST_METHOD_POST, null));
                            }
                        }
                    }
                }

                // GetCompanyIDForAPI runs when _HttpAPIClient is still null, before the first
                // batch is sent.
                if (_HttpAPIClient == null) { GetCompanyIDForAPI(); }
                if (postchildBatchRequests.Count > 0)
                {
                    try
                    {
                        // The responses are kept in returnlist. The first entry number found
                        // becomes the document reference used in every status added afterwards.
                        returnlist = BatchRequest(postchildBatchRequests).Select(e => e as JObject).ToList();
                        foreach (JObject obj in returnlist)
                        {
                            // Any response without an entry number marks the input invalid and
                            // fails the export, so all later batches and the OK status are skipped.
                            string entryNo = obj[XML_ITEM_CATALOG_ENTRY_NO] != null ? obj[XML_ITEM_CATALOG_ENTRY_NO].ToString() : string.Empty;
                            // A response without an entry number is treated as a failed create,
                            // and the whole export fails.
                            if (string.IsNullOrEmpty(entryNo))
                            {
                                validInput = false;
                                throw new Exception(MESSAGE_ERROR_ITEM_CATALOG_FAIL);
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(itemcatalogno))
                                {
                                    itemcatalogno = entryNo;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs the exception, marks the input invalid and rethrows, so the outer
                        // catch records an Error status.
                        LogException(e);
                        validInput = false;
                        throw e;
                    }
                }

                // Runs only after the catalog batch succeeded or there was nothing to post. Each
                // of the remaining batches is tried independently.
                if (validInput)
                {
                    if (itempatchchildBatchRequests.Count > 0)
                    {
                        try
                        {
                            // A failed item PATCH batch only adds a warning. Purchase prices,
                            // discounts and comments are still sent.
                            BatchRequest(itempatchchildBatchRequests);
                        }
                        catch (Exception e)
                        {
                            LogException(e);
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format(MESSAGE_WARNING_ITEM_CATALOG_ITEMS_FAIL, e.Message), TransactionMode.Export, transType, itemcatalogno, itemcatalogno, ""));
                        }

                    }
                    if (itempurchasepricechildBatchRequests.Count > 0)
                    {
                        try
                        {
                            // Deletes and posts of purchase prices go out in one batch, in the
                            // order they were queued.
                            BatchRequest(itempurchasepricechildBatchRequests);
                        }
                        catch (Exception e)
                        {
                            LogException(e);
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format(MESSAGE_WARNING_ITEM_CATALOG_PUR_PRICES_FAIL, e.Message), TransactionMode.Export, transType, itemcatalogno, itemcatalogno, ""));
                        }                        
                    }
                    if
                        (itempurlinediscountchildBatchRequests.Count > 0)
                    {
                        try
                        {
                            // Line discount deletes and posts go out in one batch; a failure adds
                            // a warning and processing goes on.
                            BatchRequest(itempurlinediscountchildBatchRequests);
                        }
                        catch (Exception e)
                        {
                            LogException(e);
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format(MESSAGE_WARNING_ITEM_CATALOG_PUR_LINE_DISC_FAIL, e.Message), TransactionMode.Export, transType, itemcatalogno, itemcatalogno, ""));
                        }
                    }
                    // Entered when there are queued comment requests or deferred comments of new
                    // entries. Deferred ones are appended to the same list before it is sent.
                    if (deletechildBatchRequests.Count > 0 || iteamCatalogCommentsNodes.Count > 0)
                    {
                        try
                        {
                            if (iteamCatalogCommentsNodes.Count > 0)
                            {
                                foreach (XmlNode node in iteamCatalogCommentsNodes)
                                {
                                    // Reads the vendor keys stored as attributes during the item
                                    // loop. The matching POST response supplies the new entry
                                    // number.
                                    string vendor = node.Attributes["Vendor_No"]?.InnerText;
                                    string item = node.Attributes[XML_ITEM_CATALOG_VENDOR_ITEM_NO]?.InnerText;
                                    string entryNo = string.Empty;
                                    if (!string.IsNullOrEmpty(vendor) && !string.IsNullOrEmpty(item))
                                    {
                                        JObject post = returnlist.Where(e => e["Vendor_No"]?.ToString() == vendor && e[XML_ITEM_CATALOG_VENDOR_ITEM_NO]?.ToString() == item).FirstOrDefault();
                                        if (post != null)
                                        {
                                            entryNo = post[XML_ITEM_CATALOG_ENTRY_NO]?.ToString();
                                        }
                                    }
                                    // A deferred comment with no matching response or no entry
                                    // number is dropped without a request.
                                    if(!string.IsNullOrEmpty(entryNo))
                                    {
                                        // Deferred comments go to the catalog comment table under
                                        // the new entry number, with one field per non-empty child
                                        // element.
                                        JObject commentPost = new JObject();
                                        commentPost["No"] = entryNo;
                                        commentPost[XML_ITEM_COMMENT_SHEET_TABLE_NAME] = XML_ITEM_CATALOG_COMMENT_TABLE;
                                        foreach (XmlNode innerNode in node.ChildNodes)
                                        {
                                            if (!string.IsNullOrEmpty(innerNode.InnerText))
                                            {
                                                commentPost[innerNode.Name] = innerNode.InnerText;
                                            }
                                        }
                                        deletechildBatchRequests.Add(new ChildBatchRequest(commentPost, WEBSERVICE_ODATA_COMMENT_SHEET, null, REQUEST_METHOD_POST, null));
                                    }                                   
                                }
                            }
                            BatchRequest(deletechildBatchRequests);
                        }
                        catch (Exception e)
                        {
                            LogException(e);
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format(MESSAGE_WARNING_ITEM_CATALOG_COMMENTS_FAIL, e.Message), TransactionMode.Export, transType, itemcatalogno, itemcatalogno, ""));
                        }
                    }
                    // The OK status is added even when some later batches only produced warnings.
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, STATUS_MESSAGE_OK, TransactionMode.Export, transType, itemcatalogno, itemcatalogno, ""));
                }
            }
            catch (Exception e)
            {
                LogException(e);
                // The inner exception's message is preferred for the Error status when present,
                // and the exception is then rethrown to the caller.
                if (e.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, e.InnerException.Message, TransactionMode.Export, ""));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, e.Message, TransactionMode.Export, ""));
                }
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted OData string literal; a null input returns
        /// null.
        /// </summary>
        private static string EscapeODataString(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Only logs method start and end; the item node is not read.
        /// </summary>
        private void PrepareCreateItemCatalogJson(XmlNode xItem)
        {
            string METHOD_NAME = "PrepareCreateItemCatalogJson()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
          
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
        
    }
}
