using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AldaNex.Enterprise.DirectoryServices
{
	/// <summary>
	/// A distinguished name as a list of RDNs, the leaf first. Commas escaped with a backslash
	/// stay inside their RDN.
	/// </summary>
	public class DN : ICloneable
	{
		private readonly ArrayList _rdns = new ArrayList();

		public DN()
		{
		}

		public DN(string dnString)
		{
			if (string.IsNullOrEmpty(dnString))
				return;

			var current = new StringBuilder();
			for (int i = 0; i < dnString.Length; i++)
			{
				char c = dnString[i];
				if (c == '\\' && i + 1 < dnString.Length)
				{
					current.Append(c).Append(dnString[++i]);
				}
				else if (c == ',' || c == ';')
				{
					_rdns.Add(new RDN(current.ToString()));
					current.Clear();
				}
				else
				{
					current.Append(c);
				}
			}
			_rdns.Add(new RDN(current.ToString()));
		}

		public ArrayList RDNs { get { return _rdns; } }

		/// <summary>The DN without its first RDN; a DN of one RDN has an empty parent.</summary>
		public DN Parent
		{
			get
			{
				var parent = new DN();
				for (int i = 1; i < _rdns.Count; i++)
					parent._rdns.Add(_rdns[i]);
				return parent;
			}
		}

		/// <summary>Adds the RDN in front, making the DN a child of what it was.</summary>
		public void addRDN(RDN rdn)
		{
			_rdns.Insert(0, rdn);
		}

		public object Clone()
		{
			var clone = new DN();
			clone._rdns.AddRange(_rdns);
			return clone;
		}

		public override string ToString()
		{
			return string.Join(",", _rdns.OfType<RDN>().Select(rdn => rdn.ToString()));
		}

		public static implicit operator string(DN dn)
		{
			return dn == null ? null : dn.ToString();
		}
	}

	/// <summary>One "type=value" part of a distinguished name.</summary>
	public class RDN
	{
		private readonly string _type;
		private readonly string _value;

		public RDN(string rdn)
		{
			var index = rdn.IndexOf('=');
			if (index < 0)
				throw new ArgumentException("An RDN has the form type=value.", "rdn");
			_type = rdn.Substring(0, index).Trim();
			_value = rdn.Substring(index + 1).Trim();
		}

		public string Value { get { return _value; } }

		public override string ToString()
		{
			return _type + "=" + _value;
		}
	}
}
