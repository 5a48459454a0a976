using Garvetix.Game.Multiplayer;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Roles;

/// <summary>
/// A crew role of a ship: its name, colour and the priorities its crew give to each kind of job.
/// Priorities holds only the entries that differ from the ship rules' DefaultPriorities; a missing
/// key means the default.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class Role
{
	[Serialize]
	public readonly int ID;

	[Serialize]
	public string Name;

	/// <summary>
	/// Only the confirmed colour is saved; the displayed one follows local edits not yet confirmed.
	/// </summary>
	[Serialize]
	public MPValue<Color> Color;

	[Serialize(Optional = true)]
	public readonly Dictionary<PriorityKey, int> Priorities = new Dictionary<PriorityKey, int>();

	[Serialize(Optional = true)]
	public int AssignmentPriority;

	[Serialize(Optional = true)]
	public bool AutoFillFromLower;

	public Role(int id, string name, Color color)
	{
		ID = id;
		Name = name ?? throw new ArgumentNullException(nameof(name));
		Color = new MPValue<Color>(color);
	}

	[GenericConstructor]
	private Role(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
	}

	/// <summary>
	/// A copy with its own priority table, under newID, or under this role's ID when newID is null.
	/// </summary>
	public Role Clone(int? newID)
	{
		var clone = new Role(newID ?? ID, Name, Color.Confirmed);
		clone.Color = Color;
		foreach (var (key, priority) in Priorities)
		{
			clone.Priorities.Add(key, priority);
		}
		clone.AssignmentPriority = AssignmentPriority;
		clone.AutoFillFromLower = AutoFillFromLower;
		return clone;
	}

	/// <summary>
	/// True when other has the same ID and the same confirmed settings, so a role read back from
	/// a command matches the one it was recorded from.
	/// </summary>
	public bool RoleEquals(Role other)
	{
		if (other is null)
		{
			return false;
		}
		if (ReferenceEquals(this, other))
		{
			return true;
		}
		if (ID != other.ID || Name != other.Name || !Color.Confirmed.Equals(other.Color.Confirmed)
			|| AssignmentPriority != other.AssignmentPriority || AutoFillFromLower != other.AutoFillFromLower
			|| Priorities.Count != other.Priorities.Count)
		{
			return false;
		}
		foreach (var (key, priority) in Priorities)
		{
			if (!other.Priorities.TryGetValue(key, out int otherPriority) || otherPriority != priority)
			{
				return false;
			}
		}
		return true;
	}

	public override string ToString() => $"{Name} ({ID})";
}
