using System;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint;

/// <summary>
/// Pairs a decal with its paint layer; both fields are required when loading.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal record struct DecalInfo(int Layer, Decal Decal) : IEquatable<DecalInfo>
{
	[Serialize]
	public int Layer = Layer;

	[Serialize]
	public Decal Decal = Decal;
}
