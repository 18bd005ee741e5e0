/*
 * Gathers QueryComparison items and renders them, in the order added, inside one "(&...)" filter.
 * Collection-initializer syntax works because the class has Add and implements IEnumerable. The
 * static builders use that syntax to compose person-user and group filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// LDAP filter items joined by one operator, e.g. "(&amp;(a=1)(b=2))". Usable as a collection
	/// initializer and as the filter string itself.
	/// </summary>
	public class QueryExpression : IEnumerable
	{
		private readonly List<QueryComparison> _items = new List<QueryComparison>();
		/// <summary>
		/// Stored by the constructor but not read when the filter is rendered.
		/// </summary>
		private readonly ExpressionOperator _operator;

		public QueryExpression(ExpressionOperator expressionOperator)
		{
			_operator = expressionOperator;
		}

		public void Add(QueryComparison comparison)
		{
			_items.Add(comparison);
		}

		public IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		/// <summary>A person user account whose identifier attribute equals the id.</summary>
		public static QueryExpression GetAccountIdentifier(string id, UserAccountIdentifierType idType)
		{
			object value = id;
			// new Guid(id) throws FormatException when the id is not GUID text. Otherwise
			// QueryComparison writes the Guid as escaped bytes.
			if (idType == UserAccountIdentifierType.ObjectIdentifier)
				value = new Guid(id);
			return new QueryExpression(ExpressionOperator.And)
			{
				QueryComparison.GetCategory("person"),
				QueryComparison.GetClass("user"),
				new QueryComparison { AttributeName = idType.ToAttributeName(), AttributeValue = value, Operator = QueryComparisonOperator.Equals }
			};
		}

		/// <summary>
		/// Example: GetGroup(Group, GlobalSecurity) gives
		/// "(&amp;(sAMAccountType=268435456)(groupType=-2147483646))".
		/// </summary>
		public static QueryExpression GetGroup(SamAccountType accountType, GroupType groupType)
		{
			return new QueryExpression(ExpressionOperator.And)
			{
				QueryComparison.GetEquals("sAMAccountType", ((int)accountType).ToString("d")),
				QueryComparison.GetEquals("groupType", ((int)groupType).ToString("d"))
			};
		}

		public override string ToString()
		{
			// The prefix is fixed at "(&", and an expression with no items renders "(&)".
			var filter = new StringBuilder("(&");
			foreach (var item in _items)
				filter.Append(item.ToString());
			return filter.Append(")").ToString();
		}

		public static implicit operator string(QueryExpression expression)
		{
			return expression == null ? null : expression.ToString();
		}
	}
}
