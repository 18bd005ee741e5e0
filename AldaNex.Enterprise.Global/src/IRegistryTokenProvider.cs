/*
 * Contract for fetching a directory token string from the registry.
 */
namespace AldaNex.Enterprise.Global
{
    public interface IRegistryTokenProvider
    {
        string GetDirectoryTokenFromRegistry_I();
    }
}
