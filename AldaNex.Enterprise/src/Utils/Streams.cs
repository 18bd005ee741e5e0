using System;
using System.IO;

namespace AldaNex.Enterprise.Utils
{
    /// <summary>
    /// Provides utility functions relating to Streams
    /// </summary>
    public class Streams
    {
        /// <summary>
        /// Convenience method to take in a source stream and copy to a target stream
        /// </summary>
        /// <param name="input">Stream with what you want</param>
        /// <param name="output">Stream to put it into</param>
        /// <param name="bufferSize">Buffer Size, default 8192</param>
        public static void CopyStream(Stream input, Stream output, int bufferSize = 8192)
        {
            if (input == null || output == null || (!input.CanRead && !output.CanWrite))
            {
                throw new ArgumentException("neither input nor output may be null and both must be readable and writeable respectively");
            }

            int bytesRead = 0;
            var buffer = new byte[bufferSize];
            // Copies until Read returns 0, which marks the end of input. Each write covers only
            // bytesRead, so a 10000-byte input with the 8192 buffer writes 8192 bytes and then
            // 1808.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Neither reader nor writer is flushed or closed here; the caller owns both.
        /// </summary>
        public static void CopyStream(StreamReader input, StreamWriter output, int bufferSize = 4096)
        {
            if (input == null || output == null)
            {
                throw new ArgumentException("neither input nor output may be null");
            }

            int bytesRead = 0;
            var buffer = new char[bufferSize];
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
