/*
 * Loads a main application config file and any number of mirror config files, then reads and
 * writes three string-list settings in one named applicationSettings section. The constructor
 * opens every file through InitSection. read() fills the public lists from the main file only,
 * adding to whatever they already hold. save() rebuilds the three settings from those lists, first
 * in the main file and then in each mirror whose config and section both loaded, so the mirrors
 * end up with the main file's values. Mirrors that fail to open are skipped without notice.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ADConfigWizard
{
    internal class CFile
    {
        /// <summary>
        /// Setting names shared by read and save; a setting is found, removed and re-added under
        /// the same name.
        /// </summary>
        private const string NAME_INC = "IncludeDomains";
        private const string NAME_EXC = "ExcludeDomains";
        private const string NAME_SEC = "SecurityGroupsFilter";

        private Configuration _config;
        private ClientSettingsSection _section;
        /// <summary>
        /// Keyed by mirror path and created only when at least one non-null mirror path is passed,
        /// so both maps stay null otherwise; save checks for that.
        /// </summary>
        private Dictionary<string, Configuration> _mirrorConfigs;
        private Dictionary<string, ClientSettingsSection> _mirrorSections;

        public List<string> Include { get; set; }
        public List<string> Exclude { get; set; }
        public List<string> SecGroups { get; set; }
        public String FileName { get; set; }
        public List<String> MirrorFiles { get; private set; }

        //-------------------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------------------
        public CFile(String filename, params string[] mirrorFiles)
        {
            FileName = filename;
            Include = new List<String>();
            Exclude = new List<String>();
            SecGroups = new List<String>();
            MirrorFiles = new List<String>();
            if (mirrorFiles != null)
            {
                if (mirrorFiles.Where(item => item != null).Count() > 0)
                {
                    // All entries are added, nulls included; a null path then fails inside the
                    // per-file catch in InitSection and is skipped.
                    MirrorFiles.AddRange(mirrorFiles);
                    _mirrorConfigs = new Dictionary<string, Configuration>();
                    _mirrorSections = new Dictionary<string, ClientSettingsSection>();
                }
            }

            InitSection();
        }

        //-------------------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------------------
        private void InitSection()
        {
            var configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = FileName;
            // ConfigurationUserLevel.None opens the mapped file itself, with no per-user settings
            // layered over it.
            _config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

            // The as cast gives null if the section is absent or of another type; read and save
            // then dereference it directly.
            _section = _config.GetSection(@"applicationSettings/AldaNex.Enterprise.Connector.Properties.Settings") as ClientSettingsSection;

            try
            {
                MirrorFiles.ForEach(mirrorFile =>
                {
                    // Each mirror gets its own try, so one bad file does not stop the rest. A
                    // duplicate path throws on the second Add and is skipped, leaving the first
                    // entry in place.
                    try
                    {
                        var mirrorConfigMap = new ExeConfigurationFileMap();
                        mirrorConfigMap.ExeConfigFilename = mirrorFile;
                        _mirrorConfigs.Add(mirrorFile, ConfigurationManager.OpenMappedExeConfiguration(mirrorConfigMap, ConfigurationUserLevel.None));
                        _mirrorSections.Add(mirrorFile, _mirrorConfigs[mirrorFile].GetSection(@"applicationSettings/AldaNex.Enterprise.Connector.Properties.Settings") as ClientSettingsSection);
                    }
                    catch
                    {
                        //bad xml?
                    }
                });
            }
            catch
            {
                //probably invalid path.
            }
        }

        //-------------------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------------------
        /// <summary>
        /// Save to file
        /// </summary>
        public void save()
        {
            //save to actual configuration
            save(_config, _section);

            //save to all mirrors
            if (_mirrorSections != null)
            {
                // Walks the section map rather than the config map: a mirror whose config opened
                // but whose section lookup failed has no entry here and is not saved.
                foreach (var mirrorSection in _mirrorSections)
                {
                    if (_mirrorConfigs.ContainsKey(mirrorSection.Key))
                    {
                        var mirrorConfig = _mirrorConfigs[mirrorSection.Key];
                        // A mirror without the settings section has a null value here and is left
                        // untouched.
                        if (mirrorConfig != null && mirrorSection.Value != null)
                            save(mirrorConfig, mirrorSection.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the three settings wholesale with the current lists, then writes only modified
        /// parts back to this config's file.
        /// </summary>
        public void save(Configuration config, ClientSettingsSection section)
        {
            var incProp = section.Settings.Get(NAME_INC);
            var excProp = section.Settings.Get(NAME_EXC);
            var secProp = section.Settings.Get(NAME_SEC);

            // Existing entries are removed first, so each setting is rebuilt from the lists rather
            // than merged with the old value.
            RemoveSection(incProp, section);
            RemoveSection(excProp, section);
            RemoveSection(secProp, section);

            // A List<string> serializes to the same ArrayOfString root that read's string[]
            // serializer expects. For example, ["a","b"] becomes an ArrayOfString holding two
            // string elements, a and b.
            var listXml = new XmlSerializer(typeof(List<string>));
            writeValues(listXml, Include, NAME_INC, section);
            writeValues(listXml, Exclude, NAME_EXC, section);
            writeValues(listXml, SecGroups, NAME_SEC, section);

            config.Save(ConfigurationSaveMode.Modified);
        }

        //-------------------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------------------
        public void read()
        {
            var incProp = _section.Settings.Get(NAME_INC);
            var excProp = _section.Settings.Get(NAME_EXC);
            var secProp = _section.Settings.Get(NAME_SEC);

            // Missing settings are skipped, so their lists keep their current contents.
            var listXml = new XmlSerializer(typeof(string[]));
            if (incProp != null)
                Include.AddRange(readValue(listXml, incProp));
            if (excProp != null)
                Exclude.AddRange(readValue(listXml, excProp));
            if (secProp != null)
                SecGroups.AddRange(readValue(listXml, secProp));
        }

        /// <summary>
        /// Helper function to serialize a list of values into a setting
        /// of the config XML.
        /// </summary>
        /// <param name="xs"></param>
        /// <param name="list"></param>
        /// <param name="nodeName"></param>
        /// <param name="section"></param>
        private void writeValues(XmlSerializer xs, List<String> list, String nodeName, ClientSettingsSection section)
        {
            using (StringWriter sw = new StringWriter())
            {
                // The output becomes the inner XML of a value element, where an XML declaration
                // would not be valid.
                using (XmlWriter xw = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    xs.Serialize(xw, list);

                    var domainSetting = new SettingElement(nodeName, SettingsSerializeAs.Xml);

                    // The setting's value is a value element wrapping the serialized array.
                    // Setting XmlResolver to null stops any external references from being
                    // resolved.
                    var xElem = new XmlDocument { XmlResolver = null }.CreateElement("value");
                    xElem.InnerXml = sw.ToString();
                    domainSetting.Value.ValueXml = xElem;

                    section.Settings.Add(domainSetting);
                }
            }
        }

        /// <summary>
        /// Parses the ArrayOfString inside the setting's value element. Any failure gives an empty
        /// array, so read adds nothing for that setting.
        /// </summary>
        private string[] readValue(XmlSerializer xs, SettingElement element)
        {
            try
            {
                using (XmlReader xr = XmlReader.Create(new StringReader(element.Value.ValueXml.InnerXml)))
                {
                    string[] values = (string[])xs.Deserialize(xr);
                    return values;
                }
            }
            catch
            {
                //parsing error? bad xml?
                return new string[] { };
            }
        }

        /// <summary>
        /// Remove setting from section
        /// </summary>
        /// <param name="setEle"></param>
        private void RemoveSection(SettingElement setEle, ClientSettingsSection section)
        {
            // A null element means the setting was not present, so there is nothing to remove.
            if (setEle != null)
            {
                section.Settings.Remove(setEle);
            }
        }
    }
}
