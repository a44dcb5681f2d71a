// Stand-in for the ERP web service used by the plug-in's tests and example:
// the actions and command pages the plug-in calls, computed from the stored records.
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpService
{
    public partial class ErpServer
    {
        partial void RegisterHandlers()
        {
            UnboundActions["PRIVARASales_GetVATAmountLines"] = VatAmountLines;
        }

        /// <summary>
        /// The VAT amount lines of a sales document, one per VAT identifier of its lines, as the
        /// JSON text of an array. Input: No, Posted, DocType ("Invoice" or "Credit Memo").
        /// </summary>
        static JToken VatAmountLines(Company company, JObject body)
        {
            JObject input = (JObject)body["input"];
            string no = (string)input["No"], docType = (string)input["DocType"];
            var lines = (bool)input["Posted"]
                ? company.Records(docType == "Invoice" ? "PRIVARAPostedInvoiceLine" : "PRIVARAPostedCreditMemoLine").Where(l => (string)l["documentNumber"] == no)
                : company.Records("PRIVARASalesDocumentLines").Where(l => (string)l["documentNumber"] == no && (string)l["documentType"] == docType);
            var vatLines = lines.GroupBy(l => (string)l["vatIdentifier"] ?? "").Select(g =>
            {
                decimal percent = (decimal?)g.First()["vatPercent"] ?? 0, lineAmount = g.Sum(l => (decimal?)l["lineAmount"] ?? 0);
                decimal vat = decimal.Round(lineAmount * percent / 100, 2);
                return new JObject
                {
                    ["VAT_Identifier"] = g.Key, ["VAT_Percent"] = percent, ["VAT_Base"] = lineAmount, ["VAT_Amount"] = vat,
                    ["Amount_Including_VAT"] = lineAmount + vat, ["Line_Amount"] = lineAmount, ["Inv_Disc_Base_Amount"] = lineAmount,
                    ["Invoice_Discount_Amount"] = 0, ["Calculated_VAT_Amount"] = vat, ["Pmt_Discount_Amount"] = 0
                };
            });
            return new JArray(vatLines).ToString(Formatting.None);
        }
    }
}
