/*
 * Holds a list of base OUs and a list of groups to provision; the constructor starts both as empty
 * lists so callers can add items without null checks.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using AldaNex.Enterprise.Utils;

namespace AldaNex.Enterprise.Models
{
    public class DirectoryGroupsWriteBack
    {
        public List<string> BaseOUs  { get; set; }

        public List<ProvisionGroup> Groups  { get; set; }

        public DirectoryGroupsWriteBack()
        {
            BaseOUs = new List<string>();
            Groups = new List<ProvisionGroup>();
        }
    }
}
