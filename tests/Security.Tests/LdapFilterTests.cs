/*
 * Checks the LDAP filter and distinguished-name helpers: fixed filters, escaping in
 * account-identifier filters, splitting DNs on unescaped commas and walking up their parents, and
 * building child DNs and group DNs.
 */
using System;
using AldaNex.Enterprise.DirectoryServices;
using AldaNex.Enterprise.Models;
using Xunit;

namespace Security.Tests
{
    public class LdapFilterTests
    {
        [Fact]
        public void QueryFilter_builds_the_deleted_user_and_security_group_filters()
        {
            Assert.Equal("(&(objectClass=user)(sAMAccountName=*)(isDeleted=TRUE))", QueryFilter.DeletedUsers);
            // Three pairs of account type and group type are combined with OR, each pair joined
            // with AND.
            Assert.Equal("(|(&(sAMAccountType=268435456)(groupType=-2147483646))(&(sAMAccountType=268435456)(groupType=-2147483640))(&(sAMAccountType=536870912)(groupType=-2147483644)))",
                QueryFilter.NonSystemSecurityGroups);
        }

        [Fact]
        public void Account_identifier_filter_escapes_values_and_writes_a_guid_as_bytes()
        {
            var guid = new Guid("00112233-4455-6677-8899-aabbccddeeff");
            // The GUID is written in Guid.ToByteArray order, which reverses the first three
            // groups: 00112233 becomes 33 22 11 00, 4455 becomes 55 44 and 6677 becomes 77 66. The
            // last eight bytes stay in their written order, and each byte is escaped as a
            // backslash and two hex digits.
            Assert.Equal(@"(&(objectCategory=person)(objectClass=user)(objectGUID=\33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff))",
                (string)QueryExpression.GetAccountIdentifier(guid.ToString(), UserAccountIdentifierType.ObjectIdentifier));
            // In a(b)\*@x, "(" becomes \28, ")" becomes \29 and the backslash becomes \5c. The
            // asterisk is left as is.
            Assert.Equal(@"(&(objectCategory=person)(objectClass=user)(mail=a\28b\29\5c*@x))",
                (string)QueryExpression.GetAccountIdentifier(@"a(b)\*@x", UserAccountIdentifierType.Email));
            Assert.Equal("(objectClass=*)", (string)QueryComparison.Default);
        }

        [Fact]
        public void DN_walks_up_its_parents_and_keeps_escaped_commas()
        {
            // The escaped comma stays inside the first value, so the DN has four RDNs, not five.
            var dn = new DN(@"CN=Doe\, John,OU=Sales,DC=test,DC=lan");
            Assert.Equal(4, dn.RDNs.Count);
            Assert.Equal(@"Doe\, John", ((RDN)dn.RDNs[0]).Value);
            Assert.Equal("OU=Sales,DC=test,DC=lan", (string)dn.Parent);
            Assert.Equal("DC=lan", (string)dn.Parent.Parent.Parent);
            // The parent of the last RDN is the empty DN.
            Assert.Equal(string.Empty, (string)dn.Parent.Parent.Parent.Parent);
        }

        [Fact]
        public void Child_DNs_leave_the_container_unchanged_and_groups_split_their_DN()
        {
            var container = new DirectoryContainer("OU=Groups,DC=test,DC=lan");
            // CreateChildDN returns a new DN and leaves the container's DN as it was.
            Assert.Equal("CN=Team,OU=Groups,DC=test,DC=lan", (string)container.CreateChildDN(RdnAttributeType.CN, "Team"));
            Assert.Equal("OU=Groups,DC=test,DC=lan", (string)container.DN);

            // CN and OU are read from the distinguished name. Setting CN rebuilds the name, and an
            // empty name throws.
            var group = new ProvisionGroup { DistinguishedName = "CN=Sales Team,OU=Groups,DC=test,DC=lan" };
            Assert.Equal("Sales Team", group.CN);
            Assert.Equal("OU=Groups,DC=test,DC=lan", group.OU);
            group.CN = "Support";
            Assert.Equal("CN=Support,OU=Groups,DC=test,DC=lan", group.DistinguishedName);
            Assert.Throws<ArgumentException>(() => new ProvisionGroup { DistinguishedName = "" });
        }
    }
}
