namespace AldaNex.Enterprise.Connector.Logging {
    /// <summary>
    /// One masking rule, read from MaskingConfig.json. Matching uses StartDelimiters and
    /// EndDelimiter.
    /// </summary>
    public class SensitiveField {
        /// <summary>
        /// Used for identification and debugging purposes
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// This must be an unique string that preceeds the value of a sensitive text on a log4net log entry.
        /// When this is the startswith check the others must be null
        /// </summary>
        public string[] StartDelimiters {  get; set; }

        /// <summary>
        /// This must be an unique string that terminates the value of a sensitive text on a log4net log entry.
        /// When only the startswith check is done the others must be null
        /// </summary>
        public string EndDelimiter { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// When only startswith check is done this property becomes true and the only matching value must be blacklisted
        /// </summary>
        public bool IsThereOnlyOneMatch { get; set; }

        /// <summary>
        /// Json.NET skips non-public members by default, so this is never read from the config. The
        /// rules array is static, so all appender instances share it.
        /// </summary>
        internal string SingleMatchedValue { get; set; }
    }
}
