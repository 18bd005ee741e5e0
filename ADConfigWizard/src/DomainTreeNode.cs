/*
 * Builds one tree node per domain, whose first child is a Users node added in the constructor and
 * whose later children are sub-domain nodes. The Users node's check state stands for whether the
 * domain's members are included. SubDomains and ParentDomainNode walk the tree while skipping the
 * Users child.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ADConfigWizard
{
    public class DomainTreeNode : TreeNode
    {
        public static readonly string USERS_DISPLAY_NAME = "Users";

        public readonly CustomIconTreeNode UsersNode = new CustomIconTreeNode(USERS_DISPLAY_NAME);
        
        public DomainTreeNode(string domainName)
        {
            Text = domainName;
            UsersNode.Icon = Properties.Resources.UsersIcon;
            Nodes.Add(UsersNode);
        }

        public void AddSubDomain(DomainTreeNode subDomain)
        {
            Nodes.Add(subDomain);
        }

        public void RemoveSubDomain(DomainTreeNode subDomain)
        {
            Nodes.Remove(subDomain);
        }

        public List<TreeNode> SubDomains
        {
            get
            {
                // Every child except UsersNode counts as a sub-domain, so a domain with only Users
                // under it gives an empty list, and null is returned instead.
                List<TreeNode> subDomains = new List<TreeNode> (Nodes.Cast<TreeNode>().Where(node => node != UsersNode));
                return subDomains.Count > 0 ? subDomains : null;
            }
        }

        public bool IncludeDomainMembers
        {
            get
            {
                return UsersNode.Checked;
            }

            set
            {
                UsersNode.Checked = value;
            }
        }

        public DomainTreeNode ParentDomainNode
        {
             get
            {
                // A parent that is not a domain node, or no parent at all, gives null.
                return (Parent != null && Parent is DomainTreeNode) ? Parent as DomainTreeNode : null;
            }
        }
    }
}
