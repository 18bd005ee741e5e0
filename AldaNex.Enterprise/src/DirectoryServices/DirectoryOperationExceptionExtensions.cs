/*
 * Reads the hex code at the start of a DirectoryOperationException's server error message and
 * turns it into a Win32Exception, its message, or a formatted code string. Both message helpers go
 * through ToWin32Exception. The last helper also accepts LdapException through that type's own
 * extension.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Text.RegularExpressions;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class DirectoryOperationExceptionExtensions
	{
		/// <summary>
		/// Matches exactly eight hex digits at the start, followed by a colon, and captures the
		/// digits: "0000001A: ..." captures 0000001A.
		/// </summary>
		private static readonly Regex _errorCodeRegex = new Regex("^([0-9A-Fa-f]{8})(?::)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public static bool IsResult(this DirectoryOperationException exception, ResultCode resultCode)
		{
			if (exception == null || exception.Response == null)
				return false;

			return exception.Response.ResultCode == resultCode;
		}

		public static Win32Exception ToWin32Exception(this DirectoryOperationException exception)
		{
			if (exception == null)
				throw new ArgumentNullException("exception");

			if (exception.Response == null || string.IsNullOrEmpty(exception.Response.ErrorMessage))
				return null;

			Match match = _errorCodeRegex.Match(exception.Response.ErrorMessage);
			if (match != null && match.Success && match.Groups.Count == 2)
			{
				var nativeCode = 0;
				try
				{
					// Eight hex digits fill all 32 bits, so "0000001A" gives 26 and "FFFFFFFF"
					// gives -1 rather than overflowing.
					nativeCode = int.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.AllowHexSpecifier);
				}
				catch (FormatException) { /* If for some reason the string doesn't match the format expected by NumberStyles.AllowHexSpecifier then Parse() will throw */}

				// A zero code, whether parsed or left after a failed parse, returns null.
				if(nativeCode != 0)
					return new Win32Exception(nativeCode);
			}

			return null;
		}

		public static string ToWin32ErrorMessage(this DirectoryOperationException exception)
		{
			if (exception == null)
				return null;

			var win32Exception = exception.ToWin32Exception();
			if (win32Exception != null)
				return win32Exception.Message;

			return null;
		}

		public static string ToWin32ErrorMessageWithCode(this Exception exception)
		{
			if (exception == null)
				return string.Empty;

			try 
			{ 
				Win32Exception win32Exception = null;

				if (exception is DirectoryOperationException)
					win32Exception = ((DirectoryOperationException)exception).ToWin32Exception();
				else if (exception is LdapException)
					win32Exception = ((LdapException)exception).ToWin32Exception();
				else
					return string.Empty;

				// Returns the native code, ErrorCode in parentheses and the message, ending in a
				// comma and space. Other exception types and any failure during conversion give an
				// empty string.
				return win32Exception == null ? string.Empty : string.Format("ErrorCode:[{0} ({1})] - {2}, ", win32Exception.NativeErrorCode, win32Exception.ErrorCode, win32Exception.Message);
			}
			catch
			{
				//Not worried, since we are not fussed if this function does not function.
				return string.Empty;
			}
		}
	}
}
