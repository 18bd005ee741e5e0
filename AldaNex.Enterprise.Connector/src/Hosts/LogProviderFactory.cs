/*
 * Builds a log upload provider from an XML configuration node, choosing the type from the node's
 * name child; amazon is the only name recognised. GetDefaultProvider builds the same provider type
 * without a node.
 */
using System;
using System.Linq;
using System.Xml;

namespace AldaNex.Enterprise.Connector.Hosts
{
    public static class LogProviderFactory
    {
        private static bool ValidateNodeData(Type type, XmlNode node)
        {
            try
            {
                // Every enum member name must exist as a child element of the node, and any
                // exception counts as invalid.
                return Enum.GetNames(type).All(a => node.SelectSingleNode(a) != null);
            }
            catch
            {
                return false;
            }
        }
        
        public static bool GetProvider(ConnectorConfiguration connectorConfig, XmlNode node, out ILogProvider provider)
        {
            provider = null;
            // Without name and enabled children, no provider is attempted.
            if (node == null || (node.SelectSingleNode("name") == null  || node.SelectSingleNode("enabled") == null)){
               return false;
            }
            var name = node.SelectSingleNode("name").InnerText.ToLower().Trim();
            switch (name)
            {
                case "amazon":
                    {
                        // Checking every child first means the provider constructor never reads a
                        // missing element.
                        if (ValidateNodeData(typeof (UploadLogProviders_AmazonS3.Properties), node))
                        {
                            provider = new UploadLogProviders_AmazonS3(connectorConfig, node);
                            return true;
                        }
                        break;
                    }
                default:
                    // An unknown name returns false with provider left null.
                    return false;
            }
            return true;
        }

        public static ILogProvider GetDefaultProvider(ConnectorConfiguration connectorConfig)
        {
            return new UploadLogProviders_AmazonS3(connectorConfig);
        }
    }
}
