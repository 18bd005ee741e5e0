/*
 * Loads the list of specially formatted directory attributes once, from the
 * SpecialDirectoryAttributes entry of the connector's application settings, and exposes it as a
 * static instance. GetDetails renders that list as a readable summary. The static Validate checks
 * each entry with DirectoryAttributeFormatValidator and returns the summary when all pass. It
 * throws FormatException at the first entry that fails. When the settings section or entry is
 * absent, the static instance stays null and Validate returns "None".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using log4net;

using DSAttributes = System.DirectoryServices.Protocols.DirectoryAttribute;
using DSAttCol = System.DirectoryServices.Protocols.DirectoryAttributeCollection;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Models
{
    public class DirectoryAttributeFormatCollection
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(DirectoryAttributeFormatCollection));

        /// <summary>
        /// Set only by the static constructor; null when no configuration was found.
        /// </summary>
        public static DirectoryAttributeFormatCollection ConfigSpecialDirectoryAttributes { get; }

        [XmlElement("DirectoryAttributeFormat")]
        public List<DirectoryAttributeFormat> DirectoryAttributeFormats { get; set; }

        /// <summary>
        /// Runs once, before the type is first used; the setting's inner XML is the serialized
        /// collection, so malformed XML or a bad Syntax, Format or FormatKind value surfaces as a
        /// TypeInitializationException on first access.
        /// </summary>
        static DirectoryAttributeFormatCollection()
        {
            ClientSettingsSection config = ConfigurationManager.GetSection("applicationSettings/AldaNex.Enterprise.Connector.Properties.Settings") as ClientSettingsSection;
            if (config != null)
            {
                SettingElement settingElement = config.Settings.Get("SpecialDirectoryAttributes");
                if (settingElement != null)
                {
                    ConfigSpecialDirectoryAttributes = Serialization.DeSerializeFromXml<DirectoryAttributeFormatCollection>(settingElement.Value.ValueXml.InnerXml);
                }
            }
        }


        public string GetDetails()
        {
            StringBuilder sb = new StringBuilder("Directory attributes supported in addition to string/number: ");
            // A null or empty list yields the header followed by "None".
            if (DirectoryAttributeFormats?.Count > 0)
            {
                foreach (var daf in this.DirectoryAttributeFormats)
                {
                    sb.AppendFormat("\r\n\t Directory attribute Name: {0},  Syntax: {1} => {2},  Format: {3} => {4}", daf.Name, daf.Syntax, daf.DirectorySyntax, daf.Format, daf.OutputFormat);
                    if (daf.OutputFormatKind != DirectoryAttributeValueFormatKind.None)
                    {
                        // The label is prefixed with the output format, so for DateTime output it
                        // reads "DateTimeKind: <configured text> => <parsed enum>".
                        sb.AppendFormat(", {2}Kind: {0} => {1}", daf.FormatKind, daf.OutputFormatKind, daf.OutputFormat);
                    }
                    if (!string.IsNullOrWhiteSpace(daf.FormatStyle))
                    {
                        sb.AppendFormat(", FormatStyle: {0}", daf.FormatStyle);
                    }
                }
            }
            else
            {
                sb.Append("None");
            }
            return sb.ToString();
        }

        public static string Validate()
        {
            if (DirectoryAttributeFormatCollection.ConfigSpecialDirectoryAttributes != null)
            {
                // The summary is built before validation so it can be returned once every entry
                // passes.
                string details = DirectoryAttributeFormatCollection.ConfigSpecialDirectoryAttributes.GetDetails();
                foreach (DirectoryAttributeFormat attribute in DirectoryAttributeFormatCollection.ConfigSpecialDirectoryAttributes.DirectoryAttributeFormats)
                {
                    try
                    {
                        if (DirectoryAttributeFormatValidator.IsValid(attribute))
                        {
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A validator exception is logged and then treated like an invalid result,
                        // falling through to the FormatException below.
                        logger.Error(string.Format("An error occured while validating SpecialDirectoryAttributes Formaters\r\n{0}", ex));
                    }
                    throw new FormatException(string.Format("SpecialDirectoryAttributes FormatStyle:[{0}] is not correct for attribute: [{1}].", attribute.FormatStyle, attribute.Name));
                }
                return details;
            }
            return "None";
        }
    }
}
