/*
 * Holds the serialized and portably hashed rules of a chainable component: an optional location, a
 * rotation and the ID of the component it chains to. GetTotalRotation adds up rotations along that
 * chain.
 */
using System;

namespace Garvetix.Ships.Parts
{
	[Halfling.Serialization.ReflectiveSerialization(Explicit = true)]
	[Halfling.PortableHashing.ReflectivePortableHashing(Explicit = true)]
	internal abstract class ChainablePartComponentRules : PartComponentRules
	{
		[Halfling.Serialization.Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public Halfling.Geometry.Vector2 Location;

		[Halfling.Serialization.Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public Halfling.Geometry.Direction Rotation;

		[Halfling.Serialization.Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public Garvetix.Data.ID<PartComponentRules>? ChainedTo;

		public override Halfling.Geometry.Direction GetTotalRotation(PartRules part)
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}
			if (ChainedTo.HasValue)
			{
				// Recursion follows ChainedTo links until it reaches a component that has none. A
				// component with Rotation 30 chained to an unchained one with Rotation 60 totals
				// 90.
				PartComponentRules obj = part.ComponentsByID[ChainedTo.Value];
				return obj.GetTotalRotation(part) + Rotation;
			}
			return Rotation;
		}
	}
}
