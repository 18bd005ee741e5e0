/*
 * Contract to start something with a token and an application id, and stop it.
 */
namespace AldaNex.Enterprise.Global
{
    public interface IADCStarter
    {
        void Start(string token, string appguid);
        void Stop();
    }
}
