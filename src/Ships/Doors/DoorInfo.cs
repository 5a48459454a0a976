/*
 * Identifies a door by its rules and location, so the matching live or blueprint door can be found
 * on a ship, doors can be sorted, and a location can be mirrored across the ship bounds. Ordering
 * uses only the location, while equality and hashing use both rules and location. It is saved by
 * ship and door rule IDs the same way Door is, and any CommonBaseDoor converts to it implicitly.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Garvetix;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Scripting;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Doors;

[ReflectiveSerialization(Explicit = true)]
internal struct DoorInfo : IComparable<DoorInfo>, IGenericSerializable, IGenericContentDeserializable, IEquatable<DoorInfo>
{
	[Serialize]
	public DoorRules Rules;

	[Serialize]
	public DoorLocation Location;

	public DoorInfo(DoorRules rules, DoorLocation loc)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("rules");
		}
		Rules = rules;
		Location = loc;
	}

	public DoorInfo(CommonBaseDoor door)
	{
		if (door == null)
		{
			throw new ArgumentNullException("door");
		}
		Rules = door.Rules;
		Location = door.Location;
	}

	/// <summary>
	/// Two infos with different rules at the same location compare as 0 but are not equal.
	/// </summary>
	public readonly int CompareTo(DoorInfo other)
	{
		return Location.CompareTo(other.Location);
	}

	public readonly Door GetDoor(Ship ship)
	{
		return ship.Doors.GetExactDoor(Rules, Location);
	}

	public readonly TDoor GetDoor<TDoor, TPart>(CommonBaseDoorsManager<TDoor, TPart> doors) where TDoor : CommonBaseDoor where TPart : CommonBasePart
	{
		return doors.GetExactDoor(Rules, Location);
	}

	public readonly BlueprintDoor GetBlueprintDoor(Ship ship)
	{
		return ship.BlueprintDoors.GetExactDoor(Rules, Location);
	}

	/// <summary>
	/// Each mirror copies the struct and changes only Location; the rules stay the same.
	/// </summary>
	public readonly DoorInfo MirrorX(Range<int> shipBounds)
	{
		DoorInfo result = this;
		result.Location = Location.FlipX(shipBounds);
		return result;
	}

	public readonly DoorInfo MirrorY(Range<int> shipBounds)
	{
		DoorInfo result = this;
		result.Location = Location.FlipY(shipBounds);
		return result;
	}

	public readonly DoorInfo MirrorNESW(Range<int> shipBounds)
	{
		DoorInfo result = this;
		result.Location = Location.FlipNESW(shipBounds);
		return result;
	}

	public readonly DoorInfo MirrorNWSE(Range<int> shipBounds)
	{
		DoorInfo result = this;
		result.Location = Location.FlipNWSE(shipBounds);
		return result;
	}

	readonly void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
		writer.WriteToPath("RulesID", Rules.ID);
		writer.WriteToPath("Location", Location);
	}

	/// <summary>
	/// Unlike Door.LoadRules, these lookups have no null fallback.
	/// </summary>
	void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		ShipRules shipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID"));
		Rules = shipRules.DoorsByID[reader.ReadFromPath<ID<DoorRules>>("RulesID")];
		Location = reader.ReadFromPath<DoorLocation>("Location");
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator DoorInfo(CommonBaseDoor door)
	{
		return new DoorInfo(door.Rules, door.Location);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	[return: NotNullIfNotNull("door")]
	public static implicit operator DoorInfo?(CommonBaseDoor door)
	{
		if (door == null)
		{
			return null;
		}
		return new DoorInfo(door.Rules, door.Location);
	}

	/// <summary>
	/// Produces text of the form DoorInfo { Rules = ..., Location = ... }.
	/// </summary>
	public override readonly string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("DoorInfo");
		builder.Append(" { ");
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}
		builder.Append('}');
		return builder.ToString();
	}

	private readonly bool PrintMembers(StringBuilder builder)
	{
		builder.Append("Rules = ");
		builder.Append(Rules);
		builder.Append(", Location = ");
		builder.Append(Location);
		return true;
	}

	public static bool operator !=(DoorInfo left, DoorInfo right)
	{
		return !(left == right);
	}

	public static bool operator ==(DoorInfo left, DoorInfo right)
	{
		return left.Equals(right);
	}

	public override readonly int GetHashCode()
	{
		// Mixes the same two fields that Equals compares, so equal values hash equal.
		return EqualityComparer<DoorRules>.Default.GetHashCode(Rules) * -1521134295 + EqualityComparer<DoorLocation>.Default.GetHashCode(Location);
	}

	public override readonly bool Equals(object obj)
	{
		return obj is DoorInfo other && Equals(other);
	}

	public readonly bool Equals(DoorInfo other)
	{
		return EqualityComparer<DoorRules>.Default.Equals(Rules, other.Rules) && EqualityComparer<DoorLocation>.Default.Equals(Location, other.Location);
	}
}
