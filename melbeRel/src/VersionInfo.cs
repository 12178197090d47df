/*
 * Builds an update query string from collected name/value pairs. IncludeParam stores pairs, and
 * ToUpdateUrl emits only the keys listed in _UpdateUrlParams, in that order, with escaped values.
 * Stored keys outside that list are still listed by VerParams but never reach the URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace melbeRel
{
    public class VersionInfo
    {
        private string[] _UpdateUrlParams = { "BUILD", "SDKBUILD", "MFGID", "ULANG", "ILANG", "MFG", "NDevDesc", "NDrvDesc", "NDrvDate", "VER", "OS", "IE", "COUNT" };
        private readonly string _UpdateUrl;
        private NameValueCollection _VerParams;

        public VersionInfo(string UpdateUrl)
        {
            _UpdateUrl = UpdateUrl;
            _VerParams = new NameValueCollection();
        }

        public string ToUpdateUrl()
        {
            // Strips trailing spaces and '?' so that exactly one '?' follows the base.
            string UpdateUrl = _UpdateUrl.TrimEnd(new char[] { ' ', '?' });
            StringBuilder sb = new StringBuilder(UpdateUrl);
            sb.Append('?');
            string val;
            foreach (string updateParam in _UpdateUrlParams)
            {
                val = FindParam(updateParam);
                // A missing key returns null, so absent and empty values are both skipped.
                if (!String.IsNullOrEmpty(val))
                {
                    sb.AppendFormat("{0}={1}&", updateParam, Uri.EscapeDataString(val));
                }
            }
            // Removes the last '&'. If no value was found, the result ends in '?'.
            return sb.ToString().TrimEnd(new char[] { '&' });
        }
        public void IncludeParam(string key, string value)
        {
            // Adding a key again keeps both values, and the indexer then returns them joined by a
            // comma, for example "1,2".
            _VerParams.Add(key, value);
        }
        public IEnumerable<KeyValuePair<string, string>> VerParams
        {
            get
            {
                foreach (string _key in _VerParams.AllKeys)
                {
                    yield return new KeyValuePair<string, string>(_key, _VerParams[_key]);
                }
                yield break;
            }
        }
        public string FindParam(string param)
        {
            return _VerParams[param];
        }
    }
}
