/*
 * Serializable address with its barriers. GetCheckedBarriers sorts the Barriers list in place by
 * group, then by name, and sets HasGroups if any barrier has a group; neither flag is serialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalriVel.Models;

public class Address
{
	public bool ClaimEnablePin { get; set; }
	public bool ClaimEnableCarNumber { get; set; }

	public bool ClaimEnablePinAndComment { get; set; }
	public bool EnableContracts { get; set; }

	public List<EBarrier> Barriers { get; set; }
	public int Id { get; set; }

	/// <summary>
	/// The JSON field "Address" maps to Name.
	/// </summary>
	[JsonPropertyName("Address")]
	public string Name { get; set; }
	public string Notification { get; set; }

	[JsonIgnore]
	public bool IsSorted { get; set; }
	[JsonIgnore]
	public bool HasGroups { get; set; }

	public Address()
	{
		Barriers = new List<EBarrier>();
	}

	public List<EBarrier> GetCheckedBarriers()
	{
		// IsSorted is only read here, so the sort and the HasGroups check repeat on every call
		// until some caller sets it to true.
		if (!IsSorted)
		{
			Barriers.Sort(CompareBarriers);
			HasGroups = Barriers.Any(b => !string.IsNullOrEmpty(b.GroupName));
		}
		return Barriers;
	}

	static int CompareBarriers(EBarrier a, EBarrier b)
	{
		// Culture-sensitive comparison in which null sorts first, so ungrouped barriers lead;
		// (null, "B") comes before ("East", "A").
		var cmp = string.Compare(a?.GroupName, b?.GroupName);
		if (cmp != 0) return cmp;
		return string.Compare(a?.Name, b?.Name);
	}
}
