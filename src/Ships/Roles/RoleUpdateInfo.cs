/*
 * Holds a batch of pending edits to one ship's crew roles, kept in pooled, reference-counted,
 * serializable form. The Set, Add, Remove and Move methods compare each request with the ship's
 * current state, record the value it changes from, and skip edits that would change nothing.
 * CanApply replays the structural edits on a scratch copy of the role list and checks every
 * recorded from-value against the live ship. Apply then performs the edits in a fixed order, and
 * Reverse builds the undoing batch. Instances come from Alloc or ReadFrom and go back to the pool
 * through Destroy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Halfling;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal partial class RoleUpdateInfo : ReferenceCounted, Halfling.ICloneable<RoleUpdateInfo>, ICloneable
{
	/// <summary>
	/// The target ship is serialized under the alias "Ship". It stays null until Alloc or
	/// deserialization sets it, and every member that reads Ship throws InvalidOperationException
	/// while it is null.
	/// </summary>
	[Serialize(Alias = "Ship")]
	private Ship? p_ship;

	/// <summary>
	/// Each queued removal holds the role and its index at queue time. Removals run in list order,
	/// so each index refers to the list as left by the removals before it.
	/// </summary>
	[Serialize]
	public readonly List<RoleInfo> RolesToRemove = new List<RoleInfo>();

	[Serialize]
	public readonly List<RoleInfo> RolesToAdd = new List<RoleInfo>();

	/// <summary>
	/// Moves also run in list order. Each one checks and uses indices in the list as left by the
	/// earlier moves.
	/// </summary>
	[Serialize]
	public readonly List<RoleMove> RolesToMove = new List<RoleMove>();

	/// <summary>
	/// These changes are kept in hash sets, so equal entries collapse into one and order carries no
	/// meaning. MatchesUpdates compares them as sets.
	/// </summary>
	[Serialize]
	public readonly HashSet<SourceRoleChange> SourceRoleChanges = new HashSet<SourceRoleChange>();

	[Serialize]
	public readonly HashSet<SourceTargetChange> SourceTargetAdds = new HashSet<SourceTargetChange>();

	[Serialize]
	public readonly HashSet<SourceTargetChange> SourceTargetRemoves = new HashSet<SourceTargetChange>();

	[Serialize]
	public readonly HashSet<RoleNameChange> NameChanges = new HashSet<RoleNameChange>();

	[Serialize]
	public readonly HashSet<RoleColorChange> ColorChanges = new HashSet<RoleColorChange>();

	[Serialize]
	public readonly HashSet<RolePriorityChange> PriorityChanges = new HashSet<RolePriorityChange>();

	[Serialize]
	public readonly HashSet<RoleAssignmentPriorityChange> AssignmentPriorityChanges = new HashSet<RoleAssignmentPriorityChange>();

	[Serialize]
	public readonly HashSet<RoleToggleChange> AutoFillChanges = new HashSet<RoleToggleChange>();

	public Ship Ship => p_ship ?? throw new InvalidOperationException("RoleUpdateInfo isn't associated with a ship.");

	[MemberNotNullWhen(true, "p_ship")]
	public bool HasShip
	{
		[MemberNotNullWhen(true, "p_ship")]
		get
		{
			return p_ship != null;
		}
	}

	public bool HasModifications
	{
		get
		{
			// True when any of the eleven change collections holds at least one entry.
			if (RolesToAdd.Count <= 0 && RolesToRemove.Count <= 0 && RolesToMove.Count <= 0 && SourceRoleChanges.Count <= 0 && SourceTargetAdds.Count <= 0 && SourceTargetRemoves.Count <= 0 && NameChanges.Count <= 0 && ColorChanges.Count <= 0 && PriorityChanges.Count <= 0 && AssignmentPriorityChanges.Count <= 0)
			{
				return AutoFillChanges.Count > 0;
			}
			return true;
		}
	}

	static RoleUpdateInfo()
	{
		// The constructor is private, so instances come only from the pool. The initializer sets
		// the reference count back to 1 each time the pool hands one out.
		ObjectPool<RoleUpdateInfo>.Allocator = () => new RoleUpdateInfo();
		ObjectPool<RoleUpdateInfo>.Initializer = delegate(ref RoleUpdateInfo rui)
		{
			rui._refCount = 1;
		};
	}

	private RoleUpdateInfo()
	{
	}

	/// <summary>
	/// Compares the two ships, then the three lists element by element in order, then the hash sets
	/// without regard to order. It throws when either batch has no ship, because it reads Ship on
	/// both.
	/// </summary>
	public bool MatchesUpdates(RoleUpdateInfo other)
	{
		if (other == null)
		{
			throw new ArgumentNullException("other");
		}
		return (Ship == other.Ship && RolesToAdd.SequenceEqual(other.RolesToAdd) && RolesToRemove.SequenceEqual(other.RolesToRemove) && RolesToMove.SequenceEqual(other.RolesToMove) && SourceRoleChanges.SetEquals(other.SourceRoleChanges) && SourceTargetAdds.SetEquals(other.SourceTargetAdds) && SourceTargetRemoves.SetEquals(other.SourceTargetRemoves) && NameChanges.SetEquals(other.NameChanges) && ColorChanges.SetEquals(other.ColorChanges) && PriorityChanges.SetEquals(other.PriorityChanges) && AssignmentPriorityChanges.SetEquals(other.AssignmentPriorityChanges)) && AutoFillChanges.SetEquals(other.AutoFillChanges);
	}

	object ICloneable.Clone()
	{
		return Clone();
	}

	public RoleUpdateInfo Clone()
	{
		// Shares the ship and copies every entry into a fresh pooled instance. The clone starts
		// with its own reference count of 1.
		RoleUpdateInfo roleUpdateInfo = Alloc(Ship);
		roleUpdateInfo.RolesToAdd.AddRange(RolesToAdd);
		roleUpdateInfo.RolesToRemove.AddRange(RolesToRemove);
		roleUpdateInfo.RolesToMove.AddRange(RolesToMove);
		roleUpdateInfo.SourceRoleChanges.AddRange(SourceRoleChanges);
		roleUpdateInfo.SourceTargetAdds.AddRange(SourceTargetAdds);
		roleUpdateInfo.SourceTargetRemoves.AddRange(SourceTargetRemoves);
		roleUpdateInfo.NameChanges.AddRange(NameChanges);
		roleUpdateInfo.ColorChanges.AddRange(ColorChanges);
		roleUpdateInfo.PriorityChanges.AddRange(PriorityChanges);
		roleUpdateInfo.AssignmentPriorityChanges.AddRange(AssignmentPriorityChanges);
		roleUpdateInfo.AutoFillChanges.AddRange(AutoFillChanges);
		return roleUpdateInfo;
	}

	public void Clear()
	{
		RolesToAdd.Clear();
		RolesToRemove.Clear();
		RolesToMove.Clear();
		SourceRoleChanges.Clear();
		SourceTargetAdds.Clear();
		SourceTargetRemoves.Clear();
		NameChanges.Clear();
		ColorChanges.Clear();
		PriorityChanges.Clear();
		AssignmentPriorityChanges.Clear();
		AutoFillChanges.Clear();
	}

	public RoleUpdateInfo Reverse()
	{
		// Builds the inverse batch: additions become removals, removals become additions, target
		// adds and removes swap, and every value change is reversed entry by entry.
		RoleUpdateInfo roleUpdateInfo = Alloc(Ship);
		// Removals are replayed backwards so each index is valid again. For example, removals at
		// indices 4 and then 2 come back as inserts at 2 and then 4.
		for (int i = RolesToRemove.Count - 1; i >= 0; i--)
		{
			roleUpdateInfo.RolesToAdd.Add(RolesToRemove[i]);
		}
		for (int i = RolesToAdd.Count - 1; i >= 0; i--)
		{
			roleUpdateInfo.RolesToRemove.Add(RolesToAdd[i]);
		}
		// Moves are reversed individually and also replayed from last to first, so the latest move
		// is undone first.
		for (int i = RolesToMove.Count - 1; i >= 0; i--)
		{
			roleUpdateInfo.RolesToMove.Add(RolesToMove[i].Reverse());
		}
		foreach (SourceRoleChange sourceRoleChange in SourceRoleChanges)
		{
			roleUpdateInfo.SourceRoleChanges.Add(sourceRoleChange.Reverse());
		}
		foreach (SourceTargetChange sourceTargetAdd in SourceTargetAdds)
		{
			roleUpdateInfo.SourceTargetRemoves.Add(sourceTargetAdd);
		}
		foreach (SourceTargetChange sourceTargetRemove in SourceTargetRemoves)
		{
			roleUpdateInfo.SourceTargetAdds.Add(sourceTargetRemove);
		}
		foreach (RoleNameChange nameChange in NameChanges)
		{
			roleUpdateInfo.NameChanges.Add(nameChange.Reverse());
		}
		foreach (RoleColorChange colorChange in ColorChanges)
		{
			roleUpdateInfo.ColorChanges.Add(colorChange.Reverse());
		}
		foreach (RolePriorityChange priorityChange in PriorityChanges)
		{
			roleUpdateInfo.PriorityChanges.Add(priorityChange.Reverse());
		}
		foreach (RoleAssignmentPriorityChange assignmentPriorityChange in AssignmentPriorityChanges)
		{
			roleUpdateInfo.AssignmentPriorityChanges.Add(assignmentPriorityChange.Reverse());
		}
		foreach (RoleToggleChange autoFillChange in AutoFillChanges)
		{
			roleUpdateInfo.AutoFillChanges.Add(autoFillChange.Reverse());
		}
		return roleUpdateInfo;
	}

	/// <summary>
	/// Validates against a scratch copy of the role list and an ID map, so the ship is never
	/// touched. The structural edits are simulated in the same order Apply uses: moves, removals,
	/// additions.
	/// </summary>
	public bool CanApply()
	{
		using TempList<Role> roles = TempList<Role>.Alloc(Ship.Roles);
		using TempDictionary<int, Role> rolesByID = TempDictionary<int, Role>.Alloc();
		rolesByID.AddRange(Ship.Roles.Select((Role r) => new KeyValuePair<int, Role>(r.ID, r)));
		foreach (RoleMove move in RolesToMove)
		{
			if (!rolesByID.TryGetValue(move.RoleID, out var movedRole))
			{
				return false;
			}
			// The move must start from a valid index, and the role found at that index must still
			// be the one recorded.
			if (move.FromIndex < 0 || move.FromIndex > roles.Count - 1 || roles[move.FromIndex].ID != move.RoleID)
			{
				return false;
			}
			// ToIndex must fall within Count-1. After RemoveAt the list is one shorter, so
			// inserting at Count-1 places the role at the end.
			if (move.ToIndex < 0 || move.ToIndex > roles.Count - 1)
			{
				return false;
			}
			roles.RemoveAt(move.FromIndex);
			roles.Insert(move.ToIndex, movedRole);
		}
		foreach (RoleInfo removal in RolesToRemove)
		{
			// Refuses a removal that would leave no roles, counting the pending additions. With
			// one role and no additions this fails. With one role and one addition it passes.
			if (roles.Count + RolesToAdd.Count <= 1)
			{
				return false;
			}
			if (removal.Index < 0 || removal.Index >= roles.Count)
			{
				return false;
			}
			Role role = roles[removal.Index];
			if (!role.RoleEquals(removal.Role))
			{
				return false;
			}
			roles.RemoveAt(removal.Index);
			// The removed ID is dropped from the map, so a later addition may reuse it. AddRoles
			// relies on this when it replaces roles and keeps their IDs.
			rolesByID.Remove(removal.Role.ID);
		}
		foreach (RoleInfo addition in RolesToAdd)
		{
			// Additions may not grow the list past 50 roles.
			if (roles.Count >= 50)
			{
				return false;
			}
			// An addition index may equal Count, which appends. A moved role may not use that
			// index.
			if (addition.Index < 0 || addition.Index > roles.Count || rolesByID.ContainsKey(addition.Role.ID))
			{
				return false;
			}
			roles.Insert(addition.Index, addition.Role);
			rolesByID.Add(addition.Role.ID, addition.Role);
		}
		foreach (SourceRoleChange sourceRoleChange in SourceRoleChanges)
		{
			if (!rolesByID.ContainsKey(sourceRoleChange.ToRoleID))
			{
				return false;
			}
			// A part with no recorded role counts as belonging to the default role.
			if (!Ship.Metadata.CrewSourceRoles.TryGetValue(new PartSaveData(sourceRoleChange.SourcePart), out var currentRoleID))
			{
				currentRoleID = Ship.Roles.DefaultRole.ID;
			}
			if (currentRoleID != sourceRoleChange.FromRoleID)
			{
				return false;
			}
		}
		foreach (SourceTargetChange sourceTargetAdd in SourceTargetAdds)
		{
			// A target pair may be added only if it is absent from the metadata, and removed only
			// if it is present.
			if (Ship.Metadata.CrewSourceTargets.Contains(new PartSaveData(sourceTargetAdd.SourcePart), new PartSaveData(sourceTargetAdd.TargetPart)))
			{
				return false;
			}
		}
		foreach (SourceTargetChange sourceTargetRemove in SourceTargetRemoves)
		{
			if (!Ship.Metadata.CrewSourceTargets.Contains(new PartSaveData(sourceTargetRemove.SourcePart), new PartSaveData(sourceTargetRemove.TargetPart)))
			{
				return false;
			}
		}
		foreach (RolePriorityChange priorityChange in PriorityChanges)
		{
			if (!rolesByID.TryGetValue(priorityChange.RoleID, out var priorityRole))
			{
				return false;
			}
			if (!priorityRole.Priorities.TryGetValue(priorityChange.PriorityKey, out var currentPriority))
			{
				// A missing priority entry means the role uses the ship's default for that key.
				currentPriority = Ship.Rules.DefaultPriorities[priorityChange.PriorityKey];
			}
			if (currentPriority != priorityChange.FromPriority)
			{
				return false;
			}
		}
		foreach (RoleAssignmentPriorityChange assignmentPriorityChange in AssignmentPriorityChanges)
		{
			if (!rolesByID.TryGetValue(assignmentPriorityChange.RoleID, out var assignmentRole))
			{
				return false;
			}
			if (assignmentRole.AssignmentPriority != assignmentPriorityChange.FromPriority)
			{
				return false;
			}
		}
		foreach (RoleToggleChange autoFillChange in AutoFillChanges)
		{
			if (!rolesByID.TryGetValue(autoFillChange.RoleID, out var autoFillRole))
			{
				return false;
			}
			if (autoFillRole.AutoFillFromLower != autoFillChange.FromToggle)
			{
				return false;
			}
		}
		// Name and colour changes are checked last, against the live ship's roles.
		return CanApplyOptimistic();
	}

	/// <summary>
	/// Performs every change without validation, so call CanApply first. The order of moves, then
	/// removals, then additions matches the simulation in CanApply.
	/// </summary>
	public void Apply()
	{
		foreach (RoleMove move in RolesToMove)
		{
			Role roleByID = Ship.Roles.GetRoleByID(move.RoleID);
			Ship.Roles.MoveRole(roleByID, move.ToIndex);
		}
		foreach (RoleInfo removal in RolesToRemove)
		{
			// Removes by ID, so the stored index is used only by CanApply and Reverse.
			Ship.Roles.RemoveRole(removal.Role.ID);
		}
		foreach (RoleInfo addition in RolesToAdd)
		{
			Role role = addition.Role.Clone(null);
			Ship.Roles.InsertRole(addition.Index, role);
			Ship.Crew.RefreshCrewGraphicsWithRole(role);
			CrewSource.RefreshSourceColorsWithRole(Ship, role);
		}
		foreach (SourceRoleChange sourceRoleChange in SourceRoleChanges)
		{
			PartInfo sourcePart = sourceRoleChange.SourcePart;
			Part sourcePartInstance = sourcePart.GetPart(Ship);
			// The part may not exist on the ship. Then only the saved metadata is updated, and the
			// live CrewSource is left alone.
			CrewSource crewSource = sourcePartInstance != null ? CrewSource.GetOnPart(sourcePartInstance) : null;
			if (crewSource != null)
			{
				crewSource.RoleID = sourceRoleChange.ToRoleID;
			}
			Ship.Metadata.CrewSourceRoles[new PartSaveData(sourcePart)] = sourceRoleChange.ToRoleID;
		}
		foreach (SourceTargetChange sourceTargetAdd in SourceTargetAdds)
		{
			PartInfo sourcePart = sourceTargetAdd.SourcePart;
			Part sourcePartInstance = sourcePart.GetPart(Ship);
			CrewSource crewSource = sourcePartInstance != null ? CrewSource.GetOnPart(sourcePartInstance) : null;
			PartInfo targetPart = sourceTargetAdd.TargetPart;
			Part part = targetPart.GetPart(Ship);
			// The live source gains the target only when the target part allows it and is not
			// already targeted. The metadata pair is recorded either way.
			if (crewSource != null && part != null && part.Rules.CanBeCrewSourceTarget && !crewSource.IsTargetingPart(part))
			{
				crewSource.AddPartTarget(part);
			}
			Ship.Metadata.CrewSourceTargets.Add(new PartSaveData(sourcePart), new PartSaveData(targetPart));
		}
		foreach (SourceTargetChange sourceTargetRemove in SourceTargetRemoves)
		{
			PartInfo sourcePart = sourceTargetRemove.SourcePart;
			Part sourcePartInstance = sourcePart.GetPart(Ship);
			CrewSource crewSource = sourcePartInstance != null ? CrewSource.GetOnPart(sourcePartInstance) : null;
			PartInfo targetPart = sourceTargetRemove.TargetPart;
			Part part = targetPart.GetPart(Ship);
			if (crewSource != null && part != null && part.Rules.CanBeCrewSourceTarget && crewSource.IsTargetingPart(part))
			{
				crewSource.RemovePartTarget(part);
			}
			Ship.Metadata.CrewSourceTargets.Remove(new PartSaveData(sourcePart), new PartSaveData(targetPart));
		}
		foreach (RolePriorityChange priorityChange in PriorityChanges)
		{
			Role roleByID = Ship.Roles.GetRoleByID(priorityChange.RoleID);
			int defaultPriority = Ship.Rules.DefaultPriorities[priorityChange.PriorityKey];
			// Only non-default priorities are stored. Setting a key back to its default removes
			// the entry, which matches the fallback in CanApply and SetPriority.
			if (priorityChange.ToPriority != defaultPriority)
			{
				roleByID.Priorities[priorityChange.PriorityKey] = priorityChange.ToPriority;
			}
			else
			{
				roleByID.Priorities.Remove(priorityChange.PriorityKey);
			}
		}
		foreach (RoleAssignmentPriorityChange assignmentPriorityChange in AssignmentPriorityChanges)
		{
			Ship.Roles.GetRoleByID(assignmentPriorityChange.RoleID).AssignmentPriority = assignmentPriorityChange.ToPriority;
		}
		foreach (RoleToggleChange autoFillChange in AutoFillChanges)
		{
			Ship.Roles.GetRoleByID(autoFillChange.RoleID).AutoFillFromLower = autoFillChange.ToToggle;
		}
		// Crew fixing runs only when roles were removed, since only a removal can leave crew
		// without a role.
		if (RolesToRemove.Count > 0)
		{
			Ship.Crew.FixCrewWithNoRoles();
		}
		// Name and colour changes come last, after additions have placed any new roles on the
		// ship.
		ApplyOptimistic();
	}

	/// <summary>
	/// The name and colour changes still apply when every role they change exists and still has
	/// the name or colour they change from.
	/// </summary>
	public bool CanApplyOptimistic()
	{
		foreach (RoleNameChange nameChange in NameChanges)
		{
			if (Ship.Roles.GetRoleByID(nameChange.RoleID) is not { } role || role.Name != nameChange.FromName)
			{
				return false;
			}
		}
		foreach (RoleColorChange colorChange in ColorChanges)
		{
			if (Ship.Roles.GetRoleByID(colorChange.RoleID) is not { } role || !role.Color.Displayed.Equals(colorChange.FromColor))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Calls GetRoleByID without a null check, so CanApplyOptimistic should hold first. Colour
	/// changes also refresh the crew graphics and crew source colours that show the role.
	/// </summary>
	public void ApplyOptimistic()
	{
		foreach (RoleNameChange nameChange in NameChanges)
		{
			Role roleByID = Ship.Roles.GetRoleByID(nameChange.RoleID);
			roleByID.Name = nameChange.ToName;
		}
		foreach (RoleColorChange colorChange in ColorChanges)
		{
			Role roleByID = Ship.Roles.GetRoleByID(colorChange.RoleID);
			roleByID.Color = new MPValue<Color>(colorChange.ToColor);
			Ship.Crew.RefreshCrewGraphicsWithRole(roleByID);
			CrewSource.RefreshSourceColorsWithRole(Ship, roleByID);
		}
	}

	public void AddRole(string name, Color color, Rand rand, int? index = null)
	{
		// Uses a new random role ID. The default index appends after the pending edits: for
		// example, 5 roles, 1 pending removal and 2 pending additions give index 6.
		RolesToAdd.Add(new RoleInfo(new Role(Ship.Roles.GetNewRoleID(rand), name, color), index ?? (Ship.Roles.Count - RolesToRemove.Count + RolesToAdd.Count)));
	}

	public void AddRole(Role copyFrom, Rand rand, int? index = null)
	{
		Role clonedRole = copyFrom.Clone(Ship.Roles.GetNewRoleID(rand));
		RolesToAdd.Add(new RoleInfo(clonedRole, index ?? (Ship.Roles.Count - RolesToRemove.Count + RolesToAdd.Count)));
	}

	/// <summary>
	/// When replaceExisting is false, each role is added as a copy with a fresh ID. When it is
	/// true, every current role is queued for removal and the copies are appended from index 0.
	/// </summary>
	public void AddRoles(IEnumerable<Role> copyFrom, Rand rand, bool replaceExisting)
	{
		if (copyFrom == null)
		{
			throw new ArgumentNullException("copyFrom");
		}
		if (replaceExisting)
		{
			// Removals are queued from the highest index down, so each removal leaves the lower
			// indices it must still use unchanged.
			for (int index = Ship.Roles.Count - 1; index >= 0; index--)
			{
				RolesToRemove.Add(new RoleInfo(Ship.Roles[index], index));
			}
			foreach (Role source in copyFrom)
			{
				Role role = source;
				// Each copy tries to take over the ID of the existing role it replaces, so crew
				// sources that point at that ID keep it.
				Role copy = source.Clone(_GetRoleID() ?? Ship.Roles.GetNewRoleID(rand));
				RolesToAdd.Add(new RoleInfo(copy, RolesToAdd.Count));
				// After each append, any pending addition that repeats an earlier one's ID gets a
				// fresh ID. Otherwise the duplicate would fail the ID check in CanApply.
				for (int i = 0; i < RolesToAdd.Count - 1; i++)
				{
					RoleInfo roleInfo = RolesToAdd[i];
					for (int j = i + 1; j < RolesToAdd.Count; j++)
					{
						RoleInfo otherInfo = RolesToAdd[j];
						if (roleInfo.Role.ID == otherInfo.Role.ID)
						{
							otherInfo.Role = otherInfo.Role.Clone(Ship.Roles.GetNewRoleID(rand));
							RolesToAdd[j] = otherInfo;
							break;
						}
					}
				}
				// Matches copies to existing roles by name and occurrence. If the role is the
				// second "Gunner" in copyFrom, it gets the ID of the second existing "Gunner".
				// With no such match, the source role's own ID is used.
				int? _GetRoleID()
				{
					int sameNameCount = 0;
					foreach (Role other in copyFrom)
					{
						if (other.Name == role.Name)
						{
							sameNameCount++;
						}
						if (other == role)
						{
							break;
						}
					}
					foreach (Role existing in Ship.Roles)
					{
						if (existing.Name == role.Name)
						{
							sameNameCount--;
							if (sameNameCount == 0)
							{
								return existing.ID;
							}
						}
					}
					if (!replaceExisting)
					{
						return null;
					}
					return role.ID;
				}
			}
			return;
		}
		foreach (Role source in copyFrom)
		{
			AddRole(source, rand);
		}
	}

	public void RemoveRole(Role role)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		// Records a copy of the role with its current index, which Reverse and CanApply need.
		RolesToRemove.Add(new RoleInfo(role.Clone(null), Ship.Roles.IndexOf(role)));
		// Every crew source on the removed role is moved to the first other role. Enumerable.First
		// throws if no other role exists.
		int fallbackRoleID = Ship.Roles.First((Role r) => r != role).ID;
		foreach (CrewSource crewSource in CrewSource.GetAllOnShip(Ship))
		{
			if (crewSource.RoleID == role.ID)
			{
				SourceRoleChanges.Add(new SourceRoleChange(crewSource.Part, role.ID, fallbackRoleID));
			}
		}
	}

	public void MoveRole(Role role, int newIndex)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		int oldIndex = Ship.Roles.IndexOf(role);
		// A move to the role's current index is not recorded.
		if (oldIndex != newIndex)
		{
			RolesToMove.Add(new RoleMove(role.ID, oldIndex, newIndex));
		}
	}

	public void SetRoleName(Role role, string newName)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		if (newName != role.Name)
		{
			// The from-name is read from the live role now, so CanApplyOptimistic later rejects
			// the change if the name has changed since.
			NameChanges.Add(new RoleNameChange(role.ID, role.Name, newName));
		}
	}

	public void SetRoleColor(Role role, Color newColor)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		if (!newColor.Equals(role.Color.Displayed))
		{
			ColorChanges.Add(new RoleColorChange(role.ID, role.Color.Displayed, newColor));
		}
	}

	public void SetCrewSourceRole(CrewSource source, Role role)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		// Queues the change only when the source is not already on that role. The from-role
		// recorded is the source's current role ID.
		if (role.ID != source.RoleID)
		{
			SourceRoleChanges.Add(new SourceRoleChange(source.Part, source.RoleID, role.ID));
		}
	}

	public void AddTarget(CrewSource source, Part target)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (target == null)
		{
			throw new ArgumentNullException("target");
		}
		// Queues only pairs absent from the metadata, which mirrors the check in CanApply.
		if (!Ship.Metadata.CrewSourceTargets.Contains(new PartSaveData(source.Part), new PartSaveData(target)))
		{
			SourceTargetAdds.Add(new SourceTargetChange(source.Part, target));
		}
	}

	public void RemoveTarget(CrewSource source, Part target)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (target == null)
		{
			throw new ArgumentNullException("target");
		}
		if (Ship.Metadata.CrewSourceTargets.Contains(new PartSaveData(source.Part), new PartSaveData(target)))
		{
			SourceTargetRemoves.Add(new SourceTargetChange(source.Part, target));
		}
	}

	public void ClearTargets(CrewSource source)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		// A source with no recorded targets queues nothing. Otherwise every recorded target is
		// queued for removal.
		if (!Ship.Metadata.CrewSourceTargets.TryGetValues(new PartSaveData(source.Part), out var targets))
		{
			return;
		}
		foreach (PartSaveData target in targets)
		{
			SourceTargetRemoves.Add(new SourceTargetChange(new PartInfo(source.Part), new PartInfo(target, Ship.Rules)));
		}
	}

	public void SetPriority(Role role, PriorityKey priorityKey, int priority)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		// Compares against the effective priority, using the default when no entry exists, so
		// setting a default value on a role without an override records nothing.
		if (!role.Priorities.TryGetValue(priorityKey, out var currentPriority))
		{
			currentPriority = Ship.Rules.DefaultPriorities[priorityKey];
		}
		if (currentPriority != priority)
		{
			PriorityChanges.Add(new RolePriorityChange(role.ID, priorityKey, currentPriority, priority));
		}
	}

	public void SetAssignmentPriority(Role role, int priority)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		if (role.AssignmentPriority != priority)
		{
			AssignmentPriorityChanges.Add(new RoleAssignmentPriorityChange(role.ID, role.AssignmentPriority, priority));
		}
	}

	public void SetAutoFillFromLower(Role role, bool autoFill)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		if (role.AutoFillFromLower != autoFill)
		{
			AutoFillChanges.Add(new RoleToggleChange(role.ID, autoFill));
		}
	}

	public void CopyBasicInfo(Role fromRole, Role toRole)
	{
		if (fromRole == null)
		{
			throw new ArgumentNullException("fromRole");
		}
		if (toRole == null)
		{
			throw new ArgumentNullException("toRole");
		}
		SetRoleName(toRole, fromRole.Name);
		SetAssignmentPriority(toRole, fromRole.AssignmentPriority);
		SetAutoFillFromLower(toRole, fromRole.AutoFillFromLower);
		SetRoleColor(toRole, fromRole.Color.Displayed);
	}

	public void CopyPriorities(Role fromRole, Role toRole)
	{
		if (fromRole == null)
		{
			throw new ArgumentNullException("fromRole");
		}
		if (toRole == null)
		{
			throw new ArgumentNullException("toRole");
		}
		// Walks every default key and copies the effective value, default or override. SetPriority
		// queues only the keys that differ.
		foreach (var (key, priority) in Ship.Rules.DefaultPriorities)
		{
			if (!fromRole.Priorities.TryGetValue(key, out var fromPriority))
			{
				fromPriority = priority;
			}
			SetPriority(toRole, key, fromPriority);
		}
	}

	public void RevertPrioritiesToDefault(Role role)
	{
		if (role == null)
		{
			throw new ArgumentNullException("role");
		}
		// Queues each key back to its default. Apply then deletes the override entries instead of
		// storing default values.
		foreach (var (priorityKey, priority) in Ship.Rules.DefaultPriorities)
		{
			SetPriority(role, priorityKey, priority);
		}
	}

	public static RoleUpdateInfo Alloc(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		// The pooled instance arrives with a reference count of 1 and empty collections, because
		// Destroy clears them before recycling.
		RoleUpdateInfo roleUpdateInfo = ObjectPool<RoleUpdateInfo>.Alloc();
		roleUpdateInfo.p_ship = ship;
		return roleUpdateInfo;
	}

	[GenericConstructor]
	public static RoleUpdateInfo ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		// The ship and all collections are filled from the serialized content.
		RoleUpdateInfo roleUpdateInfo = ObjectPool<RoleUpdateInfo>.Alloc();
		reader.ReadContent(roleUpdateInfo);
		return roleUpdateInfo;
	}

	protected override void Destroy()
	{
		// The instance is emptied and detached from its ship before it returns to the pool, so a
		// later Alloc starts clean.
		Clear();
		p_ship = null;
		ObjectPool<RoleUpdateInfo>.Recycle(this);
	}
}
