using System.Xml;

namespace AldaNex.Enterprise.Extensions
{
    public static class XmlExtensions
    {
        /// <summary>The node's text, or the default when the node is missing or its text is empty.</summary>
        public static string GetNonEmptyInnerTextOrDefault(this XmlNode node, string defaultValue)
        {
            return node == null || string.IsNullOrEmpty(node.InnerText) ? defaultValue : node.InnerText;
        }

        /// <summary>The node's text read as a bool, or the default when it is missing, empty or not a bool.</summary>
        public static bool GetNonEmptyInnerTextOrDefault(this XmlNode node, bool defaultValue)
        {
            bool value;
            return bool.TryParse(node.GetNonEmptyInnerTextOrDefault(string.Empty), out value) ? value : defaultValue;
        }

        /// <summary>The value of an attribute (or the text of an element), or the default when missing or empty.</summary>
        public static string GetNonEmptyValueOrDefault(this XmlNode node, string defaultValue)
        {
            return node.GetNonEmptyInnerTextOrDefault(defaultValue);
        }
    }
}
