using System;
using System.Globalization;

namespace AldaNex.Enterprise.Models
{
    /// <summary>
    /// Checks the FormatStyle of a configured attribute: a DateTime output needs a style that
    /// formats a date; other outputs do not use it.
    /// </summary>
    public static class DirectoryAttributeFormatValidator
    {
        public static bool IsValid(DirectoryAttributeFormat attribute)
        {
            if (attribute.OutputFormat != DirectoryAttributeValueFormat.DateTime)
                return true;

            if (string.IsNullOrWhiteSpace(attribute.FormatStyle))
                return false;

            // An invalid custom format throws FormatException here.
            return !string.IsNullOrEmpty(DateTime.UtcNow.ToString(attribute.FormatStyle, CultureInfo.InvariantCulture));
        }
    }
}
