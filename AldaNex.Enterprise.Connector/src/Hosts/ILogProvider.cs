/*
 * Declares a named log uploader that can be disabled and uploads one file to a URL.
 */
namespace AldaNex.Enterprise.Connector.Hosts {
    public interface ILogProvider {
        string Name { get; }

        bool Enabled { get; }

        bool Upload(string sourceFileName, string targetFileName, string url);
    }
}
