using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Logic;

/// <summary>
/// Which components a <see cref="BuffMultiProxyHandler{TComponent}"/> gathers: on every part that
/// provides the part with the buff type, the component with the given ID.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BuffMultiProxyRules
{
	[PortableHash] public BuffType BuffType;

	/// <summary>The component, on each providing part, to gather.</summary>
	[Serialize, PortableHash] public ID<PartComponentRules> ComponentID;

	[GenericConstructor]
	protected BuffMultiProxyRules(GenericSerialReader reader, ProgressTracker? pt)
	{
		// The buff type is read by ID and resolved in the loaded rules.
		reader.ReflectiveRead(this, false, pt);

		var buffTypeID = reader.ReadFromPath<string>("BuffType");
		BuffType = GameApp.Rules.Buffs[buffTypeID];
	}
}
