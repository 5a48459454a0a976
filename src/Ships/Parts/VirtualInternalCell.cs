using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A pair of cells, in the part's unrotated frame, that a part joins from the inside although one
/// of them lies outside it: adjacency between them counts as internal to the part (an airlock's
/// outer cell, a docking port).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct VirtualInternalCell
{
	/// <summary>The cell outside the part.</summary>
	[Serialize]
	public IntVector2 ExternalCell;
	/// <summary>The cell of the part it joins.</summary>
	[Serialize]
	public IntVector2 InternalCell;
}
