// Stand-in for Windows' System.DirectoryServices.ActiveDirectory (schema), written from this project's
// call sites, working over LDAP: classSchema and attributeSchema objects of the schema partition.
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum ActiveDirectorySyntax
    {
        CaseExactString = 0,
        CaseIgnoreString = 1,
        NumericString = 2,
        DirectoryString = 3,
        OctetString = 4,
        SecurityDescriptor = 5,
        Int = 6,
        Int64 = 7,
        Bool = 8,
        Oid = 9,
        GeneralizedTime = 10,
        UtcTime = 11,
        DN = 12,
        DNWithBinary = 13,
        DNWithString = 14,
        Enumeration = 15,
        IA5String = 16,
        PrintableString = 17,
        Sid = 18,
        AccessPointDN = 19,
        ORName = 20,
        PresentationAddress = 21,
        ReplicaLink = 22
    }

    public class ActiveDirectorySchema : IDisposable
    {
        internal readonly string DistinguishedName;

        internal ActiveDirectorySchema(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        /// <summary>The class whose lDAPDisplayName is ldapDisplayName.</summary>
        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            // This stub has no check on ldapDisplayName, unlike .NET's FindClass, which throws
            // ArgumentNullException for null and ArgumentException for an empty name; the LDAP
            // connection is opened for this one lookup and closed again.
            using (var connection = Ldap.Connect())
                return new ActiveDirectorySchemaClass(this, Ldap.String(ReadClass(connection, ldapDisplayName), "lDAPDisplayName"));
        }

        internal SearchResultEntry ReadClass(LdapConnection connection, string ldapDisplayName)
        {
            var found = Ldap.Search(connection, DistinguishedName, SearchScope.OneLevel,
                "(&(objectClass=classSchema)(lDAPDisplayName=" + Ldap.Escape(ldapDisplayName) + "))",
                "lDAPDisplayName", "subClassOf", "auxiliaryClass", "systemAuxiliaryClass", "mustContain", "systemMustContain",
                "mayContain", "systemMayContain", "possSuperiors", "systemPossSuperiors");
            // A class that is not in the schema throws InvalidOperationException in this stub,
            // unlike .NET, where FindClass throws ActiveDirectoryObjectNotFoundException; Load
            // reaches the same throw when an auxiliary or parent class cannot be read.
            if (found.Count == 0)
                throw new InvalidOperationException("The schema has no class " + ldapDisplayName + ".");
            return found[0];
        }

        /// <summary>
        /// Dispose is empty in this stub, unlike .NET's ActiveDirectorySchema, which frees the
        /// directory objects it holds; here no connection outlives the call that opened it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A schema class. Its properties and possible superiors are read on first use: the mandatory and
    /// optional properties are those of the class, of its subClassOf chain up to top, and of the
    /// auxiliary classes of each of these; the possible superiors are those of the class and its chain.
    /// </summary>
    public class ActiveDirectorySchemaClass : IDisposable
    {
        private readonly ActiveDirectorySchema _schema;
        private ActiveDirectorySchemaPropertyCollection _mandatory, _optional;
        private ActiveDirectorySchemaClassCollection _superiors;

        internal ActiveDirectorySchemaClass(ActiveDirectorySchema schema, string name)
        {
            _schema = schema;
            Name = name;
        }

        public string Name { get; private set; }

        public ActiveDirectorySchemaPropertyCollection MandatoryProperties
        {
            get { Load(); return _mandatory; }
        }

        public ActiveDirectorySchemaPropertyCollection OptionalProperties
        {
            get { Load(); return _optional; }
        }

        public ActiveDirectorySchemaClassCollection PossibleSuperiors
        {
            get { Load(); return _superiors; }
        }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
        }

        private void Load()
        {
            if (_superiors != null)
                return;
            var must = new List<string>();
            var may = new List<string>();
            var superiors = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var todo = new Queue<KeyValuePair<string, bool>>();   // class name, whether it is in the subClassOf chain
            todo.Enqueue(new KeyValuePair<string, bool>(Name, true));
            using (var connection = Ldap.Connect())
            {
                while (todo.Count > 0)
                {
                    var next = todo.Dequeue();
                    if (!seen.Add(next.Key))
                        continue;
                    var cls = _schema.ReadClass(connection, next.Key);
                    must.AddRange(Ldap.Strings(cls, "mustContain").Concat(Ldap.Strings(cls, "systemMustContain")));
                    may.AddRange(Ldap.Strings(cls, "mayContain").Concat(Ldap.Strings(cls, "systemMayContain")));
                    if (next.Value)
                        superiors.AddRange(Ldap.Strings(cls, "possSuperiors").Concat(Ldap.Strings(cls, "systemPossSuperiors")));
                    foreach (var auxiliary in Ldap.Strings(cls, "auxiliaryClass").Concat(Ldap.Strings(cls, "systemAuxiliaryClass")))
                        todo.Enqueue(new KeyValuePair<string, bool>(auxiliary, false));
                    var parent = Ldap.String(cls, "subClassOf");
                    if (parent != null)
                        todo.Enqueue(new KeyValuePair<string, bool>(parent, next.Value));
                }
                _mandatory = ReadProperties(connection, must);
                _optional = ReadProperties(connection, may);
            }
            _superiors = new ActiveDirectorySchemaClassCollection();
            foreach (var superior in superiors.Distinct(StringComparer.OrdinalIgnoreCase))
                _superiors.Add(new ActiveDirectorySchemaClass(_schema, superior));
        }

        private ActiveDirectorySchemaPropertyCollection ReadProperties(LdapConnection connection, List<string> names)
        {
            var distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var found = new Dictionary<string, ActiveDirectorySchemaProperty>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < distinct.Count; i += 50)
            {
                var filter = "(&(objectClass=attributeSchema)(|" + string.Concat(distinct.Skip(i).Take(50).Select(n => "(lDAPDisplayName=" + Ldap.Escape(n) + ")")) + "))";
                foreach (SearchResultEntry attribute in Ldap.Search(connection, _schema.DistinguishedName, SearchScope.OneLevel, filter,
                    "lDAPDisplayName", "isSingleValued", "isDefunct", "linkID", "attributeSyntax", "oMSyntax", "oMObjectClass", "schemaIDGUID"))
                    found[Ldap.String(attribute, "lDAPDisplayName")] = new ActiveDirectorySchemaProperty(attribute);
            }
            var properties = new ActiveDirectorySchemaPropertyCollection();
            foreach (var name in distinct)
            {
                ActiveDirectorySchemaProperty property;
                if (found.TryGetValue(name, out property))
                    properties.Add(property);
            }
            return properties;
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(SearchResultEntry attributeSchema)
        {
            Name = Ldap.String(attributeSchema, "lDAPDisplayName");
            IsSingleValued = "TRUE".Equals(Ldap.String(attributeSchema, "isSingleValued"), StringComparison.OrdinalIgnoreCase);
            IsDefunct = "TRUE".Equals(Ldap.String(attributeSchema, "isDefunct"), StringComparison.OrdinalIgnoreCase);
            var linkId = Ldap.String(attributeSchema, "linkID");
            LinkId = linkId == null ? (int?)null : int.Parse(linkId);
            SchemaGuid = new Guid((byte[])attributeSchema.Attributes["schemaIDGUID"].GetValues(typeof(byte[]))[0]);
            var objectClass = attributeSchema.Attributes["oMObjectClass"];
            Syntax = ToSyntax(Ldap.String(attributeSchema, "attributeSyntax"), int.Parse(Ldap.String(attributeSchema, "oMSyntax")),
                objectClass == null ? "" : BitConverter.ToString((byte[])objectClass.GetValues(typeof(byte[]))[0]));
        }

        public string Name { get; private set; }

        public bool IsSingleValued { get; private set; }

        public bool IsDefunct { get; private set; }

        /// <summary>linkID: even for a forward link, odd for a back link, none for an unlinked attribute.</summary>
        public int? LinkId { get; private set; }

        /// <summary>schemaIDGUID, the GUID that access control entries name the attribute by.</summary>
        public Guid SchemaGuid { get; private set; }

        public ActiveDirectorySyntax Syntax { get; private set; }

        // AD's attribute syntaxes: attributeSyntax 2.5.5.x, told apart by oMSyntax, and for oMSyntax 127
        // (objects) by oMObjectClass.
        private static ActiveDirectorySyntax ToSyntax(string attributeSyntax, int omSyntax, string omObjectClass)
        {
            switch (attributeSyntax)
            {
                case "2.5.5.1": return ActiveDirectorySyntax.DN;
                case "2.5.5.2": return ActiveDirectorySyntax.Oid;
                case "2.5.5.3": return ActiveDirectorySyntax.CaseExactString;
                case "2.5.5.4": return ActiveDirectorySyntax.CaseIgnoreString;
                case "2.5.5.5": return omSyntax == 22 ? ActiveDirectorySyntax.IA5String : ActiveDirectorySyntax.PrintableString;
                case "2.5.5.6": return ActiveDirectorySyntax.NumericString;
                case "2.5.5.7": return omObjectClass == "56-06-02-05-0B-1D" ? ActiveDirectorySyntax.ORName : ActiveDirectorySyntax.DNWithBinary;
                case "2.5.5.8": return ActiveDirectorySyntax.Bool;
                case "2.5.5.9": return omSyntax == 10 ? ActiveDirectorySyntax.Enumeration : ActiveDirectorySyntax.Int;
                case "2.5.5.10": return omSyntax == 127 ? ActiveDirectorySyntax.ReplicaLink : ActiveDirectorySyntax.OctetString;
                case "2.5.5.11": return omSyntax == 23 ? ActiveDirectorySyntax.UtcTime : ActiveDirectorySyntax.GeneralizedTime;
                case "2.5.5.12": return ActiveDirectorySyntax.DirectoryString;
                case "2.5.5.13": return ActiveDirectorySyntax.PresentationAddress;
                case "2.5.5.14": return omObjectClass == "2B-0C-02-87-73-1C-00-85-3E" ? ActiveDirectorySyntax.AccessPointDN : ActiveDirectorySyntax.DNWithString;
                case "2.5.5.15": return ActiveDirectorySyntax.SecurityDescriptor;
                case "2.5.5.16": return ActiveDirectorySyntax.Int64;
                case "2.5.5.17": return ActiveDirectorySyntax.Sid;
                default: throw new NotSupportedException("Unknown attributeSyntax " + attributeSyntax + ".");
            }
        }
    }

    /// <summary>
    /// This collection is read-only in this stub, with an internal Add, unlike .NET's
    /// ActiveDirectorySchemaPropertyCollection, which derives from CollectionBase and has a public
    /// Add and Remove.
    /// </summary>
    public class ActiveDirectorySchemaPropertyCollection : ReadOnlyCollectionBase
    {
        internal void Add(ActiveDirectorySchemaProperty property)
        {
            InnerList.Add(property);
        }
    }

    /// <summary>
    /// This collection is read-only in this stub as well, unlike .NET's
    /// ActiveDirectorySchemaClassCollection, which is a CollectionBase with a public Add and
    /// Remove.
    /// </summary>
    public class ActiveDirectorySchemaClassCollection : ReadOnlyCollectionBase
    {
        internal void Add(ActiveDirectorySchemaClass schemaClass)
        {
            InnerList.Add(schemaClass);
        }
    }
}
