/*
 * Enumerates lifecycle actions; None is zero, so it is the default value.
 */
namespace AldaNex.Enterprise.Connector {
    public enum CRUDAction {
        None,
        Create,
        Start,
        Stop,
        Destroy
    }
}
