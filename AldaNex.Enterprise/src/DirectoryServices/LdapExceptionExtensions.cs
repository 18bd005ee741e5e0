/*
 * Pulls a hex code out of the ", data X," part of an LdapException's server error message and
 * wraps it in a Win32Exception. IsError compares ErrorCode with an LdapError value and returns
 * false for null.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Text.RegularExpressions;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class LdapExceptionExtensions
	{
		/// <summary>
		/// Captures one to eight hex digits between ", data " and the next comma, so "..., data 1A,
		/// ..." gives 1A, which is parsed below as 26. A zero result gives null.
		/// </summary>
		private static readonly Regex _errorCodeRegex = new Regex(@",\sdata\s([0-9A-Fa-f]{1,8}),", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public static bool IsError(this LdapException exception, LdapError error)
		{
			if (exception == null)
				return false;

			return exception.ErrorCode == (int)error;
		}

		public static Win32Exception ToWin32Exception(this LdapException exception)
		{
			if (exception == null)
				throw new ArgumentNullException("exception");

			if (string.IsNullOrEmpty(exception.ServerErrorMessage))
				return null;

			Match match = _errorCodeRegex.Match(exception.ServerErrorMessage);
			if (match != null && match.Success && match.Groups.Count == 2)
			{
				var nativeCode = 0;
				try
				{
					nativeCode = int.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.AllowHexSpecifier);
				}
				catch (FormatException) { /* If for some reason the string doesn't match the format expected by NumberStyles.AllowHexSpecifier then Parse() will throw */}

				if (nativeCode != 0)
					return new Win32Exception(nativeCode);
			}

			return null;
		}
	}
}
