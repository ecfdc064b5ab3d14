/*
 * Loads every language's strings from an embedded XML resource into a static table keyed by
 * language name, then answers lookups for the selected language. Initialize must run before any
 * other member, because the table stays null until then and every property and method reads it.
 * Each language maps child element names to their text, and its ascii_name and mc_name attributes
 * are stored in the same dictionary as extra keys. Setting an unknown language falls back to
 * English, and string lookups fall back from the selected language to English and then to the key
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace GUI
{

    public class Localization
    {
        private static string _default = "English";
        private static string _current = _default;

        /// <summary>
        /// Sorted by language name, so GetLanguages returns names in order; a language name
        /// repeated in the XML keeps only its last definition.
        /// </summary>
        private static SortedDictionary<string, Dictionary<string, string>> _languages;

        public static void Initialize()
        {
            _languages = new SortedDictionary<string, Dictionary<string, string>>();

            var rawXml = Properties.Resources.Localization;

            XmlDocument document = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities named in the
            // resource.
            document.XmlResolver = null;

            try
            {
                document.LoadXml(rawXml);

                XmlNodeList languageNodes = document.SelectNodes("/Languages/Language");
                if (languageNodes != null)
                {
                    foreach (XmlNode language in languageNodes)
                    {
                        XmlAttribute nameAttribute = language.Attributes["name"];
                        if (null != nameAttribute)
                        {
                            Dictionary<string, string> localizations = new Dictionary<string, string>();

                            foreach (XmlNode localization in language.ChildNodes) {
                                // A repeated child element overwrites the earlier one, so the last
                                // text wins.
                                localizations[localization.Name] = localization.InnerText;
                            }

                            // Attributes are stored after the children, so they override a child
                            // element that uses the same name.
                            var asciiName = language.Attributes["ascii_name"];
                            if (asciiName != null)
                            {
                                localizations["ascii_name"] = asciiName.Value;
                            }
                            var mcName = language.Attributes["mc_name"];
                            if (mcName != null)
                            {
                                localizations["mc_name"] = mcName.Value;
                            }

                            _languages[nameAttribute.Value] = localizations;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while loading or reading the XML ends up here, not only a missing
                // resource, and the application is asked to shut down.
                MessageBox.Show("Application error: localization file is missing.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Application.Current.Shutdown();
                return;
            }
        }

        public static string CurrentLanguage
        {
            get
            {
                return _current;
            }

            set
            {
                // A null or unlisted name becomes the default instead of throwing.
                _current = (null != value && _languages.ContainsKey(value)) ? value : _default;
            }
        }

        public static string CurrentLanguageAsAscii
        {
            get
            {
                if (_languages.ContainsKey(CurrentLanguage))
                {
                    var dict = _languages[CurrentLanguage];
                    if (dict.ContainsKey("ascii_name"))
                    {
                        return dict["ascii_name"];
                    }
                }
                return CurrentLanguage;
            }
        }


        public static string CurrentLanguageMovescountName
        {
            get
            {
                if (_languages.ContainsKey(CurrentLanguage))
                {
                    var dict = _languages[CurrentLanguage];
                    if (dict.ContainsKey("mc_name"))
                    {
                        return dict["mc_name"];
                    }
                }
                // Empty rather than the language name, so a URL built from it gets an empty
                // language value.
                return String.Empty;
            }
        }

        public static List<string> GetLanguages()
        {
            return _languages.Select(language => language.Key).ToList();
        }

        public static string GetString(string key)
        {
            if (!string.IsNullOrEmpty(CurrentLanguage) && _languages.ContainsKey(CurrentLanguage)) {
                var local = _languages[CurrentLanguage];
                if (local.ContainsKey(key)) {
                    return local[key];
                }
            }
            // Example: a key missing in the selected language but present in English returns the
            // English text, and a key missing in both comes back unchanged.
            if (_languages.ContainsKey(_default)) {
                var local = _languages[_default];
                if (local.ContainsKey(key)) {
                    return local[key];
                }
            }
            return key;
        }
    }
}
