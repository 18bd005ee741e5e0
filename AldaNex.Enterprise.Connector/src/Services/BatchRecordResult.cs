/*
 * Lists batch record outcomes; Failed is zero, the default value.
 */
namespace AldaNex.Enterprise.Connector.Services {

    public enum BatchRecordResult {
        Failed,
        Gone,
        Ok
    }
}
