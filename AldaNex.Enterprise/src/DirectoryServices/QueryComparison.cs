/*
 * Builds single LDAP filter items. Each static factory goes through GetEquals with a fixed
 * attribute name. ToString writes "(name=value)" from AttributeName and the formatted
 * AttributeValue without reading Operator. The implicit string conversion lets an item stand
 * wherever a filter string is expected.
 */
using System;
using System.Linq;
using System.Text;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// One LDAP filter item, "(attribute=value)". Values are escaped except "*", which keeps its
	/// presence and wildcard meaning; a Guid or byte[] value is written as escaped bytes and a
	/// bool as TRUE or FALSE.
	/// </summary>
	public class QueryComparison
	{
		public string AttributeName { get; set; }

		public object AttributeValue { get; set; }

		public QueryComparisonOperator Operator { get; set; }

		/// <summary>
		/// Renders as "(objectClass=*)" and matches any object that has an objectClass.
		/// </summary>
		public static QueryComparison Default
		{
			get { return GetEquals("objectClass", "*"); }
		}

		public static QueryComparison GetEquals(string attributeName, string attributeValue)
		{
			return new QueryComparison { AttributeName = attributeName, AttributeValue = attributeValue, Operator = QueryComparisonOperator.Equals };
		}

		public static QueryComparison GetDN(string distinguishedName)
		{
			return GetEquals("distinguishedName", distinguishedName);
		}

		public static QueryComparison GetClass(string objectClass)
		{
			return GetEquals("objectClass", objectClass);
		}

		public static QueryComparison GetCategory(string objectCategory)
		{
			return GetEquals("objectCategory", objectCategory);
		}

		public static QueryComparison GetSamAccountName(string samAccountName)
		{
			return GetEquals("sAMAccountName", samAccountName);
		}

		public static QueryComparison GetAccountType(SamAccountType accountType)
		{
			// Formats the numeric value, so UserObject gives "(sAMAccountType=805306368)".
			return GetEquals("sAMAccountType", ((int)accountType).ToString("d"));
		}

		public static QueryComparison GetDirectReports(string directReports)
		{
			return GetEquals("directReports", directReports);
		}

		public override string ToString()
		{
			return string.Format("({0}={1})", AttributeName, FormatValue(AttributeValue));
		}

		public static implicit operator string(QueryComparison comparison)
		{
			return comparison == null ? null : comparison.ToString();
		}

		private static string FormatValue(object value)
		{
			// A null value writes nothing, giving "(name=)".
			if (value == null)
				return string.Empty;
			if (value is bool)
				return (bool)value ? "TRUE" : "FALSE";
			if (value is Guid)
				value = ((Guid)value).ToByteArray();
			var bytes = value as byte[];
			if (bytes != null)
				return string.Concat(bytes.Select(b => "\\" + b.ToString("x2")));

			// Convert.ToString handles numbers and other objects. The escapes below turn "a(b)"
			// into "a\28b\29", and "*" passes through unchanged.
			var text = Convert.ToString(value);
			var escaped = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				switch (c)
				{
					case '(': escaped.Append("\\28"); break;
					case ')': escaped.Append("\\29"); break;
					case '\\': escaped.Append("\\5c"); break;
					case '\0': escaped.Append("\\00"); break;
					default: escaped.Append(c); break;
				}
			}
			return escaped.ToString();
		}
	}
}
