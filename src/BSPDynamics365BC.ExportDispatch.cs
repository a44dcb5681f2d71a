/*
 * Sends an export transaction request to the handler for its transaction type, and turns request
 * parameters into log text. DoExportTxns reads the transaction type, refreshes the API settings
 * and extension version, and sets whether to use the API. It then takes the first matching branch.
 * If no branch matches, nothing is created. Any failure is logged, added to the response status
 * list as an export error, and rethrown. ReqParamToString sorts parameters by name, encrypts the
 * password and replaces token values with their lengths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Transactions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
  partial class BSPDynamics365BC : BSPBasePlugin
  {
    /// <summary>
    /// Masking edits are made on a clone, so the caller's request keeps its real parameter values.
    /// </summary>
    private string ReqParamToString(XmlNode xmlRequest, string Type = "")
    {
      XmlNode parameterNode = null;
      string sFrameworkConfigLog = string.Empty;
      var lstEncryptParamName = new List<string> { FRAMEWORK_PARAM_PASSWORD };
      var lstCompressParamName = new List<string> { FRAMEWORK_PARAM_OAUTH_ACCESS_TOKEN, FRAMEWORK_PARAM_OAUTH_REFRESH_TOKEN };

      if (Type == "Export")
      {
        // Export requests keep their parameters in a Parameters element nested inside another one.
        // Other types use the first Parameters element.
        parameterNode = xmlRequest.Clone().SelectSingleNode("//Parameters//Parameters");
      }
      else
      {
        parameterNode = xmlRequest.Clone().SelectSingleNode("//Parameters");
      }

      if (parameterNode != null && parameterNode.HasChildNodes)
      {
        // Sorting by Name gives a stable log order. Every child must carry a Name attribute, or
        // reading its Value throws.
        parameterNode.ChildNodes.Cast<XmlNode>().OrderBy(param => param.Attributes["Name"].Value).ToList().ForEach(param =>
        {
          // Encrypt Password.
          if (lstEncryptParamName.Contains(param.Attributes["Name"].Value))
          {
            param.InnerText = EncryptDecrypt.Encrypt(param.InnerText);
          }

          // Length of security access and refresh tokens.
          if (lstCompressParamName.Contains(param.Attributes["Name"].Value))
          {
            // For example, a 1200-character access token is logged as "Len(1200)".
            param.InnerText = string.Format("Len({0})", param.InnerText.Length.ToString());
          }

          // Each entry is "Name: value" plus a newline. With no parameter node or no children, the
          // result is an empty string.
          sFrameworkConfigLog += string.Format("{0}: {1}{2}", param.Attributes["Name"].Value, param.InnerText, Environment.NewLine);
        });
      }

      return sFrameworkConfigLog;
    }

    private void DoExportTxns(XmlNode xmlRequest)
    {
      const string METHOD_NAME = "DoExportTxns()";
      LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

      try
      {
        // The Str.WhiteSpace string is removed and the result is uppercased, so every constant
        // compared below must be in that form.
        string transactionType = xmlRequest.SelectSingleNode(string.Format("//{0}", XML_TRANSACTION)).Attributes["TransactionType"].Value.Replace(Str.WhiteSpace, string.Empty).ToUpper();

        _bIfEnableAPI = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_ENABLEAPI, false);
        // The company ID is looked up only while the base API URL is still empty.
        if (_bIfEnableAPI && string.IsNullOrEmpty(_sBaseAPIURL)) { GetCompanyIDForAPI(); }

        GetExtensionVersion();
        // Runs before the branches below, which choose between API and non-API order creation by
        // _bIfUseAPI.
        CheckIfUseAPI(transactionType);

        if (transactionType == DOCUMENTTYPE_PURCHASE_ORDER)
        {
          // The request is passed by ref, so the sales order methods receive whatever request
          // CreateCustomer leaves behind.
          CreateCustomer(ref xmlRequest);
          if (_bIfUseAPI)
          {
            CreateSalesOrderAPI(xmlRequest);
          }
          else
          {
            CreateSalesOrder(xmlRequest);
          }
        }
        else if (transactionType == TXN_TYPE_PURCHASE_ORDER_DASH_TRANSFER_ORDER_TRIM_UPPER)
        {
          CreateConsignment850AsTransferOrder(xmlRequest);
        }
        else if (transactionType == DOCUMENTTYPE_SALES_INVOICE)
        {
          if (_bIfUseAPI)
          {
            CreateSalesOrderAPI(xmlRequest);
          }
          else
          {
            CreateSalesOrder(xmlRequest);
          }
        }
        else if (transactionType.StartsWith(DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE))
        {
          // The request is posted against a warehouse shipment only when a non-empty shipment
          // number is present and the extension version is at least 8.5.2.51. Otherwise it is
          // routed by source document.
          _b945AgainstWhseShip = !string.IsNullOrEmpty(xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_WHSE_SHIPMENT_NUMBER))?.InnerText) && Extension.Validate(_vPRIVARAExtVersion, ">=", "8.5.2.51");
          _s945SourceDoc = Get945DocTypeByNo(xmlRequest);

          if (_b945AgainstWhseShip)
          {
            CreatePostedWarehouseShipment(xmlRequest);
          }
          else
          {
            switch (_s945SourceDoc)
            {
              case "Transfer Order":
                CreatePostedTransferShipment(xmlRequest);
                break;
              case TRANSACTION_SALESORDER:
              // Any source document other than a transfer order, including an empty or unknown
              // one, is posted as a sales shipment.
              default:
                CreatePostedSalesShipment(xmlRequest);
                break;
            }
          }
        }
        else if (transactionType == DOCUMENTTYPE_INVOICE)
        {
          CreateInvoice(xmlRequest);
        }
        else if (transactionType == DOCUMENTTYPE_PURCHASE_CREDIT_MEMO)
        {
          CreatePurchaseCreditMemo(xmlRequest);
        }
        else if (transactionType == DOCUMENTTYPE_PURCHASE_ORDER_ACKNOWLEDGEMENT)
        {
          UpdatePurchaseOrder(xmlRequest);
        }
        else if (transactionType.StartsWith(DOCUMENTTYPE_ADVANCE_SHIP_NOTICE.Replace(Str.WhiteSpace, string.Empty)))  // Remove whitespaces.
        {
          // A non-empty warehouse receipt number sends the ASN through the warehouse receipt path
          // instead of plain ASN creation.
          if (!string.IsNullOrEmpty(xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_WHSE_RECEIPT_NUMBER))?.InnerText))
          {
            ProcessWarehouseReceiptASN(xmlRequest);
          }
          else
          {
            CreateASN(xmlRequest);
          }
        }
        else if (transactionType == DOCUMENTTYPE_PURCHASE_ORDER_CHANGE)
        {
          UpdateSalesDocument(xmlRequest);
        }
        else if (transactionType == DOCUMENTTYPE_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE)
        {
          // The same receipt-number test picks the warehouse receipt path over the stock transfer
          // receipt advice.
          if (!string.IsNullOrEmpty(xmlRequest.SelectSingleNode(string.Format(XPATH_DESCENDANT_XXX, XML_WHSE_RECEIPT_NUMBER))?.InnerText))
          {
            ProcessWarehouseReceipt(xmlRequest);
          }
          else
          {
            ProcessWarehouseStockTransferReceiptAdvice(xmlRequest);
          }
        }
        else if(transactionType == DOCUMENTTYPE_SALES_RETURN_RECEIPT)
        {
          CreatePostedSalesReturnReceipt(xmlRequest);
        }
        else if(transactionType == DOCUMENTTYPE_ITEM_JOURNAL || transactionType == DOCUMENTTYPE_ITEM_RECLASSIFICATION)
        {
          ProcessWarehouseInventoryAdjustmentAdvice(xmlRequest);
        }
        else if(transactionType == DOCUMENTTYPE_ITEM_CATALOG)
        {
          ProcessItemCatalog(xmlRequest);
        }
      }
      catch (Exception e)
      {
        LogException(e);
        // The inner exception message is preferred so that the status shows the underlying cause.
        if (e.InnerException != null)
        {
          _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, e.InnerException.Message, TransactionMode.Export, string.Empty));
        }
        else
        {
          _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, e.Message, TransactionMode.Export, string.Empty));
        }

        // Rethrowing keeps the original stack, so callers still see the failure after the status
        // is recorded.
        throw;
      }

      // Reached only on success, because the catch block always rethrows.
      LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
    }
  }
}
