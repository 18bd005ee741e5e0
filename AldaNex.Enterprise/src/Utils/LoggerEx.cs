/*
 * Logs a message once per key and keeps the keys in one static Hashtable shared by the error and
 * info helpers. The first call for a key logs and returns true. Later calls log only when debug is
 * enabled and return false, until RemoveLogKey drops the key so that the next call logs again.
 */
using log4net;
using System;
using System.Collections;
using System.Linq;

namespace AldaNex.Enterprise.Utils
{
    public static class LoggerEx
    {
        static private Hashtable hashTable = new Hashtable();

        static public bool SmartErrorFormat(this ILog logger, string format, params object[] args)
        {
            // The key is the format alone, so a second call with the same format but other args is
            // held back.
            if (hashTable[format] == null)
            {
                hashTable[format] = true;
                logger.ErrorFormat(format, args);
                return true;
            }
            else
            {
                if (logger.IsDebugEnabled)
                    logger.ErrorFormat(format, args);
                return false;
            }
        }

        static public bool SmartInfoFormat(this ILog logger, string messageId, string format, params object[] args)
        {
            // The key joins messageId and format, so the same format under two ids is tracked
            // twice; the two-argument RemoveLogKey builds this same key.
            string testFormat = messageId + format;
            if (hashTable[testFormat] == null)
            {
                hashTable[testFormat] = true;
                logger.InfoFormat(format, args);
                return true;
            }
            else
            {
                if (logger.IsDebugEnabled)
                    logger.InfoFormat(format, args);
                return false;
            }
        }

        static public bool RemoveLogKey(this ILog logger, string messageId, string format)
        {
            return RemoveLogKey(logger, messageId + format);
        }

        static public bool RemoveLogKey(this ILog logger, string format)
        {
            if (hashTable.ContainsKey(format))
            {
                hashTable.Remove(format);
                return true;
            }
            return false;
        }

        static public void BigSection(ILog logger, string msg, string borderChar = "*", int BorderWidth = 72)
        {
            // The border is borderChar repeated BorderWidth times, with widths below 1 reset to
            // 72; the message is logged between two border lines above and two below.
            BorderWidth = BorderWidth < 1 ? 72 : BorderWidth;
            var border = Enumerable.Range(1, BorderWidth).Select(c => borderChar).
                Aggregate((a, b) => a += b);
            logger.InfoFormat("\r\n{0}\r\n{0}\r\n{1}\r\n{0}\r\n{0}\r\n", border, msg);
        }
    }
}
