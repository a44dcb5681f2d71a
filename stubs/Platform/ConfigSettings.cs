// Stand-in for the host platform's settings store: the configuration parameters of a request
// (global level) and of a partner (partner level), read by name; values written back with
// SetValue are kept in the platform's store for the rest of the process.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Obdalia.Int.Platform.PropertyMgr
{
    public class ConfigSettings
    {
        // One store for the process, which plug-ins running in parallel share: every access holds its lock.
        private static readonly Dictionary<string, string> _stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> _global = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _partner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _sPartnerId;

        /// <summary>
        /// Loads the named parameters of a configuration XML; an account id makes them the partner level.
        /// </summary>
        public void Add(string sConfigXml, string sAcctId, string sDocument)
        {
            bool bPartner = !string.IsNullOrEmpty(sAcctId);
            Dictionary<string, string> level = bPartner ? _partner : _global;
            if (bPartner)
            {
                _sPartnerId = sAcctId;
                _partner.Clear();
            }
            if (string.IsNullOrEmpty(sConfigXml))
                return;
            var doc = new XmlDocument();
            doc.LoadXml(sConfigXml);
            foreach (XmlNode param in doc.SelectNodes("//*[@Name]"))
            {
                string sName = param.Attributes["Name"].Value;
                level[sName] = param.InnerText;
                string sKey = Key(bPartner ? sAcctId : null, sName);
                lock (_stored)
                    if (!_stored.ContainsKey(sKey))
                        _stored[sKey] = param.InnerText;
            }
        }

        public string GetValue(string sName, string sDefault = null, bool bPartnerLevel = false)
        {
            string sValue;
            if (bPartnerLevel && _partner.TryGetValue(sName, out sValue))
                return sValue;
            return _global.TryGetValue(sName, out sValue) ? sValue : sDefault;
        }

        public bool GetBoolValue(string sName, bool bDefault = false, bool bPartnerLevel = false)
        {
            string sValue = GetValue(sName, null, bPartnerLevel);
            if (string.IsNullOrWhiteSpace(sValue))
                return bDefault;
            bool bValue;
            if (bool.TryParse(sValue.Trim(), out bValue))
                return bValue;
            switch (sValue.Trim().ToUpper())
            {
                case "1": case "Y": case "YES": case "ON": return true;
                case "0": case "N": case "NO": case "OFF": return false;
                default: return bDefault;
            }
        }

        public void SetValue(string sName, string sValue, bool bPartnerLevel)
        {
            (bPartnerLevel ? _partner : _global)[sName] = sValue;
            lock (_stored) _stored[Key(bPartnerLevel ? _sPartnerId : null, sName)] = sValue;
        }

        internal static string ReadStored(string sPartnerId, string sName)
        {
            string sValue;
            lock (_stored) return _stored.TryGetValue(Key(sPartnerId, sName), out sValue) ? sValue : string.Empty;
        }

        private static string Key(string sPartnerId, string sName)
        {
            return (sPartnerId ?? string.Empty) + "|" + sName;
        }
    }
}
