using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Resources;

/// <summary>
/// One kind of resource (listed in Rules.Resources and looked up by ID): its names and icon, its
/// prices, how much of it a nugget or a crew member carries at once, how it stacks in flexible
/// storage, and the chance that it drops as nuggets.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceRules
{
	/// <summary>
	/// Stands for every stackable resource at once: sources of stackable resources are also filed
	/// under it, and a part that takes it takes any stackable resource.
	/// </summary>
	public static readonly ID<ResourceRules> Stackable = new ID<ResourceRules>("Stackable");

	[Serialize, PortableHash]
	public ID<ResourceRules> ID;

	[Serialize]
	public KeyString NameKey;
	/// <summary>Null when the plural is the same as the name.</summary>
	[Serialize(Optional = true)]
	public KeyString? PluralNameKey;
	[Serialize(Optional = true)]
	public KeyString? DescriptionKey;

	[Serialize]
	public ISprite Icon;

	/// <summary>The money one unit costs to buy.</summary>
	[Serialize, PortableHash]
	public int BuyPrice;
	/// <summary>The money one unit sells for; null when it sells for its buy price.</summary>
	[Serialize(Optional = true), PortableHash]
	public int? SellPrice;

	/// <summary>The most one nugget holds, which is also the most a crew member carries at once.</summary>
	[Serialize, PortableHash]
	public int MaxPerNugget = 1;

	/// <summary>Whether the resource is kept in flexible storage tiles, in stacks.</summary>
	[Serialize(Optional = true), PortableHash]
	public bool IsStackable;
	/// <summary>The most one tile of flexible storage holds.</summary>
	[Serialize(Optional = true), PortableHash]
	public int MaxStackSize = 1;
	/// <summary>The money it costs to set a tile of flexible storage to this resource.</summary>
	[Serialize(Optional = true), PortableHash]
	public int StackCost;

	/// <summary>Whether what a removed storage held goes back to the ship's other storages.</summary>
	[Serialize(Optional = true), PortableHash]
	public bool ReturnToStorage = true;
	/// <summary>Whether a crew member drops what a delivery could not place, instead of keeping it.</summary>
	[Serialize(Optional = true), PortableHash]
	public bool LoseExcessOnDelivery;

	[Serialize, PortableHash]
	public NuggetDropRates DropRates;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? StackReceiveMediaEffects;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules? StackPickupMediaEffects;

	/// <summary>The name under which <see cref="Icon"/> is known to rich text.</summary>
	public string TextIconName => $"resource_{ID}";
	public string TextIconXml => $"<image name='{TextIconName}'/>";

	[GenericConstructor]
	ResourceRules(GenericSerialReader reader, ProgressTracker pt)
	{
		reader.ReflectiveRead(this, false, pt);

		if (MaxPerNugget < 1)
			throw new DeserializeException($"Resource '{ID}' must have a MaxPerNugget of at least 1.");

		// Register by ID. Rules.Resources is read in parallel, hence the lock.
		var resourcesByID = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<ResourceRules>, ResourceRules>>();
		lock (resourcesByID)
		{
			if (resourcesByID.ContainsKey(ID))
				throw new DeserializeException($"Duplicate resource ID '{ID}'.");
			resourcesByID.Add(ID, this);
		}

		if (Icon != null)
			TextAssetLibrary.AddImage(TextIconName, Icon, false);
	}

	public string GetPluralName() => (PluralNameKey ?? NameKey).Text;

	/// <summary>An amount of this resource in rich text: its icon and the amount.</summary>
	public string GetXmlResourceString(int amount) => $"{TextIconXml}{amount:n0}";

	/// <summary>A cost in this resource in rich text; a negative cost is a refund, shown without its sign after a "+".</summary>
	public string GetXmlResourceCostString(int cost) => cost < 0 ? $"{TextIconXml}+{-cost:n0}" : GetXmlResourceString(cost);

	/// <summary>
	/// A cost in this resource in rich text, with the amount shown as bad when less than the cost
	/// is available.
	/// </summary>
	public string GetXmlResourceCostString(int cost, int available)
	{
		if (cost <= available)
			return GetXmlResourceCostString(cost);
		return $"{TextIconXml}<bad>{cost:n0}</bad>";
	}

	public override string ToString() => ID.ToString();

	/// <summary>
	/// The chances (0 to 1) that each unit of the resource drops as a nugget, by what it came from.
	/// The player's chances, when unset, are the same as everyone's.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class NuggetDropRates
	{
		[Serialize(Optional = true), PortableHash] public float PartDestroyed;
		[Serialize(Optional = true), PortableHash] public float? PlayerPartDestroyed;
		[Serialize(Optional = true), PortableHash] public float PartSalvaged;
		[Serialize(Optional = true), PortableHash] public float? PlayerPartSalvaged;
		[Serialize(Optional = true), PortableHash] public float StorageDestroyed;
		[Serialize(Optional = true), PortableHash] public float? PlayerStorageDestroyed;
		[Serialize(Optional = true), PortableHash] public float StorageSalvaged;
		[Serialize(Optional = true), PortableHash] public float? PlayerStorageSalvaged;
		/// <summary>Null: the storage chances apply to what killed crew carried.</summary>
		[Serialize(Optional = true), PortableHash] public float? CrewKilled;
		[Serialize(Optional = true), PortableHash] public float? PlayerCrewKilled;
		/// <summary>The share of the cost of a damaged part that repairing it before salvage costs.</summary>
		[Serialize(Optional = true), PortableHash] public float PartRepairCost;
		[Serialize(Optional = true), PortableHash] public float? PlayerPartRepairCost;
	}
}
