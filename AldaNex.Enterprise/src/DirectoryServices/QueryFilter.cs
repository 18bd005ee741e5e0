/*
 * Builds two LDAP filter strings once, in the static constructor, and exposes them as read-only
 * properties, so every read returns the same text.
 */
using System.Text;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class QueryFilter
	{
		private static readonly string _deletedUsersFilter;
		public static string DeletedUsers { get { return _deletedUsersFilter; } }

		private static readonly string _securityGroupFilter;
		public static string  NonSystemSecurityGroups { get { return _securityGroupFilter; } }

		static QueryFilter()
		{
			// ANDs three tests: object class user, any sAMAccountName value, and isDeleted equal
			// to true.
			QueryExpression expression = new QueryExpression(ExpressionOperator.And)
			{
				QueryComparison.GetClass("user"),
				QueryComparison.GetSamAccountName("*"),
				new QueryComparison()
				{
					AttributeName = "isDeleted",
					AttributeValue = true,
					Operator = QueryComparisonOperator.Equals
				}
			};

			_deletedUsersFilter = (string)expression;

			var filterBuilder = new StringBuilder();
			// Wraps three group expressions in an OR, so a match is any global or universal
			// security group of Group account type, or any local security group of Alias type.
			filterBuilder.Append("(|");
			filterBuilder.Append((string)QueryExpression.GetGroup(SamAccountType.Group, GroupType.GlobalSecurity));
			filterBuilder.Append((string)QueryExpression.GetGroup(SamAccountType.Group, GroupType.UniversalSecurity));
			filterBuilder.Append((string)QueryExpression.GetGroup(SamAccountType.Alias, GroupType.LocalSecurity));
			filterBuilder.Append(")");

			_securityGroupFilter = filterBuilder.ToString();
		}
	}
}
