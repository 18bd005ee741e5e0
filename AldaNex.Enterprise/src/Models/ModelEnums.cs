namespace AldaNex.Enterprise.Models
{
	public enum ProvisionGroupScope
	{
		None,
		Unknown,
		Global,
		Universal
	}

	public enum ProvisionGroupType
	{
		None,
		Unknown,
		Security
	}

	/// <summary>An attribute's syntax, named as in ActiveDirectorySyntax so that schema syntaxes map by name.</summary>
	public enum DirectorySyntax
	{
		CaseExactString,
		CaseIgnoreString,
		NumericString,
		DirectoryString,
		OctetString,
		SecurityDescriptor,
		Int,
		Int64,
		Bool,
		Oid,
		GeneralizedTime,
		UtcTime,
		DN,
		DNWithBinary,
		DNWithString,
		Enumeration,
		IA5String,
		PrintableString,
		Sid,
		AccessPointDN,
		ORName,
		PresentationAddress,
		ReplicaLink
	}

	public enum DirectoryAttributeValueFormat
	{
		Guid,
		Base64,
		Hex,
		DateTime
	}

	/// <summary>The DateTimeKind a DateTime output is given; None leaves it in UTC.</summary>
	public enum DirectoryAttributeValueFormatKind
	{
		None,
		Utc,
		Local
	}
}

namespace AldaNex.Enterprise.Models
{
	/// <summary>Which set of workers a connector runs; each profile is a distinct key of the worker lists.</summary>
	public enum ConnectorProfile
	{
		Legacy,
		Logging,
		Defined,
		Discovery,
		Maintenance,
		Production,
		AldaNexSso,
		PrimaryActive,
		SecondaryPassive,
		Source,
		Active
	}

	/// <summary>How directory changes are picked up: change notifications, or DirSync cookie polling.</summary>
	public enum MethodOfChangeNotification
	{
		Notification,
		DirSync,
		DirectorySyncCookie = DirSync
	}
}
