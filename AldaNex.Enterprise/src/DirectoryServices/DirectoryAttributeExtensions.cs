/*
 * Turns the raw values of an LDAP DirectoryAttribute into GUIDs, SIDs or string sets. Each public
 * method reads its values through Bytes or Strings. Those helpers share the null-attribute rule,
 * so every method returns an empty array or set for null. The string sets drop duplicate values,
 * and the time converters also drop values that fail to parse.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using AldaNex.Enterprise.Extensions;
using AldaNex.Enterprise.Models;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// Converts the values of a directory attribute. A null attribute gives an empty result.
	/// </summary>
	public static class DirectoryAttributeExtensions
	{
		/// <summary>
		/// GetValues(typeof(byte[])) returns every value as bytes, and OfType removes any nulls.
		/// </summary>
		private static IEnumerable<byte[]> Bytes(DirectoryAttribute attribute)
		{
			return attribute == null ? Enumerable.Empty<byte[]>() : attribute.GetValues(typeof(byte[])).OfType<byte[]>();
		}

		private static IEnumerable<string> Strings(DirectoryAttribute attribute)
		{
			return attribute == null ? Enumerable.Empty<string>() : attribute.GetValues(typeof(string)).OfType<string>();
		}

		public static Guid[] ToGuidArray(this DirectoryAttribute attribute)
		{
			// new Guid(byte[]) throws ArgumentException unless a value is exactly 16 bytes long.
			return Bytes(attribute).Select(b => new Guid(b)).ToArray();
		}

		/// <summary>One SID per value; off Windows, where .NET has no SecurityIdentifier, each is null.</summary>
		public static SecurityIdentifier[] ToSidArray(this DirectoryAttribute attribute)
		{
			return Bytes(attribute).Select(b => Environment.OSVersion.Platform == PlatformID.Win32NT ? new SecurityIdentifier(b, 0) : null).ToArray();
		}

		public static HashSet<string> ToStringHashSet(this DirectoryAttribute attribute)
		{
			return new HashSet<string>(Strings(attribute));
		}

		public static HashSet<string> ToGuidStringHashSet(this DirectoryAttribute attribute)
		{
			return new HashSet<string>(Bytes(attribute).Select(b => new Guid(b).ToString()));
		}

		public static HashSet<string> ToBase64HashSet(this DirectoryAttribute attribute)
		{
			return new HashSet<string>(Bytes(attribute).Select(Convert.ToBase64String));
		}

		public static HashSet<string> ToHexHashSet(this DirectoryAttribute attribute)
		{
			// BitConverter writes uppercase pairs joined by dashes, so the bytes 0x0A 0xFF become
			// "0A-FF" and then "0AFF".
			return new HashSet<string>(Bytes(attribute).Select(b => BitConverter.ToString(b).Replace("-", string.Empty)));
		}

		/// <summary>Int64 values are FILETIMEs (100 ns ticks since 1601 UTC); 0 and the maximum mean never and are skipped.</summary>
		public static HashSet<string> ToHashSetFromLongDateTime(this DirectoryAttribute attribute, string style, DirectoryAttributeValueFormatKind kind)
		{
			var values = new HashSet<string>();
			foreach (var value in Strings(attribute))
			{
				long fileTime;
				// A value that does not parse, is 0 or negative, or equals long.MaxValue
				// (9223372036854775807) is skipped instead of being converted.
				if (!long.TryParse(value, out fileTime) || fileTime <= 0 || fileTime == long.MaxValue)
					continue;
				// FromFileTimeUtc throws ArgumentOutOfRangeException for a positive value past
				// DateTime.MaxValue.
				values.Add(ToKind(DateTime.FromFileTimeUtc(fileTime), kind).ToString(style, CultureInfo.InvariantCulture));
			}
			return values;
		}

		/// <summary>GeneralizedTime values look like 20240131120000.0Z and are UTC.</summary>
		public static HashSet<string> ToHashSetFromGeneralizedTime(this DirectoryAttribute attribute, string style, DirectoryAttributeValueFormatKind kind)
		{
			var values = new HashSet<string>();
			foreach (var value in Strings(attribute))
			{
				DateTime time;
				// "Z" is a literal in these patterns and "K" accepts an offset, and
				// AssumeUniversal with AdjustToUniversal makes every result UTC. The patterns
				// allow at most one fractional digit, so a value such as "20240131120000.123Z"
				// matches none of them and is skipped.
				if (DateTime.TryParseExact(value, new[] { "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.fK" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
					values.Add(ToKind(time, kind).ToString(style, CultureInfo.InvariantCulture));
			}
			return values;
		}

		private static DateTime ToKind(DateTime utc, DirectoryAttributeValueFormatKind kind)
		{
			// Local converts with the machine's time zone, and any other kind leaves the time in
			// UTC.
			return kind == DirectoryAttributeValueFormatKind.Local ? utc.ToLocalTime() : utc;
		}

		/// <summary>
		/// Calls the per-attribute ToDebugString in the Extensions namespace, which hides
		/// unicodePwd values. A null sequence throws from Select.
		/// </summary>
		public static string ToDebugString(this IEnumerable<DirectoryAttribute> attributes)
		{
			return string.Join("; ", attributes.Select(a => a.ToDebugString()));
		}
	}
}
