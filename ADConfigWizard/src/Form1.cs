using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ADConfigWizard
{
    /// <summary>
    /// Shows the domains as a tree and saves the checked ones to the connector's settings. The
    /// lists read as the connector reads them (ForestServiceConfiguration.FinalCall): a checked
    /// domain whose Users node is checked is included; a checked domain whose Users node is not is
    /// in both lists, so the connector walks it but syncs none of its users; an unchecked domain is
    /// excluded. The checked groups under the Users nodes are the security groups filter.
    /// </summary>
    public partial class Form1 : Form
    {
        private CFile _file;

        public Form1(string[] args)
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            _file = new CFile(Program.FILENAME, Program.MirrorFileName);
            _file.read();

            var domains = new List<DomainTreeNode>();
            var groups = new List<string>(_file.SecGroups);
            try
            {
                foreach (Domain domain in Forest.GetCurrentForest().Domains)
                {
                    AddDomain(domains, domain.Name);
                    groups.AddRange(FindSecurityGroups(domain));
                }
            }
            catch (Exception)
            {
                // No forest to discover (off a domain, or Mono, whose directory classes throw
                // NotImplementedException): the domains the settings name are shown alone.
            }
            foreach (var name in _file.Include.Concat(_file.Exclude))
                AddDomain(domains, name);
            foreach (var group in groups.Distinct(StringComparer.OrdinalIgnoreCase))
                AddDomain(domains, DomainOf(group)).UsersNode.Nodes.Add(group);

            // The states are set before the nodes join the tree, so AfterCheck does not spread them.
            FromLists(domains, _file);
            treeDomains.Nodes.AddRange(domains.ToArray());
            treeDomains.ExpandAll();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            ToLists(treeDomains.Nodes.OfType<DomainTreeNode>(), _file);
            _file.save();
            MessageBox.Show("Saved to:\n" + string.Join("\n", new[] { _file.FileName }.Concat(_file.MirrorFiles)), Text);

            // The connector reads these settings when it starts.
            ServiceController adc = null;
            try
            {
                adc = Program.ADC;
            }
            catch (Exception)
            {
                // No service control here: the connector is restarted by hand.
            }
            if (adc != null && adc.Status == ServiceControllerStatus.Running
                && MessageBox.Show("Restart the connector service so that it uses the new settings?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                adc.Stop();
                adc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                adc.Start();
            }
        }

        private void treeDomains_AfterCheck(object sender, TreeViewEventArgs e)
        {
            var domain = e.Node as DomainTreeNode;
            if (domain == null)
            {
                // A checked Users node needs its domain; the groups hold for every domain's users.
                var owner = e.Node.Parent as DomainTreeNode;
                if (e.Node.Checked && owner != null && !owner.Checked)
                    owner.Checked = true;
            }
            else if (domain.Checked)
            {
                // The connector walks a forest only when its root domain is wanted, so the domains
                // above a checked one are checked too.
                if (domain.ParentDomainNode != null && !domain.ParentDomainNode.Checked)
                    domain.ParentDomainNode.Checked = true;
            }
            else
            {
                if (domain.IncludeDomainMembers)
                    domain.IncludeDomainMembers = false;
                foreach (var sub in domain.SubDomains ?? new List<TreeNode>())
                    sub.Checked = false;
            }
        }

        /// <summary>
        /// Draws each node's text, after the icon of a node that has one (the Users nodes).
        /// </summary>
        private void treeDomains_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            var bounds = e.Bounds;
            var icon = (e.Node as CustomIconTreeNode)?.Icon;
            if (icon != null)
            {
                e.Graphics.DrawImage(icon, bounds.X, bounds.Y + (bounds.Height - icon.Height) / 2);
                bounds.X += icon.Width;
            }
            bool selected = (e.State & TreeNodeStates.Selected) != 0;
            if (selected)
                e.Graphics.FillRectangle(SystemBrushes.Highlight, bounds);
            TextRenderer.DrawText(e.Graphics, e.Node.Text, e.Node.NodeFont ?? treeDomains.Font, bounds.Location, selected ? SystemColors.HighlightText : treeDomains.ForeColor);
        }

        /// <summary>
        /// Returns the domain's node, adding it under the domain whose name ends its own
        /// (sub.corp.local under corp.local) and moving under it the nodes that belong there.
        /// </summary>
        internal static DomainTreeNode AddDomain(List<DomainTreeNode> roots, string name)
        {
            var all = AllDomains(roots).ToList();
            var node = all.FirstOrDefault(d => d.Text.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (node != null)
                return node;

            node = new DomainTreeNode(name);
            var parent = all.Where(d => IsUnder(name, d.Text)).OrderByDescending(d => d.Text.Length).FirstOrDefault();
            var siblings = parent == null ? roots.ToList() : (parent.SubDomains ?? new List<TreeNode>()).Cast<DomainTreeNode>().ToList();
            foreach (var sibling in siblings.Where(d => IsUnder(d.Text, name)))
            {
                if (parent == null)
                    roots.Remove(sibling);
                else
                    parent.RemoveSubDomain(sibling);
                node.AddSubDomain(sibling);
            }
            if (parent == null)
                roots.Add(node);
            else
                parent.AddSubDomain(node);
            return node;
        }

        internal static IEnumerable<DomainTreeNode> AllDomains(IEnumerable<DomainTreeNode> domains)
        {
            return domains.SelectMany(d => new[] { d }.Concat(AllDomains((d.SubDomains ?? new List<TreeNode>()).Cast<DomainTreeNode>())));
        }

        /// <summary>
        /// Sets the check states from the lists as the connector reads them: a domain neither list
        /// names is synced only while the include list is empty.
        /// </summary>
        internal static void FromLists(IEnumerable<DomainTreeNode> domains, CFile file)
        {
            foreach (var domain in AllDomains(domains))
            {
                bool included = Contains(file.Include, domain.Text);
                bool excluded = Contains(file.Exclude, domain.Text);
                domain.Checked = included || (file.Include.Count == 0 && !excluded);
                domain.IncludeDomainMembers = domain.Checked && !excluded;
                foreach (TreeNode group in domain.UsersNode.Nodes)
                    group.Checked = Contains(file.SecGroups, group.Text);
            }
        }

        internal static void ToLists(IEnumerable<DomainTreeNode> domains, CFile file)
        {
            file.Include.Clear();
            file.Exclude.Clear();
            file.SecGroups.Clear();
            foreach (var domain in AllDomains(domains))
            {
                if (domain.Checked)
                    file.Include.Add(domain.Text);
                if (!domain.Checked || !domain.IncludeDomainMembers)
                    file.Exclude.Add(domain.Text);
                file.SecGroups.AddRange(domain.UsersNode.Nodes.Cast<TreeNode>().Where(g => g.Checked).Select(g => g.Text));
            }
        }

        private static bool Contains(List<string> list, string name)
        {
            return list.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsUnder(string name, string parent)
        {
            return name.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The domain of a distinguished name, from its DC parts.
        /// </summary>
        private static string DomainOf(string dn)
        {
            return string.Join(".", dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));
        }

        private static List<string> FindSecurityGroups(Domain domain)
        {
            using (var searcher = new DirectorySearcher(domain.GetDirectoryEntry(), "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648))", new[] { "distinguishedName" }) { PageSize = 1000 })
            using (var results = searcher.FindAll())
            {
                return results.Cast<SearchResult>().Select(r => (string)r.Properties["distinguishedName"][0]).ToList();
            }
        }
    }
}
