/*
 * Adds a callback to the process-wide ServicePointManager certificate check that accepts any
 * server certificate regardless of chain or policy errors.
 */
using System.Net.Security;

namespace AldaNex.Enterprise.Net
{
    public static class RemoteCertificateValidation
    {
        public static void DisableCertificateValidation()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback((sender, cert, chain, error) => { return true; });
        }
    }
}
