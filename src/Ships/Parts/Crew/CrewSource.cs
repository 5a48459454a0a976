/*
 * Tracks which crew members belong to a crew-hosting part, which role they take and which other
 * parts the source targets, and keeps that state in step with the ship. AssignCrew and
 * UnassignCrew keep a two-way link between the source and each CrewSoul. AddPartTarget and
 * RemovePartTarget update both a per-instance set and a static per-part table. OnPartAttached
 * restores role and targets from ship metadata and registers the source with its ship;
 * OnPartDetaching drops crew and targets and unregisters it. The static tables are
 * ConditionalWeakTables, so they do not keep ships or parts alive.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Crew;

internal class CrewSource : PartComponent, IPartComponentColor
{
    /// <summary>
    /// Back-link setters on CrewSoul; AssignCrew, UnassignCrew and OnPartDetaching cast a CrewSoul
    /// to this interface to set or clear them.
    /// </summary>
    public interface ICrewSoulMembers
    {
        CrewSource? CrewSource { set; }
        IntVector2? CrewSourceLoc { set; }
    }


    //
    // Public properties.
    //

    public CrewSourceRules Rules { get; }


    public ReadOnlyCollection<CrewSoul> AssignedCrew { get; }
    /// <summary>
    /// Rules.Crew minus assigned count: with Crew = 3 and three assigned this is 0, and AssignCrew
    /// then throws.
    /// </summary>
    public int RemainingCapacity => Rules.Crew - _assignedCrew.Count;


    /// <summary>
    /// Backing list behind AssignedCrew, which wraps it read-only in the constructor, so outside
    /// code sees changes but cannot make them.
    /// </summary>
    private readonly List<CrewSoul> _assignedCrew = new();


    /// <summary>
    /// Changing the ID copies it to every assigned crew member and raises the color event; setting
    /// the same value does nothing.
    /// </summary>
    [Serialize(Optional = true)]
    public int RoleID
    {
        get => p_roleID;

        set
        {
            int id = value;

            if (id != p_roleID)
            {
                p_roleID = id;

                foreach (CrewSoul c in _assignedCrew)
                {
                    c.RoleID = value;
                }

                e_colorChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    private int p_roleID;

    /// <summary>
    /// Falls back to the ship's default role when RoleID matches no role on the ship.
    /// </summary>
    public Role Role => Ship.Roles.GetRoleByID(RoleID) ?? Ship.Roles.DefaultRole;


    public override bool HasSaveState => true;


    private EventHandler<EventArgs>? e_colorChanged;

    event EventHandler<EventArgs>? IPartComponentColor.ColorChanged
    {
        add { e_colorChanged += value; }
        remove { e_colorChanged -= value; }
    }
    /// <summary>
    /// Takes the role's displayed color and remaps its saturation and value into the rules' ranges;
    /// hue and alpha pass through.
    /// </summary>
    Color IPartComponentColor.Color
    {
        get
        {
            float grayscale, s, v, a;
            Color color = Role.Color.Displayed;
            color.ToHSVA(out grayscale, out s, out v, out a);

            // With ColorSRange 0.2..0.6 and s = 0.5, Lerp gives 0.4; the default 0..1 range leaves
            // s as it was.
            s = Mathx.Lerp(Rules.ColorSRange, s);
            v = Mathx.Lerp(Rules.ColorVRange, v);
            return Color.FromHSVA(grayscale, s, v, a);
        }
    }


    // Targets.

    public IReadOnlyCollection<Part> TargetedParts => _targetedParts!;
    /// <summary>
    /// Null until the first target is added and reset to null when it empties; readers must handle
    /// null, as IsTargetingPart does.
    /// </summary>
    private HashSet<Part>? _targetedParts = null;


    // For internal use.

    private static readonly ConditionalWeakTable<Ship, List<CrewSource>> s_shipSources = new();
    /// <summary>
    /// Part to its one CrewSource; ConditionalWeakTable.Add throws on a duplicate key, so a part
    /// can host only one source.
    /// </summary>
    private static readonly ConditionalWeakTable<Part, CrewSource> s_partSources = new();
    /// <summary>
    /// Reverse index of targets, from a part to every source targeting it, kept in step with each
    /// source's _targetedParts.
    /// </summary>
    private static readonly ConditionalWeakTable<Part, List<CrewSource>> s_targetedParts = new();
    /// <summary>
    /// Shared result for ships with no sources; callers of GetAllOnShip must not modify what they
    /// get back.
    /// </summary>
    private static readonly List<CrewSource> s_emptyList = new();


    public CrewSource(CrewSourceRules rules) : base(rules)
    {
        Rules         = rules;
        AssignedCrew  = _assignedCrew.AsReadOnly();
    }

    /// <summary>
    /// Needs Part set, since the crew member records Part.Location as its source location and takes
    /// this source's RoleID.
    /// </summary>
    public void AssignCrew(CrewSoul c)
    {
        if (c == null)
        {
            throw new ArgumentNullException(nameof(c));
        }

        if (RemainingCapacity <= 0)
        {
            throw new InvalidOperationException("Got assigned a crew but had no remaining capacity.");
        }

        _assignedCrew.Add(c);
        var csm = ((ICrewSoulMembers)c);
        csm.CrewSourceLoc = Part.Location;
        csm.CrewSource    = this;
        c.RoleID          = RoleID;
    }

    public void UnassignCrew(CrewSoul c)
    {
        if (c == null)
        {
            throw new ArgumentNullException(nameof(c));
        }

        if (!_assignedCrew.Remove(c))
        {
            throw new InvalidOperationException(
                "The specified crew was not assigned to this CrewSource.");
        }

        ((ICrewSoulMembers)c).CrewSource = null;
    }

    /// <summary>
    /// Picks a point with Rand.PointInside inside either the rules' IdleRect mapped to ship space
    /// or the part's physical rect shrunk by Inflate(-0.25, -0.25).
    /// </summary>
    public Vector2 GetIdleLocation()
    {
        Rect rect;

        if (Rules.IdleRect is Rect r)
        {
            // IdleRect is given relative to the part and is turned into ship space using its
            // location, rotation and flip.
            rect = Rules.PartRules.GetShipRelativeRect(r, Part.Location, Part.Rotation, Part.FlipX);
        }
        else
        {
            rect = Part.PhysicalRect;
            rect = rect.Inflate(-0.25f, -0.25f);
        }

        return Rand.PointInside(rect);
    }

    /// <summary>
    /// Records the target both here and in the static reverse index; targeting the same part twice
    /// throws.
    /// </summary>
    public void AddPartTarget(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        _targetedParts ??= new HashSet<Part>();

        if (!_targetedParts.Add(part))
        {
            throw new InvalidOperationException("The specified part was already targeted.");
        }

        List<CrewSource> values = s_targetedParts.GetValue(part, _ => new List<CrewSource>());
        values.Add(this);
    }

    /// <summary>
    /// Undoes AddPartTarget on both indexes, dropping the empty set and the empty reverse-index
    /// entry.
    /// </summary>
    public void RemovePartTarget(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        if (_targetedParts is null || !_targetedParts.Remove(part))
        {
            throw new InvalidOperationException("The specified part was not being targeted.");
        }
        // Empty HashSets are wasteful and there are likely to be a lot of CrewSources on a large ship.
        if (_targetedParts.Count == 0)
        {
            _targetedParts = null;
        }

        // A missing reverse entry here means the two indexes have gone out of step.
        if (!s_targetedParts.TryGetValue(part, out List<CrewSource>? targeters))
        {
            throw new InvalidOperationException("Internal error.");
        }
        targeters.Remove(this);
        if (targeters.Count == 0)
        {
            s_targetedParts.Remove(part);
        }
    }

    public bool IsTargetingPart(Part part)
    {
        return _targetedParts != null && _targetedParts.Contains(part);
    }


    public override void WriteTo(GenericSerialWriter writer)
    {
        base.WriteTo(writer);
        // Saves a copy of the crew list under the path "AssignedCrew".
        writer.WriteToPath("AssignedCrew", new List<CrewSoul>(_assignedCrew));
    }

    /// <summary>
    /// Goes through AssignCrew for each saved member, so back-links and RoleID are restored and a
    /// saved list larger than Rules.Crew throws.
    /// </summary>
    public override void ReadFrom(GenericSerialReader reader)
    {
        base.ReadFrom(reader);
        List<CrewSoul> crew = reader.ReadFromPath<List<CrewSoul>>("AssignedCrew");
        foreach (CrewSoul c in crew)
        {
            AssignCrew(c);
        }
    }


    /// <summary>
    /// Returns the live registration list, filled by OnPartAttached and emptied by OnPartDetaching,
    /// not a copy.
    /// </summary>
    public static IReadOnlyList<CrewSource> GetAllOnShip(Ship ship)
    {
        if (ship == null)
        {
            throw new ArgumentNullException(nameof(ship));
        }

        if (s_shipSources.TryGetValue(ship, out List<CrewSource>? v))
        {
            return v;
        }

        return s_emptyList;
    }

    public static CrewSource? GetOnPart(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        return s_partSources.TryGetValue(part, out var v) ? v : null;
    }

    /// <summary>
    /// Raises the color event on each source whose resolved Role is this exact object, including
    /// sources that fell back to the default role.
    /// </summary>
    public static void RefreshSourceColorsWithRole(Ship ship, Role role)
    {
        if (ship == null)
        {
            throw new ArgumentNullException(nameof(ship));
        }

        if (role == null)
        {
            throw new ArgumentNullException(nameof(role));
        }

        foreach (CrewSource source in GetAllOnShip(ship))
        {
            if (ReferenceEquals(source.Role, role))
            {
                source.e_colorChanged?.Invoke(source, EventArgs.Empty);
            }
        }
    }

    public static bool IsPartTargeted(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        if (s_targetedParts.TryGetValue(part, out List<CrewSource>? targeters))
        {
            return targeters.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// Returns the live reverse-index list when present.
    /// </summary>
    public static IEnumerable<CrewSource> GetPartTargeters(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        return s_targetedParts.TryGetValue(part, out List<CrewSource>? targeters)
            ? targeters
            : Enumerable.Empty<CrewSource>();
    }

    public static void RemoveTargetPartFromAllSources(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        if (s_targetedParts.TryGetValue(part, out List<CrewSource>? targeters))
        {
            // RemovePartTarget removes entries from the targeters list, and changing a List during
            // foreach throws, so the loop runs over a temporary copy.
            using (var targeters_copy = TempList<CrewSource>.Alloc(targeters))
            {
                foreach (var source in targeters_copy)
                {
                    source.RemovePartTarget(part);
                }
            }
        }
    }


    //
    // Unexposed protected API.
    //

    protected sealed override void OnAddedToPart(Part part)
    {
        // Fills the table that GetOnPart reads.
        s_partSources.Add(part, this);
        return;
    }

    protected sealed override void OnRemovedFromPart(Part part)
    {
        if (!s_partSources.Remove(part))
        {
            throw new InvalidOperationException("Was not associated with a part.");
        }
        return;
    }


    /// <summary>
    /// Metadata keyed by the part's save data wins when its role still exists. Otherwise the
    /// current RoleID is kept if it is valid, or replaced by the default, and then written back.
    /// Saved targets are then re-added and the source joins the ship's list.
    /// </summary>
    protected sealed override void OnPartAttached()
    {
        var key = new PartSaveData(Part);
        if (Ship.Metadata.CrewSourceRoles.TryGetValue(key, out int role) &&
            Ship.Roles.GetRoleByID(role) != null)
        {
            RoleID = role;
        }
        else
        {
            if (Ship.Roles.GetRoleByID(RoleID) == null) RoleID = Ship.Roles.DefaultRole.ID;
            Ship.Metadata.CrewSourceRoles[key] = RoleID;
        }

        if (Ship.Metadata.CrewSourceTargets.TryGetValues(key, out var targets))
        {
            foreach (PartSaveData target_key in targets)
            {
                Part? target = Ship.Parts.GetExactPart(target_key, PartRectType.Normal);
                // Targets that no longer exist at that exact spot, or whose rules disallow being
                // targeted, are skipped silently.
                if (target != null && target.Rules.CanBeCrewSourceTarget)
                {
                    AddPartTarget(target);
                }
            }
        }

        List<CrewSource> shipSources = s_shipSources.GetValue(Ship, _ => new List<CrewSource>());
        shipSources.Add(this);
    }

    /// <summary>
    /// Clears crew back-links directly, without UnassignCrew, then removes every target. It throws
    /// if the source was never registered on this ship.
    /// </summary>
    protected sealed override void OnPartDetaching()
    {
        for (int i = 0; i < _assignedCrew.Count; ++i)
        {
            ((ICrewSoulMembers)_assignedCrew[i]).CrewSource = null;
        }
        _assignedCrew.Clear();

        // RemovePartTarget sets _targetedParts to null once the set is empty, which ends this
        // loop.
        while (_targetedParts is { Count: > 0 })
        {
            RemovePartTarget(_targetedParts.GetAnyItem());
        }

        if (!s_shipSources.TryGetValue(Ship, out var shipSources) || !shipSources.Remove(this))
        {
            throw new InvalidOperationException("Wasn't associated with a ship.");
        }
        return;
    }
}

//
// Rules.
//

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "CrewSource")]
[ReflectivePortableHashing(Explicit = true)]
internal class CrewSourceRules : PartComponentRules
{
    /// <summary>
    /// Crew capacity of the source, read by RemainingCapacity.
    /// </summary>
    [Serialize]
    [PortableHash]
    public int Crew;


    /// <summary>
    /// Optional idle area relative to the part; when absent, GetIdleLocation uses the part's
    /// physical rect.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public Rect? IdleRect;


    public override PartComponent CreateComponent() => new CrewSource(this);

    /// <summary>
    /// The two color ranges are serialized but not part of the portable hash.
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> ColorSRange = new (0, 1);

    [Serialize(Optional = true)]
    public Range<float> ColorVRange = new (0, 1);
}
