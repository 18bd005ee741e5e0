namespace AldaNex.Enterprise.Connector.Messages {

    /// <summary>
    /// Result written into command replies; Ok is the default value, 0.
    /// </summary>
    public enum CommandMessageResult {
        Ok,
        Failed,
        Error
    }

    /// <summary>
    /// Reason codes of failed command replies.
    /// </summary>
    public enum CommandMessageReasonCode {
        InvalidRequest = 1
    }
}
