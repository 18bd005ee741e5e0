/*
 * Declares the authentication operations: each request type gets its matching response, plus two
 * string queries on a distinguished name and an object path.
 */
namespace AldaNex.Enterprise.Contracts
{
    public interface IAuthenticationService
    {
        AuthenticationResponse ValidateCredentials(AuthenticationRequest request);

        ChangePasswordResponse ChangePassword(ChangePasswordRequest request);

        ResetPasswordResponse ResetPassword(ResetPasswordRequest request);

        UserAccountStatusResponse SetUserAccountStatus(UserAccountStatusRequest request);

        bool BaseDNMatch(string distinguishedName);

        string CurrentPermissionSetOn(string objectPath);
    }
}
