/*
 * Declares reading the current connector configuration and updating its base DN, user schema and
 * user container list with a root OU.
 */
namespace AldaNex.Enterprise.Connector.Contracts {
    using System.Collections.Generic;
    using AldaNex.Enterprise.Models;

    public interface IConnectorConfigurationService {
        Configuration GetCurrent();

        void UpdateBaseDN(string baseDN);

        void UpdateUserSchema(DirectorySchemaClass userSchema);

        void UpdateUserContainers(IList<KeyValuePair<string, string>> dnList, string rootou);
    }
}
