/*
 * Exposes a string Identifier for items typed by T.
 */
namespace AldaNex.Enterprise.Repositories
{
    public interface IIdentifiable<T>
    {
        string Identifier { get; }
    }
}
