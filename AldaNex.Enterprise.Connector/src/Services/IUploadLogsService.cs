namespace AldaNex.Enterprise.Connector.Services {
    /// <summary>
    /// R fixes the request type a given uploader accepts.
    /// </summary>
    public interface IUploadLogsService<R> where R : IUploadLogsServiceRequest {
        bool Upload(R request);
    }

    /// <summary>
    /// Marks the request type of a log uploader.
    /// </summary>
    public interface IUploadLogsServiceRequest {
    }
}
