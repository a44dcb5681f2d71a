// Stand-in for the host platform's shared utility library (TC.Utilities): version comparison,
// XML and JSON conversions and copies, string helpers. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace TC.Utilities
{
    public static class Extension
    {
        /// <summary>
        /// Compares a version with a version text of one to four parts ("16", "8.10.0.134") by the
        /// operator given: "=", "==", "!=", ">", ">=", "<", "<=". An unknown version meets no condition.
        /// </summary>
        public static bool Validate(this Version version, string sOperator, string sVersion)
        {
            if (version == null)
                return false;
            int iCompare = Normalize(version).CompareTo(Normalize(Version.Parse(sVersion.Contains(".") ? sVersion : sVersion + ".0")));
            switch (sOperator.Trim())
            {
                case ">": return iCompare > 0;
                case ">=": return iCompare >= 0;
                case "<": return iCompare < 0;
                case "<=": return iCompare <= 0;
                case "!=": case "<>": return iCompare != 0;
                case "=": case "==": return iCompare == 0;
                default: throw new ArgumentException("Unknown version operator: " + sOperator);
            }
        }

        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static XElement ToXElement(this XmlNode node)
        {
            var document = node as XmlDocument;
            using (XmlReader reader = new XmlNodeReader(document != null ? document.DocumentElement : node))
            {
                return XElement.Load(reader);
            }
        }

        public static XmlNode ToXmlNode(this XElement element)
        {
            var document = new XmlDocument();
            using (XmlReader reader = element.CreateReader())
            {
                document.Load(reader);
            }
            return document.DocumentElement;
        }

        public static XElement Copy(this XElement element)
        {
            return new XElement(element);
        }

        public static JArray Copy(this JArray array)
        {
            return (JArray)array.DeepClone();
        }

        public static bool IsEqualTo(this string sValue, string sOther)
        {
            return string.Equals(sValue, sOther, StringComparison.Ordinal);
        }

        public static bool IsEqualToNoCase(this string sValue, string sOther)
        {
            return string.Equals(sValue, sOther, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEmpty(this string sValue)
        {
            return string.IsNullOrEmpty(sValue);
        }

        /// <summary>
        /// Turns the JSON text of a key object into an OData key predicate: {"number":"S1"} gives number='S1'.
        /// </summary>
        public static string Sanitize(this string sValue)
        {
            return string.Join(",", JObject.Parse(sValue).Properties().Select(p => p.Value.Type == JTokenType.String
                ? string.Format("{0}='{1}'", p.Name, p.Value.ToString().Replace("'", "''"))
                : string.Format("{0}={1}", p.Name, p.Value.ToString(Newtonsoft.Json.Formatting.None).ToLower())));
        }

        /// <summary>
        /// Takes one field of every element by the element's type: the named child of an XML node or
        /// element, the named property of a JSON token, or the element itself when no field is named.
        /// </summary>
        public static List<string> ParseEnumToListStringByType<T>(this IEnumerable<T> source, string sFieldName)
        {
            return source.Select(item =>
            {
                object value = item;
                if (item is XmlNode)
                    value = string.IsNullOrEmpty(sFieldName) ? ((XmlNode)(object)item).InnerText : ((XmlNode)(object)item)[sFieldName]?.InnerText;
                else if (item is XElement)
                    value = string.IsNullOrEmpty(sFieldName) ? ((XElement)(object)item).Value : ((XElement)(object)item).Element(sFieldName)?.Value;
                else if (item is JValue)
                    value = ((JValue)(object)item).Value;
                else if (item is JToken)
                    value = ((JToken)(object)item)[sFieldName];
                return value?.ToString();
            }).ToList();
        }
    }
}
