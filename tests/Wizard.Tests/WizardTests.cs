/*
 * Tests the config wizard's CFile and Form1's static tree helpers. CFile reads and saves the
 * include, exclude and security group lists, writing to a main config and, when given, a mirror.
 * The helpers turn domain tree check states into those lists and back. Each test gets its own
 * temporary folder holding two copies of the Console.exe.config from the test output folder, and
 * Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ADConfigWizard;
using Xunit;

namespace Wizard.Tests
{
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// A new guid folder per test instance, since xUnit builds one instance for each test.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid())).FullName;
        private readonly string _main;
        private readonly string _mirror;

        public WizardTests()
        {
            _main = Path.Combine(_dir, "ConnectorService.exe.config");
            _mirror = Path.Combine(_dir, "Console.exe.config");
            // The relative path resolves against the working directory, which must be the test
            // output folder.
            File.Copy("Console.exe.config", _main);
            File.Copy("Console.exe.config", _mirror);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SaveWritesTheListsToTheFileAndItsMirrorAndReplacesTheOldOnes()
        {
            var first = new CFile(_main, _mirror);
            first.read();
            first.Include.Add("old.lan");
            first.save();

            var second = new CFile(_main, _mirror);
            second.read();
            // The re-read shows that the first save wrote the list.
            Assert.Equal(new[] { "old.lan" }, second.Include);
            second.Include = new List<string> { "corp.lan", "child.corp.lan" };
            second.Exclude = new List<string> { "old.lan" };
            second.SecGroups = new List<string> { "CN=Sales,DC=corp,DC=lan" };
            second.save();

            foreach (var path in new[] { _main, _mirror })
            {
                // Each file is opened on its own, so the mirror must hold the lists as well as the
                // main file.
                var back = new CFile(path);
                back.read();
                Assert.Equal(new[] { "corp.lan", "child.corp.lan" }, back.Include);
                Assert.Equal(new[] { "old.lan" }, back.Exclude);
                Assert.Equal(new[] { "CN=Sales,DC=corp,DC=lan" }, back.SecGroups);
                // The other settings stay.
                Assert.Contains("<value>http://127.0.0.1:18080/</value>", File.ReadAllText(path));
            }
        }

        [Fact]
        public void CheckStatesMapToTheListsAndBack()
        {
            var roots = new List<DomainTreeNode>();
            // The child comes first and moves under its parent when that arrives.
            var child = Form1.AddDomain(roots, "child.corp.lan");
            // Adding the parent after the child must move the child under it, as the Same check
            // below confirms.
            var corp = Form1.AddDomain(roots, "corp.lan");
            Form1.AddDomain(roots, "other.lan");
            // corp.lan is synced with its members, while child.corp.lan is checked without them.
            corp.Checked = corp.IncludeDomainMembers = true;
            child.Checked = true;
            // Only the checked group should reach SecGroups.
            corp.UsersNode.Nodes.Add("CN=Sales,DC=corp,DC=lan").Checked = true;
            corp.UsersNode.Nodes.Add("CN=Staff,DC=corp,DC=lan");
            Assert.Same(corp, child.ParentDomainNode);

            var file = new CFile(_main);
            // The expected lists: corp.lan goes to Include only. child.corp.lan, checked without
            // members, goes to both lists. other.lan, unchecked, goes to Exclude.
            Form1.ToLists(roots, file);
            Assert.Equal(new[] { "corp.lan", "child.corp.lan" }, file.Include);
            Assert.Equal(new[] { "child.corp.lan", "other.lan" }, file.Exclude);
            Assert.Equal(new[] { "CN=Sales,DC=corp,DC=lan" }, file.SecGroups);

            var again = new List<DomainTreeNode>();
            foreach (var name in new[] { "other.lan", "corp.lan", "child.corp.lan", "new.lan" })
                Form1.AddDomain(again, name);
            // The expected string lists corp.lan once, so calling AddDomain again with a known
            // name must return the existing node.
            Form1.AddDomain(again, "corp.lan").UsersNode.Nodes.AddRange(new[] { new TreeNode("CN=Sales,DC=corp,DC=lan"), new TreeNode("CN=Staff,DC=corp,DC=lan") });
            Form1.FromLists(again, file);
            // Traced from the lists: corp.lan is in Include and not in Exclude, so it gets +u.
            // child.corp.lan is in both, so it is checked without members. new.lan is in neither,
            // so it stays unchecked while Include is non-empty.
            Assert.Equal("other.lan- corp.lan+u CN=Sales,DC=corp,DC=lan+ CN=Staff,DC=corp,DC=lan- child.corp.lan+ new.lan-", States(again));

            // With no include list, a domain that neither list names is synced.
            file.Include.Clear();
            Form1.FromLists(again, file);
            // With Include empty, corp.lan and new.lan are in neither list, so both get +u.
            // child.corp.lan is in Exclude, so it becomes unchecked.
            Assert.Equal("other.lan- corp.lan+u CN=Sales,DC=corp,DC=lan+ CN=Staff,DC=corp,DC=lan- child.corp.lan- new.lan+u", States(again));
        }

        private static string States(List<DomainTreeNode> roots)
        {
            // Each domain becomes its name plus + or -, then u when members are included, followed
            // by its groups with + or -, all joined by spaces in AllDomains order.
            return string.Join(" ", Form1.AllDomains(roots).SelectMany(d =>
                new[] { d.Text + (d.Checked ? "+" : "-") + (d.IncludeDomainMembers ? "u" : "") }
                .Concat(d.UsersNode.Nodes.Cast<TreeNode>().Select(g => g.Text + (g.Checked ? "+" : "-")))));
        }
    }
}
