/*
 * Describes the host for XML output. GetServerInfo fills in the operating system and CLR version
 * strings of the running process from Environment and asks DotNetFrameworkFinder for the .NET
 * Framework release key.
 */
using System;
using System.Xml.Serialization;
using AldaNex.Enterprise.Win32;

namespace AldaNex.Enterprise.Models.Health
{
    public class ServerInfo
    {
        [XmlElement(ElementName = "dotNetReleaseKey")]
        public Int32 DotNetReleaseKey { get; set; }

        [XmlElement(ElementName = "osVersion")]
        public string OSVersion { get; set; }

        [XmlElement(ElementName = "clrVersion")]
        public string ClrVersion { get; set; }

        public static ServerInfo GetServerInfo()
        {
            return new ServerInfo() {
                OSVersion = Environment.OSVersion.ToString(),
                ClrVersion = Environment.Version.ToString(),
                DotNetReleaseKey = DotNetFrameworkFinder.GetReleaseKey(),
            };
        }
    }
}
