/*
 * IProvisioningService adds AddReadOnlyAttributes, which accepts any number of attribute names, to
 * the single Provision call.
 */
namespace AldaNex.Enterprise.Contracts
{
    public interface IUserAccountProvisioningService
    {
        UserAccountProvisionResponse Provision(UserAccountProvisionRequest request);
    }

    public interface IProvisioningService : IUserAccountProvisioningService
    {
        void AddReadOnlyAttributes(params string[] attributeNames);
    }
}
