/*
 * Describes a binder type, read from JSON, with a template name and description texts per
 * language. Only members marked JsonProperty are serialized, so the cached Description is not.
 * GetDescription picks the text for a language, and Description and ToString give it for the
 * current culture.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace EasyBinder
{
    [JsonObject(MemberSerialization.OptIn)]
    public class LegalBinderType
    {
        private string _description;

        [JsonProperty]
        public List<BinderTypeDescription> Descriptions { get; set; }

        public string Description
        {
            get
            {
                // Computed on first read for the current culture and then cached, so later culture
                // changes or edits to Descriptions are not reflected. Assigning null makes the
                // next read compute it again.
                if (_description == null)
                {
                    _description = GetDescription(null);
                }
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        [JsonProperty]
        public string TemplateName { get; set; }

        public string GetDescription(string lang = null)
        {
            if (lang == null)
            {
                // Language is compared with ==, which is case-sensitive, so stored codes must be
                // lower case to match, e.g. "de".
                lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            }
            string text = "";
            if (Descriptions != null)
            {
                // Fallback order is an exact language match, then the first entry, then "Unknown"
                // for an empty list. A null list gives "".
                BinderTypeDescription description = Descriptions.Find(d => d.Language == lang);
                if (description == null)
                {
                    if (Descriptions.Count > 0)
                    {
                        description = Descriptions[0];
                    }
                    else
                    {
                        description = new BinderTypeDescription { Text = "Unknown" };
                    }
                }
                text = description.Text;
            }
            return text;
        }

        public override string ToString()
        {
            return GetDescription(null);
        }

        public class BinderTypeDescription
        {
            [JsonProperty]
            public string Language { get; set; }

            [JsonProperty]
            public string Text { get; set; }
        }
    }
}
