using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using AldaNex.Enterprise.Connector.Crypto;
using AldaNex.Enterprise.Extensions;

using AldaNex.Enterprise.Contracts;

namespace AldaNex.Enterprise.Connector.Messages
{
    /// <summary>
    /// Holds an ordered list of key/value command lines that serializes to one '|'-joined line, and
    /// decrypts the fields named in _encryptedKeys when read.
    /// </summary>
    public class CommandMessage
    {
        /// <summary>
        /// Only these keys are decrypted by Deserialize, and only when the message also carries a
        /// non-empty "iv" value.
        /// </summary>
        private static readonly HashSet<string> _encryptedKeys = new HashSet<string>() { "user", "pass", "newpass", "dn" };

        private readonly List<KeyValuePair<string, string>> _buffer;
        public List<KeyValuePair<string, string>> Buffer
        {
            get
            {
                if (_buffer == null || _buffer.Count < 1)
                {
                    return new List<KeyValuePair<string, string>>();
                }
                // Copies into a new list so callers can change the result without touching this
                // message's buffer. The pair values themselves are shared strings.
                var items = new KeyValuePair<string, string>[_buffer.Count];
                _buffer.CopyTo(items);
                return new List<KeyValuePair<string, string>>(items);
            }
        }

        /// <summary>
        /// Initialize internal state of a new command message object.
        /// </summary>
        public CommandMessage()
        {
            _buffer = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Initialize internal state of a new command message object with
        /// an existing buffer of key/value pairs.
        /// </summary>
        /// <param name="buffer"> Pre-populated buffer of key/value pairs. </param>
        public CommandMessage(IDictionary<string, string> buffer)
        {
            // Dictionary enumeration order becomes the line order used by Serialize.
            _buffer = buffer != null ? buffer.ToList() : new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Initialize internal state of a new command message object with
        /// an existing buffer of key/value pairs.
        /// </summary>
        /// <param name="buffer"> Pre-populated buffer of key/value pairs. </param>
        public CommandMessage(List<KeyValuePair<string, string>> buffer)
        {
            // The supplied list is kept as is, not copied, so later changes by the caller show up
            // in this message.
            _buffer = buffer ?? new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Converts the command message buffer to a serializable format.
        /// </summary>
        /// <returns> The serialized command message buffer. </returns>
        public string Serialize()
        {
            StringBuilder serializedBuffer = new StringBuilder();
            foreach (var cmdLine in _buffer)
            {
                // The separator goes only between entries. For example, ("cmd","ping") and
                // ("result","ok") give "cmd: ping|result: ok\n".
                if (serializedBuffer.Length != 0)
                {
                    serializedBuffer.Append("|");
                }
                serializedBuffer.AppendFormat("{0}: {1}", cmdLine.Key, cmdLine.Value);
            }
            // The trailing newline is always added, so an empty buffer serializes to "\n".
            serializedBuffer.Append("\n");
            return serializedBuffer.ToString();
        }

        /// <summary>
        /// Inserts or updates the specified key/value pair in the command message buffer.
        /// </summary>
        /// <param name="result"> The connector's SecurityOperationResult result code. </param>
        public void WriteResult(SecurityOperationResult result)
        {
            // Any value not listed here writes nothing, so an earlier "result" line, if any, stays
            // unchanged.
            switch (result)
            {
                case SecurityOperationResult.Exception:
                    WriteLine("result", "error");
                    break;
                case SecurityOperationResult.Failed:
                    WriteLine("result", "failed");
                    break;
                case SecurityOperationResult.OK:
                    WriteLine("result", "ok");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Inserts or updates the specified key/value pair in the command message buffer.
        /// </summary>
        /// <param name="result">AldaNex.Enterprise.Connector.Messages.CommandMessageResult</param>
        public void WriteResult(CommandMessageResult result)
        {
            // Every value other than Ok and Error maps to "failed", unlike the
            // SecurityOperationResult overload, which writes nothing for unknown values.
            switch (result)
            {
                case CommandMessageResult.Ok:
                    WriteLine("result", "ok");
                    break;
                case CommandMessageResult.Error:
                    WriteLine("result", "error");
                    break;
                default:
                    WriteLine("result", "failed");
                    break;
            }
        }

        /// <summary>
        /// Writes the character representation from the providede int code to the command line.
        /// </summary>
        /// <param name="reasonCode"></param>
        public void WriteReasonCode(int reasonCode)
        {
            // The reason is sent as its decimal text, for example 42 becomes "42". Writing it
            // again replaces the earlier reason.
            WriteLine("reason", reasonCode.ToString());
        }

        /// <summary>
        /// Inserts or updates the specified key/value pair in the command message buffer.
        /// </summary>
        /// <param name="key"> The mapping key. </param>
        /// <param name="value"> The mapping value. </param>
        public void WriteLine(string key, string value)
        {
            var item = new KeyValuePair<string, string>(key, value);
            // Keys are matched case-sensitively. Updating a key keeps its original position, so
            // the serialized order is stable.
            var idx = _buffer.FindIndex(kv => StringComparer.Ordinal.Compare(kv.Key, key) == 0);
            if (idx < 0)
            {
                _buffer.Add(item);
            }
            else
            {
                _buffer[idx] = item;
            }
        }

        public void WriteLine(string command)
        {
            WriteLine("cmd", command);
        }

        public string ReadCommand()
        {
            return ReadLine("cmd");
        }

        /// <summary>
        /// Reads the value of a key from the command message buffer.
        /// </summary>
        /// <param name="key"> The mapping key. </param>
        /// <returns> The value of the key, or null if the key is not present. </returns>
        public string ReadLine(string key)
        {
            // Returns the first match. Keys can only repeat when the list passed to the
            // constructor already held duplicates.
            int idx = _buffer.FindIndex(kv => StringComparer.Ordinal.Compare(kv.Key, key) == 0);
            if (idx < 0)
            {
                return null;
            }
            return _buffer[idx].Value;
        }

        /// <summary>
        /// Returns string representation of command message.
        /// </summary>
        /// <returns>A String that contains the serialized message buffer.</returns>
        public override string ToString()
        {
            return Serialize();
        }

        /// <summary>
        /// Deserialize command string to command message buffer.
        /// </summary>
        /// <param name="serializedMessage"> The serialized message buffer. </param>
        /// <param name="encryptionKey"> The session encryption key. </param>
        /// <returns> The de-serialized command message buffer. </returns>
        public static CommandMessage Deserialize(string serializedMessage, byte[] encryptionKey)
        {
            // An empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(serializedMessage))
            {
                throw new ArgumentNullException("serializedMessage");
            }
            if (encryptionKey == null)
            {
                throw new ArgumentNullException("encryptionKey");
            }

            // Each '|' segment must split into exactly two parts on ':'. A segment with no colon,
            // or with more than one, is dropped, as is a segment with an empty key. Keys are
            // trimmed but values are not, so "cmd: ping" yields " ping". A repeated key makes
            // ToDictionary throw ArgumentException.
            var kvps = serializedMessage.Split('|')
                        .Select(l => l.Split(':'))
                        .Where(kvp => kvp.Count() == 2 && !string.IsNullOrEmpty(kvp.First()))
                        .ToDictionary(kvp => kvp[0].Trim(), kvp => kvp[1]);

            if (kvps.ContainsKey("iv") && !string.IsNullOrEmpty(kvps["iv"]))
            {
                // The values keep their leading space from the "key: value" format.
                // Convert.FromBase64String ignores whitespace, so decoding still works.
                byte[] iv = Convert.FromBase64String(kvps["iv"]);
                // ToArray takes a snapshot of the keys first, because assigning through the
                // indexer while enumerating the Keys collection would throw.
                kvps.Keys
                    .Where(k => _encryptedKeys.Contains(k))
                    .Where(k => !string.IsNullOrEmpty(kvps[k]))
                    .ToArray()
                    .Each(ek => kvps[ek] = Aes256.decryptStringFromBytes(Convert.FromBase64String(kvps[ek]), encryptionKey, iv));
            }

            return new CommandMessage(kvps);
        }
    }
}
