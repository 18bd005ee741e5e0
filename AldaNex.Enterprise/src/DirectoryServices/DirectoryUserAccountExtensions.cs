using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class DirectoryUserAccountExtensions
	{
		/// <summary>
		/// Accepts objectGUID as a GUID string or as base64 of its 16 bytes; returns null when the
		/// value is missing, unreadable or all zero.
		/// </summary>
		private static Guid? TryParseObjectGuid(DirectoryUserAccount userAccount)
		{
			HashSet<string> values = null;
			var value = Guid.Empty;

			if (userAccount.Attributes.TryGetValue("objectGUID", out values))
			{
				if (values == null || values.Count < 1)
					return null;

				// Only the first value of the set is read.
				string guid = values.First(); //Only one value for objectGuid attribute.
				try
				{
					value = new Guid(guid);
				}
				catch (FormatException)
				{
					//If it is not a guid string then it may be base64 encoded, if that doesn't work then we ignore it
					try
					{
						value = new Guid(Convert.FromBase64String(guid));
					}
					catch (FormatException)
					{
						return null;
					}
					catch (ArgumentException)
					{
						return null;
					}
				}
			}

			// A missing objectGUID leaves the value empty, which also gives null.
			return value != Guid.Empty ? (Guid?)value : null;
		}

		public static IDictionary<string, DirectoryAttribute> ToDirectoryAttributes(this DirectoryUserAccount userAccount)
		{
			if (userAccount == null)
				throw new ArgumentNullException("userAccount");

			return ToDirectoryAttributes(userAccount, (a, v) => true);
		}

		/// <summary>
		/// Builds directory attributes from the account, keeping only attributes the predicate
		/// accepts; the predicate sees values with empty strings removed.
		/// </summary>
		public static IDictionary<string, DirectoryAttribute> ToDirectoryAttributes(this DirectoryUserAccount userAccount, Func<string, string[], bool> predicate)
		{
			if (userAccount == null)
				throw new ArgumentNullException("userAccount");

			if (predicate == null)
				throw new ArgumentNullException("predicate");

			var attributes = new Dictionary<string, DirectoryAttribute>();
			foreach (var attrib in userAccount.Attributes.Keys)
			{
				// Empty and null strings are dropped before the predicate and the conversion see
				// them.
				var attribVals = userAccount.Attributes[attrib] != null ?
									userAccount.Attributes[attrib].Where(v => !string.IsNullOrEmpty(v)).ToArray() : //[p] Create Copy of array so that is not affected by deletions.
									null;

				if (predicate.Invoke(attrib, attribVals))
				{
					if (attribVals == null || attribVals.Length == 0)
					{
						//Add attribute that does not have Vals, so it is included in for deletions of attributes.
						attributes[attrib] = new DirectoryAttribute(attrib);
						continue;
					}

					switch (attrib)
					{
						case "objectGUID":
							{
								var value = TryParseObjectGuid(userAccount);
								// An objectGUID that cannot be parsed is left out of the result.
								if (!value.HasValue)
									continue;

								// Sent as the GUID's byte array, not its string form.
								attributes[attrib] = new DirectoryAttribute("objectGUID", value.Value.ToByteArray());  //or [ms-help://MS.MSDNQTR.v90.en/MS.MSDN.v90/MS.NETDEVFX.v20.en/cpref/html/M_System_Guid_ToByteArray.htm]
							}
							continue;
						case "unicodePwd": //Server Error: '00000005: SecErr: DSID-0310093E, problem 2014 (UNWILLING_TO_PERFORM), data 53, [Subproblem: WILL_NOT_PERFORM, ACL problem.], Data 1388, v1db1' if an attempt is made to replace "unicodePwd" attribute.
							// Only the first value is used as the password; it is quoted and
							// UTF-16 encoded.
							attributes[attrib] = DirectoryAttributeBuilder.CreatePassword(attribVals[0]);
							continue;
						case "userAccountControl":
							{
								//Account lockout can ONLY ever be reset by the Administrator
								//Therefore we should not be permitted to enumerate or modify this value by design.
								//Therefore we must aggressively clear the flags if we have been asked to do so.
								var accountControl = (UserAccountControlFlags)int.Parse(attribVals[0]);
								accountControl &= ~UserAccountControlFlags.PasswordCannotChange;
								if ((accountControl & UserAccountControlFlags.AccountLockedOut) == UserAccountControlFlags.AccountLockedOut)
								{
									// The lockout bit is only stripped and lockoutTime is not
									// written; lockoutTime "0" is written only when the bit was
									// not set.
									accountControl &= ~UserAccountControlFlags.AccountLockedOut;
								}
								else
								{
									//Value to set "lockoutTime" to unlock Account: 0
									//Can apply lockout via lockoutTime of any DateTime
									attributes["lockoutTime"] = new DirectoryAttribute("lockoutTime", "0");
								}

								if ((accountControl & UserAccountControlFlags.PasswordExpired) == UserAccountControlFlags.PasswordExpired)
								{
									// An expired password is shown as pwdLastSet "0" and the bit
									// is removed from the flags.
									attributes["pwdLastSet"] = new DirectoryAttribute("pwdLastSet", "0");
									accountControl &= ~UserAccountControlFlags.PasswordExpired;
								}

								// Written as a decimal integer string, e.g. 514.
								attributes[attrib] = new DirectoryAttribute(attrib, ((int)accountControl).ToString("d"));
							}
							continue;
						default:
							attributes[attrib] = new DirectoryAttribute(attrib, attribVals);
							continue;
					}
				}
			}

			return attributes;
		}
	}
}
