using System;
using System.DirectoryServices;
using System.Text;

namespace AldaNex.Enterprise.DirectoryServices
{
	public static class ResultPropertyCollectionExtensions
	{
		/// <summary>
		/// Missing, empty or blank property names give null rather than an exception.
		/// </summary>
		public static string GetFirstValueAsString(this ResultPropertyCollection collection, string propertyName)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			if (string.IsNullOrEmpty(propertyName))
				return null;

			if (!collection.Contains(propertyName) || collection[propertyName].Count <= 0) //[ms-help://MS.MSDNQTR.v90.en/MS.MSDN.v90/MS.NETDEVFX.v20.en/cpref/html/P_System_DirectoryServices_ResultPropertyCollection_Item.htm]
				return null;

			// Only the first value is returned, turned into a string with ToString.
			return collection[propertyName][0].ToString();
		}

		public static string GetFirstValueAsBase64String(this ResultPropertyCollection collection, string propertyName)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			if (string.IsNullOrEmpty(propertyName))
				return null;

			// The first value must be a byte array for this to encode it.
			if (collection.Contains(propertyName) && collection[propertyName].Count > 0)
				return Convert.ToBase64String(collection[propertyName][0] as byte[]);

			return null;
		}

		/// <summary>
		/// Converts a Multivalued Property Collection of strings into a single delimited value.
		/// </summary>
		/// <param name="collection">ResultPropertyCollection</param>
		/// <param name="propertyName">Property Name as found in the ResultPropertyCollection</param>
		/// <param name="delimiter">Delimiter used to seperate each value.</param>
		/// <returns>The values joined by the delimiter.</returns>
		public static string GetValueAsDelimitedString(this ResultPropertyCollection collection, string propertyName, string delimiter)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			if (string.IsNullOrEmpty(propertyName))
				return null;

			// The null delimiter check comes after the property name check, so an empty name
			// returns null even with a null delimiter.
			if (delimiter == null)
				throw new ArgumentNullException("delimiter");

			if (!collection.Contains(propertyName) || collection[propertyName].Count < 1)
				return null;

			var builder = new StringBuilder();

			//A property can have multiple values. Print all of them.
			for (var i = 0; i < collection[propertyName].Count; i++)
			{
				// Uses the builder length to place separators, so a leading value that writes
				// nothing gets no separator after it.
				if (builder.Length != 0)
					builder.Append(delimiter);

				//Get String representation of value
				builder.Append(collection[propertyName][i]);
			}

			return builder.ToString();
		}
	}
}
