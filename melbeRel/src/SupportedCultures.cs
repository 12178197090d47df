/*
 * Holds a fixed table of cultures, each with a culture name, a language tag used to build a
 * CultureInfo, a native display name and an LCID. The static helpers search the table from the top
 * and use the first match. The native names fill the Language list in Preferences, and a chosen
 * name maps back to its language tag rather than its culture name. Several entries share a
 * language tag, and some share an LCID, so lookups by LCID or native name can give the same result
 * for different rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DTuneInterface;


namespace melbeRel
{
    /// <summary>
    /// An immutable row: every value is fixed by the constructor and exposed read-only.
    /// </summary>
    public class SupportedCultureItem {
        private readonly string _culture;
        private readonly string _language;
        private readonly string _localName;
        private readonly int _lcid;

        public SupportedCultureItem(string culture, string language, string local_name, int lcid) {
            _culture = culture;
            _language = language;
            _localName = local_name;
            _lcid = lcid;
        }

        public string Culture {
            get { return _culture; }
        }

        public string Language {
            get { return _language; }
        }

        public string LocalName {
            get { return _localName; }
        }

        public int LCID {
            get { return _lcid; }
        }
    }

    public static class SupportedCultures {
        /// <summary>
        /// Order matters because Find returns the first match: LCID 4 resolves to the zh-CHS row
        /// and 31748 to zh-CHT. GetListNativeLanguageNames also yields names in this order.
        /// </summary>
        private static readonly List<SupportedCultureItem> _supportedCultures = new List<SupportedCultureItem>() {
            new SupportedCultureItem("en",      "en",    "English",     1033),
            new SupportedCultureItem("fr",      "fr",    "français",    12),
            new SupportedCultureItem("fr-CA",   "fr-CA", "français (Canada)", 3084),
            new SupportedCultureItem("de",      "de",    "Deutsch",     7),
            new SupportedCultureItem("nl",      "nl",    "Nederlands",  19),
            new SupportedCultureItem("zh-CN",   "zh-CN", "中文(中华人民共和国)",2052),
            new SupportedCultureItem("zh-CHS",  "zh-CN", "中文(简体) 旧版",4),
            new SupportedCultureItem("zh-Hans", "zh-CN", "中文(简体)",  4),
            new SupportedCultureItem("zh-CHT",  "zh-CHT","中文(繁體) 舊版",31748),
            new SupportedCultureItem("zh-Hant", "zh-CHT","中文(繁體)",  31748),
            new SupportedCultureItem("da",      "da",    "dansk",       6),
            new SupportedCultureItem("it",      "it",    "italiano",    16),
            new SupportedCultureItem("ja",      "ja",    "日本語",       17),
            new SupportedCultureItem("ko",      "ko",    "한국어",       18),
            new SupportedCultureItem("pl",      "pl",    "polski",      21),
            new SupportedCultureItem("pt",      "pt",    "Português",   22),
            new SupportedCultureItem("pt-BR",   "pt-BR", "Português (Brasil)", 1046),
            new SupportedCultureItem("ru",      "ru",    "русский",     25),
            new SupportedCultureItem("es",      "es",    "español",     10),
            new SupportedCultureItem("eu-ES",   "es",    "euskara",     1069),
            new SupportedCultureItem("ca-ES",   "es",    "català",      1027),
            new SupportedCultureItem("gl-ES",   "es",    "galego",      1110),
        };

        /// <summary>
        /// A lazy iterator, so each enumeration walks the table again.
        /// </summary>
        public static IEnumerable<String> GetListNativeLanguageNames() {
            foreach (SupportedCultureItem item in _supportedCultures) {
                yield return item.LocalName;
            }
            yield break;
        }//End of GetListNativeLanguageNames

        
        /// <summary>
        /// Matching uses ordinal, case-sensitive string equality. The result is the language tag:
        /// "euskara" returns "es". An unknown name returns String.Empty.
        /// </summary>
        public static String GetCultureFromNativeName(String name) {
            foreach (SupportedCultureItem item in _supportedCultures) {
                if (item.LocalName == name) {
                    return item.Language;
                }
            }
            return String.Empty;
        }//End of GetCultureFromNativeName

        
        //grab this culture
        public static bool IsCultureSupported(int lcid) {
            SupportedCultureItem ss;
            try {
                ss = _supportedCultures.Find(c => c.LCID == lcid);
            }
            catch (Exception) {
                ss = null;
            }
            
            // True only when some row's LCID equals lcid.
            return (ss != null);
        }//End of Issupported

        public static bool IsCultureSupported(String cultureid) {
            SupportedCultureItem ss;
            try {
                // This compares against Culture, not Language, and is case-sensitive: "fr-CA" is
                // found, but "FR-ca" is not.
                ss = _supportedCultures.Find(c => c.Culture == cultureid);
            }
            catch (Exception) {
                ss = null;
            }

            return (ss != null);
        }//End of Issupported

        public static CultureInfo GetSupportedCulture(int lcid) {
            SupportedCultureItem ss;
            try {
                ss = _supportedCultures.Find(c => c.LCID == lcid);
            }
            catch (Exception) {
                ss = null;
            }

            // The CultureInfo is built from the row's language tag. For example, LCID 1069 gives
            // CultureInfo("es"). An unknown LCID falls back to the current UI culture, so the
            // result is never null.
            if(ss != null)
                return new CultureInfo(ss.Language);

            return CultureInfo.CurrentUICulture;
        }//End of GetSupportedCulture
    }
}
