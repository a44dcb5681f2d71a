/*
 * Defines shared enums for the plugin class, a ChildBatchRequest that turns one sub-request of a
 * JSON batch into an object with id, method, url, headers and an optional body, and string helpers
 * that escape text for URL filters, JSON values and XPath literals. A ChildBatchRequest is filled
 * through its constructor and properties and then read with ToJSON. ToJSON rebuilds the If-Match
 * header from ETag on every call, so a changed ETag is picked up.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System.Text.RegularExpressions;

namespace Obdalia.Int.Platform.BSPDynamics365BC
{
    partial class BSPDynamics365BC : BSPBasePlugin
    {
        #region  XML ATTR
        public enum XmlAttributeString
        {
            Xml,
            Native
        }
        #endregion

        #region ENUM

        /// <summary>
        /// Numbering starts at 1, so a default zero value matches no named member.
        /// </summary>
        public enum TransactionMode
        {
            None = 1,
            List = 2,
            Import = 3,
            Export = 4
        }


        public enum StatusSeverity
        {
            Successful = 1,
            Info = 2,
            Error = 3,
            Warning = 4
        }

        #endregion
    }

    class ChildBatchRequest
    {
        private const string REQUEST_APPLICATION_JSON = "application/json";
        private const string REQUEST_CONTENT_TYPE = "Content-Type";
        private const string REQUEST_ACCEPT = "Accept";
        private const string REQUEST_COMPANY = "Company";
        private const string REQUEST_IF_MATCH = "If-Match";
        private const string REQUEST_ODATA_ISOLATION = "OData-Isolation";
        private const string REQUEST_SNAPSHOT = "snapshot";
        private const string REQUEST_ID = "id";
        private const string REQUEST_METHOD = "method";
        private const string REQUEST_URL = "url";
        private const string REQUEST_HEADERS = "headers";
        private const string REQUEST_BODY = "body";

        /// <summary>
        /// Id starts at 0 and keeps that value unless the property is set. The headers always begin
        /// with JSON Content-Type and Accept and an empty Company entry.
        /// </summary>
        public ChildBatchRequest(JObject body, string url, string eTag, string method, XmlNode bodyOriginDataXmlNode = null)
        {
            Id = 0;
            Body = body;
            Url = url;
            Method = method;
            ETag = eTag;
            BodyOriginDataXmlNode = bodyOriginDataXmlNode;
            Header = new JObject();
            Header.Add(new JProperty(ChildBatchRequest.REQUEST_CONTENT_TYPE, ChildBatchRequest.REQUEST_APPLICATION_JSON));
            Header.Add(new JProperty(ChildBatchRequest.REQUEST_ACCEPT, ChildBatchRequest.REQUEST_APPLICATION_JSON));
            Header.Add(new JProperty(ChildBatchRequest.REQUEST_COMPANY, string.Empty));
        }

        #region  Properties
        public JObject Body { get; set; }

        public string Url { get; set; }

        public string ETag { get; set; }

        /// <summary>
        /// headers
        /// </summary>
		public JObject Header { get; set; }
        /// <summary>
        /// id
        /// </summary>
		public int Id { get; set; }
        /// <summary>
        /// method: get/delete/patch/post
        /// </summary>
		public string Method { get; set; }

        public XmlNode BodyOriginDataXmlNode { get; set; }

        #endregion

        public JObject ToJSON()
        {
            // JObject.Add throws when a property name already exists, so any earlier If-Match is
            // removed first. This lets ToJSON run more than once and follow a changed ETag.
            if (Header[ChildBatchRequest.REQUEST_IF_MATCH] != null)
            {
                Header.Remove(ChildBatchRequest.REQUEST_IF_MATCH);
            }

            // A null or empty ETag leaves the request with no If-Match header at all.
            if (!string.IsNullOrEmpty(ETag))
            {
                this.Header.Add(new JProperty(ChildBatchRequest.REQUEST_IF_MATCH, ETag));
            }

            var jObj = new JObject();
            // The id is written as a string, so Id 3 becomes "3".
            jObj.Add(new JProperty(ChildBatchRequest.REQUEST_ID, Id.ToString()));
            jObj.Add(new JProperty(ChildBatchRequest.REQUEST_METHOD, Method));
            jObj.Add(new JProperty(ChildBatchRequest.REQUEST_URL, Url));
            jObj.Add(new JProperty(ChildBatchRequest.REQUEST_HEADERS, Header));
            // With a null Body the body property is left out completely, not written as null.
            if (Body != null)
            {
                jObj.Add(new JProperty(ChildBatchRequest.REQUEST_BODY, Body));
            }


            return jObj;
        }
    }

    #region Common

    public static class Str
    {
        //处理字符串中出现特殊字符
        public static string WhiteSpace
        {
            get
            {
                return " ";
            }
        }

        /// <summary>
        /// The single quote is doubled, as OData string literals need. The characters #, &amp; and
        /// + are percent-encoded because in a URL they would mark a fragment, split the query or
        /// read as a space. For example, "A&amp;B's" becomes "A%26B''s". Null or empty input gives
        /// an empty string.
        /// </summary>
        public static string ToURLString(this string sSource)
        {
            string strRet = string.Empty;
            if (!string.IsNullOrEmpty(sSource))
            {
                strRet = sSource.Replace("'", "''")
                                .Replace("#", "%23")
                                .Replace("&", "%26")
                                .Replace("+", "%2B");
            }
            return strRet;
        }

        /// <summary>
        /// The text as a JSON string value; null gives an empty string. The JObject it is assigned
        /// to does the escaping.
        /// </summary>
        public static string ToJsonString(string s)
        {
            return s ?? string.Empty;
        }

        /// <summary>
        /// 将'和"转出来
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToXMLPathString(this string source)
        {
            string retstr = string.Empty;
            string tempstr = source;
            // An XPath string literal cannot hold its own delimiter. Text with no quotes is
            // wrapped in single quotes, so abc gives 'abc'. Otherwise the result is a concat()
            // call in which each quote character is wrapped in the other kind, so a'b gives
            // concat('a', "'", 'b'). A null source throws at IndexOfAny.
            char[] splitchar = { '\'', '"' };
            int index = tempstr.IndexOfAny(splitchar);
            if (index == -1)
            {
                retstr = "'" + tempstr + "'";
            }
            else
            {
                retstr = "concat(";
                while (index != -1)
                {
                    // The text before the quote may be empty. A leading quote therefore adds an
                    // empty '' piece, which concat ignores.
                    string s = tempstr.Substring(0, index);
                    retstr = retstr + "'" + s + "', ";
                    if (tempstr.Substring(index, 1) == "'")
                    {
                        retstr += "\"'\", ";
                    }
                    else
                    {
                        retstr += "'\"', ";
                    }

                    // Drops the piece just emitted and the quote itself, then searches the rest.
                    tempstr = tempstr.Substring(index + 1, tempstr.Length - index - 1);
                    index = tempstr.IndexOfAny(splitchar);
                }
                // Whatever follows the last quote closes the concat, even when it is empty.
                retstr = retstr + "'" + tempstr + "')";
            }
            return retstr;

        }

        #endregion
    }
}
