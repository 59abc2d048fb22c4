/*
 * Looks up a device's display text by key and replaces ${name} placeholders with values from a
 * template model. When no text is configured, it uses a supplied fallback format string instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JallaBex.Support;

namespace JallaBex.Device.API
{
    public class DeviceDisplayTextRenderer
    {
        private readonly List<DeviceDisplayTextDto> displayTexts;

        public DeviceDisplayTextRenderer(List<DeviceDisplayTextDto> displayTexts)
        {
            this.displayTexts = displayTexts;
        }

        public string GetDisplayText(DeviceDisplayTextKey key, string fallback, TemplateModel model = null)
        {
            // SingleOrDefault throws if two texts share a key and yields null if none matches. A
            // text whose Value is null is handled like a missing one.
            var deviceDisplayText = displayTexts.SingleOrDefault(displayText => displayText.Key == key);
            var displayText = deviceDisplayText == null ? null : deviceDisplayText.Value; // when there is no dto, return null

            if (displayText == null)
            {
                // The fallback is a composite format string. With a model, the model's values fill
                // {0}, {1} and so on in their enumeration order. Without a model, the fallback is
                // returned unformatted.
                if (model == null)
                {
                    // old versions...
                    return fallback;
                }
                // when there is no dto, return fallback format
                return String.Format(fallback, model.Values.ToArray());
            }

            if (model != null)
            {
                foreach (var pair in model)
                {
                    // Null model values become empty strings, so "Hi ${name}" with name = null
                    // renders "Hi ".
                    var value = pair.Value?.ToString() ?? "";
                    displayText = displayText.Replace("${" + pair.Key + "}", value);
                }
            }

            // Any leftover placeholder made of letters and dots raises a FormatException, and the
            // message names the first one found.
            var result = Regex.Match(displayText, @"\$\{([A-Za-z\.]+)\}");
            if(result.Success)
            {
                throw new FormatException("The following placeholders were missing in the model [" + string.Join(", ", result.Groups.Cast<Capture>().Skip(1).Select(c => c.Value)) + "]");
            }

            return displayText;
        }
    }
}
