/*
 * Serializable placement of a roof decal: the decal ID, a grid location, a quarter-turn rotation
 * from 0 to 3 and a horizontal flip. Its size comes from the matching roof decal definition in
 * ShipRules. The mirror methods return reflected copies within the ship bounds. FlipAndRotateUVs
 * applies the flip and then the rotation to a quad's texture coordinates.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Paint;

[ReflectiveSerialization(Explicit = true)]
internal record struct Decal : IEquatable<Decal>
{
	[Serialize]
	public string ID;

	[Serialize]
	public IntVector2 Location;

	[Serialize(Optional = true)]
	public int Rotation;

	[Serialize(Optional = true)]
	public bool FlipX;

	public Decal(string id, IntVector2 loc, int rot, bool flipX)
	{
		ID = id;
		Location = loc;
		Rotation = rot;
		FlipX = flipX;
	}

	[GenericConstructor]
	private Decal(GenericSerialReader reader)
	{
		ID = reader.ReadFromPath<string>("ID");
		Location = reader.ReadFromPath<IntVector2>("Location");
		Rotation = reader.ReadOptionalFromPath("Rotation", 0);
		FlipX = reader.ReadOptionalFromPath("FlipX", value: false);
		// A vertical flip is stored as a horizontal flip plus a half turn. For example, rotation 3
		// with FlipY becomes (3 + 2) % 4 = 1 with FlipX toggled.
		if (reader.ReadOptionalFromPath("FlipY", value: false))
		{
			FlipX = !FlipX;
			Rotation = (Rotation + 2) % 4;
		}
	}

	/// <summary>
	/// The binary form reads ID, Location, Rotation and FlipX in that fixed order, and has no FlipY
	/// field.
	/// </summary>
	[BinaryConstructor]
	private Decal(Halfling.Serialization.Binary.BinarySerializer s, System.IO.BinaryReader reader)
	{
		ID = s.Read<string>(reader);
		Location = s.Read<IntVector2>(reader);
		Rotation = s.Read<int>(reader);
		FlipX = s.Read<bool>(reader);
	}

	public readonly IntRect GetRect(ShipRules shipRules)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		IntVector2 value = GetSize(shipRules);
		return new IntRect(in Location, in value);
	}

	public readonly IntVector2 GetSize(ShipRules shipRules)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		// Throws if ID has no entry in RoofDecals; the size returned depends on Rotation.
		return shipRules.Roofs.RoofDecals[ID].GetSize(Rotation);
	}

	public readonly Decal MirrorX(ShipRules shipRules, Range<int> shipBounds)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		Decal result = this;
		// Reflects the decal's span across the bounds: with bounds 0 to 10, X = 2 and width 3, the
		// new X is 0 + (10 - 2) - 3 = 5, so the span 2..5 becomes 5..8.
		result.Location.X = shipBounds.Min + (shipBounds.Max - Location.X) - GetSize(shipRules).X;
		result.FlipX = !FlipX;
		// Toggling FlipX mirrors the image; quarter turns 1 and 3 must also swap to keep the
		// reflection consistent.
		switch (Rotation)
		{
		case 1:
			result.Rotation = 3;
			break;
		case 3:
			result.Rotation = 1;
			break;
		}
		return result;
	}

	public readonly Decal MirrorY(ShipRules shipRules, Range<int> shipBounds)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		Decal result = this;
		result.Location.Y = shipBounds.Min + (shipBounds.Max - Location.Y) - GetSize(shipRules).Y;
		// A vertical mirror is a horizontal flip plus a half turn, so FlipX toggles and rotations
		// 0 and 2 swap.
		result.FlipX = !FlipX;
		switch (Rotation)
		{
		case 0:
			result.Rotation = 2;
			break;
		case 2:
			result.Rotation = 0;
			break;
		}
		return result;
	}

	public readonly Decal MirrorNESW(ShipRules shipRules, Range<int> shipBounds)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		// Swaps axes: the new X comes from Y and the height, the new Y from X and the width;
		// rotations pair 0 with 1 and 2 with 3.
		int height = GetSize(shipRules).Y;
		return new Decal(ID, new IntVector2(x: shipBounds.Min + (shipBounds.Max - Location.Y) - height, y: shipBounds.Min + (shipBounds.Max - Location.X) - GetSize(shipRules).X), Rotation switch
		{
			0 => 1, 
			1 => 0, 
			2 => 3, 
			3 => 2, 
			_ => throw new InvalidOperationException("Rotation must be in the range [0, 3]."), 
		}, !FlipX);
	}

	public readonly Decal MirrorNWSE(ShipRules shipRules, Range<int> shipBounds)
	{
		if (shipRules == null)
		{
			throw new ArgumentNullException("shipRules");
		}
		// Rotation r becomes 3 - r, and FlipX is toggled.
		return new Decal(ID, new IntVector2(Location.Y - shipBounds.Min - shipBounds.Max, shipBounds.Max + Location.X + shipBounds.Min), Rotation switch
		{
			0 => 3, 
			1 => 2, 
			2 => 1, 
			3 => 0, 
			_ => throw new InvalidOperationException("Rotation must be in the range [0, 3]."), 
		}, !FlipX);
	}

	public readonly void FlipAndRotateUVs(ref Quad quad)
	{
		// The flip is applied before the rotation, so swapping these steps would give a different
		// result for rotated, flipped decals.
		if (FlipX)
		{
			Util.Swap(ref quad.V1.TextureUV, ref quad.V2.TextureUV);
			Util.Swap(ref quad.V3.TextureUV, ref quad.V4.TextureUV);
		}
		switch (Rotation)
		{
		case 0:
			break;
		// A quarter turn cycles the corner UVs: V1 takes V3, V2 takes V1, V4 takes V2 and V3 takes
		// V4.
		case 1:
		{
			Vector2 textureUV3 = quad.V3.TextureUV;
			quad.V3.TextureUV = quad.V4.TextureUV;
			quad.V4.TextureUV = quad.V2.TextureUV;
			quad.V2.TextureUV = quad.V1.TextureUV;
			quad.V1.TextureUV = textureUV3;
			break;
		}
		// A half turn swaps diagonally opposite corners.
		case 2:
			Util.Swap(ref quad.V1.TextureUV, ref quad.V4.TextureUV);
			Util.Swap(ref quad.V2.TextureUV, ref quad.V3.TextureUV);
			break;
		// This is the inverse of the rotation 1 cycle.
		case 3:
		{
			Vector2 textureUV2 = quad.V1.TextureUV;
			quad.V1.TextureUV = quad.V2.TextureUV;
			quad.V2.TextureUV = quad.V4.TextureUV;
			quad.V4.TextureUV = quad.V3.TextureUV;
			quad.V3.TextureUV = textureUV2;
			break;
		}
		default:
			throw new InvalidOperationException("Invalid decal rotation.");
		}
	}
}
