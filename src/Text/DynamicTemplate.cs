/*
 * Fills a text template in two passes. First each @name@ span is replaced by the localization
 * callback's result, or removed when no callback was given. Then each [name] token is replaced by
 * the matching value from the items dictionary. A value is inserted unchanged, passed to
 * customEncode, or passed to the default encoder, which HTML-encodes only in Html format. Tokens
 * not found in the dictionary become empty.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace Nordetra.Text
{
    public enum DynamicTemplateFormat
    {
        None,
        Html
    }

    public class DynamicTemplate
    {
        private string _templateText;
        private DynamicTemplateFormat _format;
        private Func<string, string> _applyLocalization;
        private static Regex tokenRegex = new Regex(@"\[(?<TemplateName>[^\]]*)\]");
        private static Regex localizationRegex = new Regex(@"\@(?<LocalizationTemplateName>[^\@]*)\@");

        public DynamicTemplate(string templateText, DynamicTemplateFormat format = DynamicTemplateFormat.None, Func<string, string> applyLocalization = null)
        {
            this._templateText = templateText;
            this._format = format;
            this._applyLocalization = applyLocalization;
        }

        public string ApplyTemplate(IDictionary<string, string> items, 
            Func<string, string> customEncode = null, 
            Func<string, bool> isItemCustomEncoded = null, 
            Func<string, bool> isItemNotEncoded = null)
        {
            // The localized text is kept for this call only, so each call localizes the template anew.
            var templateText = localizationRegex.Replace(_templateText, (x) =>
            {
                var localizationTemplateName = x.Groups["LocalizationTemplateName"].Value;

                if (_applyLocalization != null)
                {
                    return _applyLocalization(localizationTemplateName);
                }

                return "";
            });

            // Localization runs first, so localized text that contains [name] tokens is filled in
            // by this pass too.
            return tokenRegex.Replace(templateText, (x) =>
            {
                var templateName = x.Groups["TemplateName"].Value;
                try
                {
                    var value = items[templateName];

                    // The no-encoding check takes precedence, and custom encoding applies only
                    // when both customEncode and isItemCustomEncoded are supplied.
                    if (isItemNotEncoded != null && isItemNotEncoded(templateName))
                    {
                        return value;
                    }

                    if (customEncode != null && isItemCustomEncoded != null && isItemCustomEncoded(templateName))
                    {
                        return customEncode(value);
                    }

                    // With Html format, a template "Hi [name]" and name set to "<b>" gives "Hi
                    // &lt;b&gt;".
                    return this.defaultEncode(value);
                }
                catch (KeyNotFoundException)
                {
                    // A token with no matching key becomes empty text, so "[missing]" disappears
                    // from the output.
                    return "";
                }
            });
        }

        private string defaultEncode(string s)
        {
            switch (this._format)
            {
                case DynamicTemplateFormat.Html:
                    return HttpUtility.HtmlEncode(s);

            }

            // Formats without a case above return the value unencoded.
            return s;
        }
    }
}
