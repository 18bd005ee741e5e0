/*
 * Contract for supplying a directory token string; implementers choose its source.
 */
namespace AldaNex.Enterprise.Global
{
    public interface ITokenProvider
    {
        string GetDirectoryToken();
    }
}
