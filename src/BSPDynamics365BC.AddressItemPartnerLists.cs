/*
 * Copies XML values into Newtonsoft JObject payloads, issues document numbers from configured
 * counters, and answers address, item and partner list requests through OData GET calls.
 * ProcessAddress and PreparePurCredMemoAddressJson turn each XML element's text into a typed JSON
 * value through GetValueByType, using a type name taken from field metadata. Both SetNextDocNbr
 * overloads read the prefix and counter from _oConfigSettings, build the number from the current
 * counter, then write the advanced counter back. The list entry points hand a writer callback to
 * WriteFrameworkResponseXml. Each callback runs ReadRequestParams first, because the filter
 * builders read the fields it fills, and then writes the service response into the XML output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Platform.BSPPlugin.Common;
using Obdalia.Int.Pub.Log;
using System.Net.Http;
using Obdalia.Int.Platform.PropertyMgr;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Data;
using System.Linq.Expressions;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
  internal partial class BSPDynamics365BC : BSPBasePlugin
  {
    #region private method
    /// <summary>
    /// To process address Json
    /// </summary>
    public void ProcessAddress(XmlNode node,JObject oDocument , List<FieldInfo> lstHeaderFields = null)
    {
      const string sMETHOD_NAME = "ProcessAddress()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      // Without a field list, this header object supplies each element's type by element name;
      // with a list, it is not used.
      TxnPurchaseHeader _oTxnPurchaseHeader = new TxnPurchaseHeader();
      string sType = String.Empty;
      //Get Every Child in the address-structure
      foreach (XmlNode xmlNodeChildAttr in node.ChildNodes)
      {
        // Without a field list every child element is written; with one, children whose name
        // matches no FieldInfo are skipped without error.
        if (lstHeaderFields == null)
        {
          sType = _oTxnPurchaseHeader.FindType(xmlNodeChildAttr.Name);
          dynamic obj = GetValueByType(sType, xmlNodeChildAttr.InnerText);
          // The JSON key is the XML element name, so a repeated element overwrites the value
          // written for the earlier one.
          oDocument[xmlNodeChildAttr.Name] = obj;
        }
        else
        {
          // When the list holds several FieldInfo entries with the same name, only the first one's
          // Type is used.
          var record = lstHeaderFields.Where(e => e.Name == xmlNodeChildAttr.Name)
              .Select(e => e).FirstOrDefault();
          if (record != null)
          {
            sType = record.Type;
            dynamic obj = GetValueByType(sType, xmlNodeChildAttr.InnerText);
            oDocument[xmlNodeChildAttr.Name] = obj;
          }
        }        
      }
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
    }
    //Prepare Address Json
    public void PreparePurCredMemoAddressJson(XmlNode xmlShipToAddressNode, JObject jCreatingAddress, List<FieldInfo> lstHeaderFieldInfo, ref string sShipToCode)
    {
      const string sMETHOD_NAME = "PreparePurCredMemoAddressJson()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      TxnPurchaseHeader _oTxnPurchaseHeader = new TxnPurchaseHeader();
      string sType = String.Empty;      
      //if shipto address node was sent, create a new one
      if (xmlShipToAddressNode.ChildNodes.Count > 0)
      {
        // Any child element at all marks the address for update, whichever ship-to option is
        // chosen below.
        _bUpdateAddress = true;
        // An Order_Address_Code child takes priority: the option becomes alternate, the code goes
        // back through the ref parameter, and none of the other address fields are copied into
        // jCreatingAddress.
        if (xmlShipToAddressNode.SelectSingleNode("Order_Address_Code") != null)
        {
          _sShipToOption = SHIPTOOPTION_ALTERNATE;
          sShipToCode = xmlShipToAddressNode.SelectSingleNode("Order_Address_Code").InnerText;
        }
        else
        {
          _sShipToOption = SHIPTOOPTION_CUSTOM;
          // Custom option: each field with a matching FieldInfo is converted, then written under
          // the name GetCustomizedFieldName returns; a field with no customized name is dropped
          // even when its type is known.
          foreach (XmlNode xmlFieldnode in xmlShipToAddressNode.ChildNodes)
          {
            if (xmlFieldnode.Name != "Order_Address_Code")
            {
              var record = lstHeaderFieldInfo.Where(info => info.Name == xmlFieldnode.Name).FirstOrDefault();
              if (record != null)
              {

                sType = record.Type;
                dynamic obj = GetValueByType(sType, xmlFieldnode.InnerText);
                string sOutName = string.Empty;
                if (_oTxnPurchaseHeader.GetCustomizedFieldName(xmlFieldnode.Name, out sOutName))
                {
                  jCreatingAddress[sOutName] = obj;
                }
              }
            }
          }
        }
      }
      else
      {
        // An empty node selects the default option and leaves both sShipToCode and
        // jCreatingAddress untouched.
        _sShipToOption = SHIPTOOPTION_DEFAULT;
      }
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
    }
    /// <summary>
    /// Matches the type name case-insensitively; an unknown name returns null, and text that does
    /// not parse makes the Parse call throw.
    /// </summary>
    private dynamic GetValueByType(string sType, string name)
    {
      object obj = null;
      switch (sType.ToUpper())
      {
        case "STRING":
          obj = (string)name;
          break;
        // INT32 and INTEGER try Int32 first and fall back to decimal, so "3000000000" becomes
        // decimal 3000000000 and "12.5" becomes 12.5m, while INT below has no fallback and throws
        // on "12.5".
        case "INT32":
          Int32 iObj = 0;
          if (Int32.TryParse(name, out iObj))
          {
            obj = iObj;
          }
          else
          {
            obj = Decimal.Parse(name);
          }
          break;
        case "INT":
          obj = int.Parse(name);
          break;
        case "DECIMAL":
          obj = Decimal.Parse(name);
          break;
        case "BOOLEAN":
          obj = bool.Parse(name);
          break;
        case "INTEGER":
          Int32 rObj = 0;
          if (Int32.TryParse(name, out rObj))
          {
            obj = rObj;
          }
          else
          {
            obj = Decimal.Parse(name);
          }
          break;
        // LONG and FLOAT values both come out as decimal, not long or double.
        case "LONG":
          obj = Decimal.Parse(name);
          break;
        case "DATE":
          // DateTime.Parse without a culture argument reads the text by the current thread
          // culture.
          obj = DateTime.Parse(name);
          break;
        case "FLOAT":
          obj = Decimal.Parse(name);
          break;
      }
      return obj;
    }
    private void CreateJson(JObject oDocument, XmlNode node, bool Drop = false)
    {
      // totalAdded only ever ends as 0 or 1; the loop stops at the first child whose text still
      // has characters after Str.WhiteSpace is removed.
      int totalAdded = 0;
      foreach (var item in node)
      {
        if (!string.IsNullOrEmpty(((XmlNode)item).InnerText.Replace(Str.WhiteSpace, string.Empty)))
        {
          totalAdded++;
          break;
        }
      }
      // Children with text are copied as strings. Empty children are written as empty strings only
      // when some sibling had content, so children name="A" and city="" give both keys, but an
      // all-blank node adds no keys.
      foreach (XmlNode childnode in node)
      {
        if (Drop)
        {
          // This test uses the raw text, so a whitespace-only child is copied with its whitespace
          // even though the first loop did not count it.
          if (!string.IsNullOrEmpty(childnode.InnerText) && childnode.Name != "shipToCode")
          {
            oDocument[childnode.Name] = (JToken)(childnode.InnerText);
          }
          else if (totalAdded > 0 && childnode.Name != "shipToCode")
          {
            oDocument[childnode.Name] = string.Empty;
          }
        }
        else
        {
          if (!string.IsNullOrEmpty(childnode.InnerText))
          {
            oDocument[childnode.Name] = (JToken)(childnode.InnerText);
          }
          else if (totalAdded > 0)
          {
            oDocument[childnode.Name] = string.Empty;
          }
        }
      }
      // In drop mode shipToCode is always written as an empty string, and any shipToCode element
      // in the XML is ignored.
      if (Drop)
      {
        oDocument["shipToCode"] = String.Empty;
      }
    }
    private void ProcessDropShipAddress(ref XmlNode xmlHeader, JObject oDocument)
    {
      const string sMETHOD_NAME = "ProcessDropShipAddress()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      // Runs only when the drop-ship code element exists and equals XML_PO_EDI_DROP_SHIP; the
      // header is then changed in place for later readers.
      if (xmlHeader[XML_DROPSHIP_CODE] != null && xmlHeader[XML_DROPSHIP_CODE].InnerText == XML_PO_EDI_DROP_SHIP)
      {
        // Each ShipToAddress field takes the inner XML of a customer address field. Every named
        // element must exist, because a missing one makes the indexer return null and the line
        // throws.
        xmlHeader["ShipToAddress"][BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOADDRESS1].InnerXml = xmlHeader["Customer"]["CustomerAddress"]["address"].InnerXml;
        xmlHeader["ShipToAddress"][BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOADDRESS2].InnerXml = xmlHeader["Customer"]["CustomerAddress"]["address2"].InnerXml;
        xmlHeader["ShipToAddress"][BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCITY].InnerXml = xmlHeader["Customer"]["CustomerAddress"]["city"].InnerXml;
        xmlHeader["ShipToAddress"][BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOZIP].InnerXml = xmlHeader["Customer"]["CustomerAddress"]["postCode"].InnerXml;
        xmlHeader["ShipToAddress"][BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTY].InnerXml = xmlHeader["Customer"]["CustomerAddress"]["county"].InnerXml;
        xmlHeader["ShipToAddress"][BSP_FIELD_CUSTOMER_SHIPTOADDRESS_SHIPTOCOUNTRY].InnerXml = xmlHeader["Customer"]["CustomerAddress"]["countryRegionCode"].InnerXml;
      }
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
    }
    private string SetNextDocNbr(string txnType)
    {
      const string sMETHOD_NAME = "SetNextDocNbr()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      // The partner-level flag decides whether the settings below and the counter are read and
      // written per partner or globally. Invoice transactions use the invoice keys; every other
      // type uses the document keys.
      string sPrefix = String.Empty;
      string sCount = string.Empty;
      //true profile level, false global level

      bool bP4PCLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL);

      //need check the next doc number is empty or not
      bool bNextDocNumEmpty =
          txnType.Equals(XML_SALES_INVOICE_SUFFIX)
          ? _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_NEXT_INVOICE_NUM_EMPTY, false, bP4PCLevel)
          : _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_EMPTY, false, bP4PCLevel);
      //the customer number as the prefix
      bool bPrefixFlag = txnType.Equals(XML_SALES_INVOICE_SUFFIX)
          ? _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_NEXT_INVOICE_NUM_PREFIX_FLAG, false, bP4PCLevel)
          : _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_PREFIX_FLAG, false, bP4PCLevel);

      //the fixed prefix
      sPrefix = txnType.Equals(XML_SALES_INVOICE_SUFFIX)
          ? _oConfigSettings.GetValue(FRAMEWORK_PARAM_NEXT_INVOICE_NUM_PREFIX, string.Empty, bP4PCLevel).ToUpper()
          : _oConfigSettings.GetValue(FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_PREFIX, string.Empty, bP4PCLevel).ToUpper();
      //Fetch the doc num from our DB
      if (!bNextDocNumEmpty)
      {
        // The counter comes from the stored settings, not from the remote service.
        if (txnType.Equals(XML_SALES_INVOICE_SUFFIX))
        {
          sCount = RequestNextDocumentNumber(_partnerId, bP4PCLevel, FRAMEWORK_PARAM_NEXT_INVOICE_NUM);
        }
        else
        {
          sCount = RequestNextDocumentNumber(_partnerId, bP4PCLevel, FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM);
        }                      
        //check the doc num is empty or not
        if (String.IsNullOrEmpty(sCount) || sCount == "0")
        {
          throw new Exception(MESSAGE_CUSTOMER_NUMBER_INFOR_EMPTY);
        }        
        string docNumber = "";               

          // D365 rejects document numbers longer than 20 characters, so check it earlier.
          docNumber = sPrefix + sCount;
          // The full number is limited to 20 characters and the counter part to 17. Example:
          // prefix "INV" plus "000123" gives "INV000123", 9 characters, which passes.
          if (docNumber.Count() > 20 || sCount.Count() > 17)
{
  throw new Exception(MESSAGE_NUMBER_EXCEED);
        }  
          // int.Parse drops leading zeros, so a stored "000123" is written back as "124". A
          // counter too large for int throws here, after the length checks.
          int iCount = int.Parse(sCount);          

          // At exactly 999999 the counter wraps to 1; any other value, larger ones included, just
          // goes up by one.
          if (iCount == 999999)
          {
            iCount = 1;
          }
          else
          {
            iCount++;
          }
          // The number returned is built from the counter before it was advanced; only the stored
          // setting gets the new value.
          if (txnType.Equals(XML_SALES_INVOICE_SUFFIX))
          {
            _oConfigSettings.SetValue(FRAMEWORK_PARAM_NEXT_INVOICE_NUM, iCount.ToString(), bP4PCLevel);    
          }
          else
          {
            _oConfigSettings.SetValue(FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM, iCount.ToString(), bP4PCLevel);
          }
          LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);  
          return docNumber;        
      }
      // When the "empty" setting is true, no number is issued, the counter is not touched, and
      // null is returned.
      return null;      
    }
    private string SetNextDocNbr(string txnType, string optionName, int allowDigit = -1)
    {
      const string sMETHOD_NAME = "SetNextDocNbr()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      // Every setting key is optionName + "." + a suffix, so each option keeps its own prefix,
      // flags and counter.
      string sPrefix = String.Empty;
      string sCount = string.Empty;
      //true profile level, false global level

      bool bP4PCLevel = _oConfigSettings.GetBoolValue(FRAMEWORK_PARAM_PARTNER_LEVEL);

      //need check the next doc number is empty or not
      bool bNextDocNumEmpty = _oConfigSettings.GetBoolValue(optionName + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD_EMPTY, false, bP4PCLevel);
      //the customer number as the prefix
      bool bPrefixFlag = _oConfigSettings.GetBoolValue(optionName + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD_PREFIX_FLAG, false, bP4PCLevel);

      //the fixed prefix
      sPrefix = _oConfigSettings.GetValue(optionName + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD_PREFIX, string.Empty, bP4PCLevel).ToUpper();
      //Fetch the doc num from our DB
      if (!bNextDocNumEmpty)
      {
        sCount = RequestNextDocumentNumber(_partnerId, bP4PCLevel, optionName + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD);
        if (String.IsNullOrEmpty(sCount) || sCount == "0")
        {
          // When the partner-level lookup gives nothing or "0", the counter is read again at
          // global level.
          sCount = RequestNextDocumentNumber(null, false, optionName + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD);
        }

        //check the doc num is empty or not
        if (String.IsNullOrEmpty(sCount) || sCount == "0")
        {
          throw new Exception(String.Format(MESSAGE_ERROR_NEXT_DOC_NUM_INFO_EMPTY, txnType));
        }

        string docNumber = "";
        docNumber = sPrefix + sCount;
        // The length limit applies only when allowDigit is positive; the default of -1 turns it
        // off.
        if (allowDigit > 0 && docNumber.Count() > allowDigit)
        {
          throw new Exception(String.Format(MESSAGE_ERROR_NEXT_DOC_NO_EXCEED, allowDigit));
        }

        int iCount = int.Parse(sCount);          

        if (iCount == 999999)
        {
          iCount = 1;
        }
        else
        {
          iCount++;
        }
        // The advanced counter is saved at the level bP4PCLevel chose, even when the value came
        // from the global fallback above.
        _oConfigSettings.SetValue(optionName + "." + FRAMEWORK_PARAM_NEXT_DOCUMENT_NUM_FIELD, iCount.ToString(), bP4PCLevel);

        LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        return docNumber;
      }
      return null;
    }

    ///<summary>
    ///To testing the connection
    ///</summary>
    public override void TestConnection()
    {
      LogTrace("TestConnection() Start");
      try
      {
        // Success means only that a GET on the company-information endpoint returned a success
        // status; .Result blocks until the call finishes.
        HttpClient oHttpClient = GetHttpClient(_sBaseUrl);
        string sUrl = string.Format(REQUEST_URL_COMMON_2, _sBaseUrl, "ExcelTemplateViewCompanyInformation");
        var response = oHttpClient.GetAsync(sUrl).Result;
        response.EnsureSuccessStatusCode();
      }
      catch (Exception ex)
      {
        LogException(ex);        
        // The failure is logged with its details, and then only its message is passed on in a new
        // Exception.
        throw new Exception(ex.Message);
      }
      LogTrace("TestConnection() End");
    }

    ///<summary>
    ///Get Address List
    ///</summary>
    public override XmlNode GetAddressList(XmlNode xmlRequest)
    {
      string sMETHOD_NAME = "GetAddressList()";
      //To take down the request
      LogTrace(String.Format(REQUEST_STRING, sMETHOD_NAME, xmlRequest.OuterXml));
      // The request is kept in _XmlRequest before WriteAddress runs, which happens as a callback
      // inside WriteFrameworkResponseXml.
      _XmlRequest = xmlRequest;
      XmlNode xmlResponse;
      try
      {
        xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(),
           _ResponseStatusList, WriteAddress
           );
      }
      catch (Exception ex)
      {
        LogException(ex);
        throw ex;
      }
      LogTrace(String.Format(RESPONSE_STRING, sMETHOD_NAME, xmlResponse.OuterXml));
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
      return xmlResponse;
    }

    /// <summary>
    /// Write Address
    /// </summary>
    private void WriteAddress(XmlNode xmlRequest, XmlTextWriter xmlWriter)
    {
      string sMETHOD_NAME = "WriteAddress()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      string sFilter = string.Empty;
      string sPartnerType = string.Empty;
      // Must run first: it fills _sShipTypeName and the ship-to and match-name fields that the
      // filter builders below read.
      ReadRequestParams(xmlRequest);
      JObject oJObjectLogin = new JObject();
      //To transfer ShortName into Webservicename
      sPartnerType = GetPartnerType(_sShipTypeName);

      // Both result lists are written inside this one partner element.
      xmlWriter.WriteStartElement(XML_PARTNER);
      // Partner records are queried only when no ship-to name value or range was given. Ship-to
      // addresses are added whenever the type is customer, so a customer request without ship-to
      // criteria writes both lists, and a vendor request with ship-to criteria writes an empty
      // element.
      if (String.IsNullOrEmpty(_sShipToNameValue) && String.IsNullOrEmpty(_sShipToNameRangeFrom) && String.IsNullOrEmpty(_sShipToNameRangeTo))
      {
        sFilter = SetAddressSearchFilter();
        string sUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, sPartnerType, sFilter);
        string sXopen = SendRequest(_HttpClient,
            oJObjectLogin, REQUEST_METHOD_GET, sUrl, false).Result;
        // The response is checked before anything is written. The extra "Customer" argument is
        // passed only for this partner query.
        CheckResponseAnyException(sXopen);
        //To prepare XML               
        GetXElement(XML_ADDRESSLIST_NODE, sXopen, xmlWriter, "Customer");
      }
      if (_sShipTypeName == XML_PARTNERTYPE_CUSTOMER)
      {
        sFilter = SetAddressListFilter();
        string sUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, WEBSERVICE_SHIPTOADDRESS, sFilter);
        //To get shipping address
        string sResult = SendRequest(_HttpClient,
            oJObjectLogin, REQUEST_METHOD_GET, sUrl, false).Result;
        CheckResponseAnyException(sResult);
        //To prepare XML               
        GetXElement(XML_ADDRESSLIST_NODE, sResult, xmlWriter);
      }
      xmlWriter.WriteEndElement();

      // The status reuses MESSAGE_ITEM_SYNC_SUCCESSFUL and is added only after the element has
      // been closed without error.
      _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, MESSAGE_ITEM_SYNC_SUCCESSFUL, TransactionMode.List, ""));
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
    }
    /// <summary>
    /// To compose the ShipToAddress List operation filter string
    /// </summary>
    private string SetAddressListFilter()
    {
      // Combines a ship-to code clause on BSP_FIELD_ADDRESS_CODE with a customer clause on
      // "number". Example: STARTSWITH "A" plus RANGE "C100" to "C200" gives "?$filter=" followed
      // by the startswith clause, " and number ge 'C100'" and " and number le 'C200'".
      string sFilter = string.Empty;
      List<string> sFilterList = new List<string>();
      //filter for match Name
      switch (_sShipToNameCriteria)
      {
        case "STARTSWITH":
          sFilterList.Add(string.Format(ODATA_STARTSWITH, BSP_FIELD_ADDRESS_CODE, Str.ToURLString(_sShipToNameValue)));
          break;
        case "ENDSWITH":
          sFilterList.Add(string.Format(ODATA_ENDSWITH, BSP_FIELD_ADDRESS_CODE, Str.ToURLString(_sShipToNameValue)));
          break;
        case "CONTAINS":
          sFilterList.Add(string.Format(ODATA_CONTAINS, BSP_FIELD_ADDRESS_CODE, Str.ToURLString(_sShipToNameValue)));
          break;
        // A range may give one bound or both; each bound given adds its own ge or le clause, with
        // the value escaped by Str.ToURLString.
        case "RANGE":
          if (!String.IsNullOrEmpty(_sShipToNameRangeFrom))
          {
            sFilterList.Add(String.Format("{0} ge '{1}'", BSP_FIELD_ADDRESS_CODE, Str.ToURLString(_sShipToNameRangeFrom)));
          }
          if (!String.IsNullOrEmpty(_sShipToNameRangeTo))
          {
            sFilterList.Add(String.Format("{0} le '{1}'", BSP_FIELD_ADDRESS_CODE, Str.ToURLString(_sShipToNameRangeTo)));
          }
          break;
      }

      // filter for customer
      switch (_sMatchNameCriteria)
      {
        case "STARTSWITH":
          sFilterList.Add(string.Format(ODATA_STARTSWITH, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "ENDSWITH":
          sFilterList.Add(string.Format(ODATA_ENDSWITH, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "CONTAINS":
          sFilterList.Add(string.Format(ODATA_CONTAINS, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "RANGE":
          if (!String.IsNullOrEmpty(_sMatchNameRangeFrom))
          {
            sFilterList.Add(String.Format("{0} ge '{1}'", "number", Str.ToURLString(_sMatchNameRangeFrom)));
          }
          if (!String.IsNullOrEmpty(_sMatchNameRangeTo))
          {
            sFilterList.Add(String.Format("{0} le '{1}'", "number", Str.ToURLString(_sMatchNameRangeTo)));
          }
          break;
      }
      //If no filter was set, pick up all....
      if (sFilterList.Count() > 0)
      {
        //If it is a query, Filter
        sFilter = "?$filter=" + String.Join(" and ", sFilterList);
      }
      // With no clauses the empty string is returned, so the request URL carries no filter and
      // returns every record.
      return sFilter;
    }

    /// <summary>
    /// Builds only the customer-number clause from SetAddressListFilter, for the partner query in
    /// WriteAddress; the ship-to criteria are left out.
    /// </summary>
    private string SetAddressSearchFilter()
    {
      string sFilter = string.Empty;
      List<string> sFilterList = new List<string>();


      // filter for customer
      switch (_sMatchNameCriteria)
      {
        case "STARTSWITH":
          sFilterList.Add(string.Format(ODATA_STARTSWITH, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "ENDSWITH":
          sFilterList.Add(string.Format(ODATA_ENDSWITH, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "CONTAINS":
          sFilterList.Add(string.Format(ODATA_CONTAINS, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "RANGE":
          if (!String.IsNullOrEmpty(_sMatchNameRangeFrom))
          {
            sFilterList.Add(String.Format("{0} ge '{1}'", "number", Str.ToURLString(_sMatchNameRangeFrom)));
          }
          if (!String.IsNullOrEmpty(_sMatchNameRangeTo))
          {
            sFilterList.Add(String.Format("{0} le '{1}'", "number", Str.ToURLString(_sMatchNameRangeTo)));
          }
          break;
      }
      //If no filter was set, pick up all....
      if (sFilterList.Count() > 0)
      {
        //If it is a query, Filter
        sFilter = "?$filter=" + String.Join(" and ", sFilterList);
      }
      return sFilter;
    }
    #endregion

    #region Items
    /// <summary>
    /// To get item's information
    /// </summary>
    public override XmlNode GetItemList(XmlNode xmlRequest)
    {
      string sMETHOD_NAME = "GetItemList()";
      //To take down the request
      LogTrace(String.Format(REQUEST_STRING, sMETHOD_NAME, xmlRequest.OuterXml));
      // Same flow as GetAddressList, with WriteItem as the writer callback.
      _XmlRequest = xmlRequest;
      XmlNode xmlResponse;
      try
      {
        xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(),
           _ResponseStatusList, WriteItem
           );
      }
      catch (Exception ex)
      {
        LogException(ex);
        throw ex;
      }
      LogTrace(String.Format(RESPONSE_STRING, sMETHOD_NAME, xmlResponse.OuterXml));
      return xmlResponse;
    }
    /// <summary>
    /// To compose the webservice operation string which can process the getItem
    /// </summary>
    private void WriteItem(XmlNode xmlRequest, XmlTextWriter xmlWriter)
    {
      string sMETHOD_NAME = "WriteAddress()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      string sFilter = string.Empty;
      ReadRequestParams(xmlRequest);
      JObject oJObjectLogin = new JObject();
      //To prepare the filter string
      sFilter = SetItemFilter();
      // Items come from the XML_PARTNER_WORKFLOWITEM service, filtered only by item type.
      string sUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, XML_PARTNER_WORKFLOWITEM, sFilter);
      string sResult = SendRequest(_HttpClient,
          oJObjectLogin, REQUEST_METHOD_GET, sUrl,false).Result;
      CheckResponseAnyException(sResult);
      //To output the Xml format info

      xmlWriter.WriteStartElement(XML_ITEM_IMPORT);
      // The response is parsed under XML_ITEMLIST_NODE and written inside the XML_ITEM_IMPORT
      // element.
      GetXElement(XML_ITEMLIST_NODE, sResult, xmlWriter);
      xmlWriter.WriteEndElement();

      _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, MESSAGE_ITEM_SYNC_SUCCESSFUL, TransactionMode.List, ""));
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
    }

    /// <summary>
    /// To compose the Item List operation filter string
    /// </summary>
    private string SetItemFilter()
    {
      string sFilter = string.Empty;
      // Any item type other than FRAMEWORK_PARAM_ALL adds one equality filter; ALL leaves the
      // filter empty, so every item is returned.
      if (_sItemType != FRAMEWORK_PARAM_ALL)
      {
        sFilter = string.Format(ODATA_FILTER_1_EQUAL, BSP_FIELD_ITEM_TYPE, _sItemType);
      }
      return sFilter;
    }
    #endregion

    #region Parameter values
    /// <summary>
    /// To get parameter information
    /// </summary>
    public override XmlNode GetParameterValues(XmlNode xmlRequest)
    {
      string sMETHOD_NAME = "GetParameterValues()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      // Every call throws. The start is logged, but no end is ever logged.
      throw new Exception("The method or operation is not implemented. for parameter values");
    }
    #endregion

    #region Partners
    /// <summary>
    /// To get Partner list
    /// </summary>
    public override XmlNode GetPartnerList(XmlNode xmlRequest)
    {
      string sMETHOD_NAME = "GetPartnerList()";
      //To take down the request
      LogTrace(String.Format(REQUEST_STRING, sMETHOD_NAME, xmlRequest.OuterXml));
      // Same flow as GetAddressList, with WritePartner as the writer callback.
      _XmlRequest = xmlRequest;
      XmlNode xmlResponse;
      try
      {
        xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(),
           _ResponseStatusList, WritePartner
           );
      }
      catch (Exception ex)
      {
        LogException(ex);
        throw ex;
      }
      LogTrace(String.Format(RESPONSE_STRING, sMETHOD_NAME, xmlResponse.OuterXml));
      return xmlResponse;
    }
    /// <summary>
    /// To compose the Customer List operation string which can process the getpartner
    /// </summary>
    private void WritePartner(XmlNode xmlRequest, XmlTextWriter xmlWriter)
    {
      string sMETHOD_NAME = "WritePartner()";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      string sFilter = string.Empty;
      string sPartnerType = string.Empty;
      ReadRequestParams(xmlRequest);
      JObject oJObjectLogin = new JObject();
      //To transfer ShortName into Webservicename
      sPartnerType = GetPartnerType(_sPartnerType);
      //To form filter string 
      sFilter = SetPartnerSearchCondition();
      // The service name comes from GetPartnerType(_sPartnerType), and the query string from
      // SetPartnerSearchCondition, which joins the filter and the sort.
      string sUrl = string.Format(REQUEST_URL_COMMON, _sBaseUrl, sPartnerType, sFilter);
      string sResult = SendRequest(_HttpClient,
          oJObjectLogin, REQUEST_METHOD_GET, sUrl, false).Result;
      CheckResponseAnyException(sResult);
      //To output the Xml format info

      xmlWriter.WriteStartElement(XML_PARTNER);
      // Results are written as a PartnerList node inside the partner element.
      GetXElement("PartnerList", sResult, xmlWriter);
      xmlWriter.WriteEndElement();

      _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, MESSAGE_ITEM_SYNC_SUCCESSFUL, TransactionMode.List, ""));
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
    }
    #endregion

    #region Private
    private string GetPartnerType(string sType)
    {
      string sWebServiceName = string.Empty;
      // Only the customer and vendor types are mapped; any other type gives an empty string, which
      // leaves the entity segment of the URL empty.
      switch (sType)
      {
        case XML_PARTNERTYPE_CUSTOMER:
          sWebServiceName = XML_PARTNER_WORKFLOWCUSTOMERS;
          break;
        case XML_PARTNERTYPE_VENDOR:
          sWebServiceName = XML_PARTNER_WORKFLOWVENDORS;
          break;
      }
      return sWebServiceName;
    }
    private string SetPartnerSearchCondition()
    {
      string sMETHOD_NAME = "GetAddressFilter";
      LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
      string searchCondition = String.Empty;
      string sFilter = GetPartnerFilter();
      string sSort = GetPartnerSort();
      // With no filter, the sort becomes the whole query after "?"; otherwise it is added after
      // the filter with "&". When _sPartnerValue matches neither sort option, the result ends in a
      // bare "?" or "&".
      if (string.IsNullOrEmpty(sFilter))
      {
        searchCondition = string.Format("?{0}", sSort);
      }
      else
      {
        searchCondition = string.Format("{0}&{1}", sFilter, sSort);
      }
      LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
      return searchCondition;
    }
    /// <summary>
    /// To compose the Customer List operation sort string
    /// </summary>
    private string GetPartnerSort()
    {
      string sSort = String.Empty;
      // Sorts by name or by number; any other value gives no sort clause.
      switch (_sPartnerValue)
      {
        case XML_PARTNERVALUE_NAME:
          sSort = string.Format(ODATA_ORDERBY, "name");
          break;
        case XML_PARTNERVALUE_NUMBER:
          sSort = string.Format(ODATA_ORDERBY, "number");
          break;
      }
      return sSort;
    }
    /// <summary>
    /// To compose the Partner List operation filter string
    /// </summary>
    private string GetPartnerFilter()
    {
      // Matches on "number" only, with the same criteria and range rules as the address filters.
      string sFilter = string.Empty;
      List<string> sFilterList = new List<string>();
      //filter for match Name
      switch (_sMatchNameCriteria)
      {
        case "STARTSWITH":
          sFilterList.Add(string.Format(ODATA_STARTSWITH, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "ENDSWITH":
          sFilterList.Add(string.Format(ODATA_ENDSWITH, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "CONTAINS":
          sFilterList.Add(string.Format(ODATA_CONTAINS, "number", Str.ToURLString(_sMatchNameValue)));
          break;
        case "RANGE":
          if (!String.IsNullOrEmpty(_sMatchNameRangeFrom))
          {
            sFilterList.Add(String.Format("{0} ge '{1}'", "number", Str.ToURLString(_sMatchNameRangeFrom)));
          }
          if (!String.IsNullOrEmpty(_sMatchNameRangeTo))
          {
            sFilterList.Add(String.Format("{0} le '{1}'", "number", Str.ToURLString(_sMatchNameRangeTo)));
          }
          break;
        // The default branch adds no clause, so the method returns the empty string.
        default:
          sFilter = string.Empty;
          break;
      }
      //If no filter was set, pick up all....
      if (sFilterList.Count() > 0)
      {
        //If it is a query, Filter
        sFilter = "?$filter=" + String.Join(" and ", sFilterList);
      }
      // Either the empty string or a "?$filter=" query that SetPartnerSearchCondition can extend
      // with "&".
      return sFilter;
    }
    #endregion
  }
}
