/*
 * Rewrites the message of each event it receives, replacing values found by the masking rules with
 * the redaction marker; LoggerUtil places it first among the root appenders. The rules are
 * SensitiveField objects read once from an embedded MaskingConfig.json in the static constructor.
 * Append renders the message and GetModifiedMessage applies every rule. A changed message is
 * written back into the event's private m_data field through reflection, because LoggingEvent has
 * no public setter for it.
 */
using log4net.Appender;
using log4net.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AldaNex.Enterprise.Connector.Logging {
    public class SensitiveDataObfuscationAppender : AppenderSkeleton {
        private static readonly FieldInfo LoggingEventmDataFieldInfo;
        private const string _configurationFile = "MaskingConfig.json";
        private const string _maskChar = "*";
        private const string _maskString = "[Redacted]";
        private static SensitiveField[] _sensitiveFields;

        static SensitiveDataObfuscationAppender() {
            LoggingEventmDataFieldInfo = typeof(LoggingEvent).GetField("m_data", BindingFlags.Instance | BindingFlags.NonPublic);

            // The resource name is the namespace plus the file name; a missing resource gives a
            // null stream, and the type initializer fails.
            using(var manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("AldaNex.Enterprise.Connector.Logging.{0}", _configurationFile))) {
                using(var reader = new StreamReader(manifestResourceStream)) {
                    _sensitiveFields = JsonConvert.DeserializeObject<SensitiveField[]>(reader.ReadToEnd());
                }
            }
        }

        protected override void Append(LoggingEvent loggingEvent) {
            string originalMessage = loggingEvent.RenderedMessage;
            string modifiedMessage = GetModifiedMessage(originalMessage);

            if(originalMessage != modifiedMessage) {
                SetMessageOnLoggingEvent(loggingEvent, modifiedMessage);
            }
        }

        private static void SetMessageOnLoggingEvent(LoggingEvent loggingEvent, string newMessage) {
            // LoggingEventData is a struct, so the unboxed copy is changed and then stored back
            // whole.
            var data = (LoggingEventData)LoggingEventmDataFieldInfo.GetValue(loggingEvent);
            data.Message = newMessage;

            LoggingEventmDataFieldInfo.SetValue(loggingEvent, data);
        }

        private string GetModifiedMessage(string originalMessage) {
            // Rules run in file order, each on the text already masked by the earlier ones.
            foreach(SensitiveField sensitiveField in _sensitiveFields) {
                foreach(string startDelimiter in sensitiveField.StartDelimiters) {
                    // The value is searched for in each message and kept only for this message.
                    string matchedValue = null;
                    if(string.IsNullOrEmpty(matchedValue)) {
                        // Only the first case-insensitive occurrence of the delimiter is used, but
                        // the captured value is replaced wherever it appears in the message.
                        int startIndex = originalMessage.IndexOf(startDelimiter, StringComparison.OrdinalIgnoreCase);
                        if(startIndex < 0) {
                            continue;
                        }

                        int endIndex = startIndex + startDelimiter.Length;
                        int index = -1;
                        if(sensitiveField.EndDelimiter != null) {
                            index = originalMessage.IndexOf(sensitiveField.EndDelimiter, endIndex, StringComparison.OrdinalIgnoreCase);
                        } else {
                            //We are taking all chars after start delimiter until a non-alphabetic or non-numeric character ex: my_secret_key: mask(my_secret_key) since I take chars after :
                            matchedValue = new string(originalMessage.Substring(endIndex).TakeWhile(c => char.IsLetterOrDigit(c)).ToArray());
                            if(!string.IsNullOrEmpty(matchedValue)) {
                                originalMessage = originalMessage.Replace(matchedValue, _maskString);
                            }
                            break;
                        }

                        // E.g. start "password=" and end ";" on "password=abc;x=abc" capture
                        // "abc", and the message becomes "password=[Redacted];x=[Redacted]"; with
                        // no end delimiter after the start, break stops this field's delimiters.
                        if(index > 0) {
                            int length = index - endIndex;
                            matchedValue = originalMessage.Substring(endIndex, length);
                        } else {
                            break;
                        }
                    }
                    
                    if(!string.IsNullOrEmpty(matchedValue)) {
                        originalMessage = originalMessage.Replace(matchedValue, _maskString);
                    }
                }
            }

            return originalMessage;
        }
    }
}
