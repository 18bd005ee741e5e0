/*
 * Builds child distinguished names under a fixed parent DN. Each CreateChildDN adds one RDN to a
 * clone of the parent rather than to the stored DN. The string overloads escape the value before
 * forming the RDN.
 */
namespace AldaNex.Enterprise.DirectoryServices
{
	public class DirectoryContainer
	{
		private DN _parentDN;
		public DN DN { get { return this._parentDN; } }

		public DirectoryContainer(string parentDN)
		{
			this._parentDN = new DN(parentDN);
		}

		public DN CreateChildDN(RDN rdn)
		{
			var dn = (DN)this._parentDN.Clone();
			dn.addRDN(rdn);
			return dn;
		}

		public DN CreateChildDN(RdnAttributeType attributeType, string attributeValue)
		{
			var dn = (DN)this._parentDN.Clone();
			// The RDN text is "type=value" with DN special characters in the value escaped.
			dn.addRDN(new RDN(string.Format("{0}={1}", attributeType.ToString(), EscapeRdnValue(attributeValue))));
			return dn;
		}

		/// <summary>
		/// Puts a backslash before , + " \ &lt; &gt; ; = anywhere, before a space or # in first
		/// position, and before a space in last position, so "#Smith, J " becomes "\#Smith\, J\ ".
		/// Null or empty input comes back unchanged.
		/// </summary>
		private static string EscapeRdnValue(string value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (c == ',' || c == '+' || c == '"' || c == '\\' || c == '<' || c == '>' || c == ';' || c == '=' ||
					(i == 0 && (c == ' ' || c == '#')) || (i == value.Length - 1 && c == ' '))
					sb.Append('\\');
				sb.Append(c);
			}
			return sb.ToString();
		}


		public static DN CreateChildDN(string parentDN, RdnAttributeType attributeType, string attributeValue)
		{
			var container = new DirectoryContainer(parentDN);
			return container.CreateChildDN(attributeType, attributeValue);
		}
	}
}
