/*
 * Defines one type of ship part from an object-text node and answers questions about where and how
 * that part sits on a ship. The private constructor first fills the serialized fields
 * reflectively, then derives the cost, component lists, crew and command totals, prohibit strips,
 * speed-factor zeroing and type categories. Most queries convert between rules space (the
 * unrotated part, top left at the origin) and ship space (placed at a location, turned by quarter
 * turns, optionally mirrored on X) about the part's center. Door, travel, prohibit and wall
 * lookups map a ship cell back into rules space before consulting their tables. Net costs and the
 * tooltip are built lazily and cached. The net-cost members read ShipRules, so it must be assigned
 * before they are used.
 */
namespace Garvetix.Ships.Parts;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui.Build;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Commands;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal partial class PartRules {
	
	[Serialize]
	public KeyString NameKey;
	[Serialize(Optional = true)]
	public KeyString IconNameKey;
	[Serialize(Optional = true)]
	public KeyString JobsNameKey;
	
	/// <summary>
	/// The constructor requires a period that is neither the first nor the last character, for
	/// example "abc.def".
	/// </summary>
	[Serialize]
	[PortableHash]
	public ID<PartRules> ID;
	/// <summary>
	/// Extra IDs accepted by MatchesID and GetAllIDs; each is also added to TypeCategories by the
	/// constructor.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartRules>[] OtherIDs;
	
	/// <summary>
	/// Initializers on these optional fields give the value held before ReflectiveRead runs.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool IsBuildable = true;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public AdjacencyFlags AllowedContiguity = AdjacencyFlags.Sides;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public HashSet<ID<PartRules>> FlipWhenLoadingIDs;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public bool GenerateRectCollider = true;
	[Serialize(Optional = true)]
	[PortableHash]
	public PartRectType RectColliderRectType = PartRectType.Physical;
	
	[Serialize(Optional = true)]
	public int[] SelectionTypeRotations = new int[] { 0 };
	
	/// <summary>
	/// Not read reflectively; the constructor reads it from an "EditorGroups" array or a single
	/// "EditorGroup", and it stays null if neither exists.
	/// </summary>
	public readonly ID<EditorGroupRules>[] EditorGroups;
	[Serialize(Optional = true)]
	public ViKey[] DefaultEditorHotkey;
	
	[Serialize]
	[PortableHash]
	public ID<PartRules> EditorReplacementPartID;
	
	[Serialize(Optional = true)]
	public KeyString DescriptionKey;
	/// <summary>
	/// Computed in the constructor as the sum of BuyPrice times amount over Resources.
	/// </summary>
	public readonly int Cost;
	[Serialize]
	[PortableHash]
	public (ID<ResourceRules> type, int amount)[] Resources;
	/// <summary>
	/// Built at the end of the constructor from Resources, keyed by resource type, with AddCount
	/// applied once per entry.
	/// </summary>
	public Dictionary<ID<ResourceRules>, int> ResourcesByType;
	[Serialize]
	[PortableHash]
	public float FractionalCostToRepair;
	
	[Serialize]
	[PortableHash]
	public IntVector2 Size;
	
	/// <summary>
	/// Square with the longer side of Size; for example, Size (3,1) gives (3,3).
	/// </summary>
	public IntVector2 SquareSize {
		get {
			int squareLength = Mathx.Max(Size.X, Size.Y);
			return new IntVector2(squareLength, squareLength);
		}
	}
	
	/// <summary>
	/// In rules space; the constructor throws unless it lies inside the rect from the origin to
	/// Size.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public IntRect? PhysicalRect;
	[Serialize(Optional = true)]
	[PortableHash]
	public IntRect? SaveRect;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public PartRectType BoundingRectType;

	/// <summary>
	/// Uses the full Size, not PhysicalRect. The cast makes this a float division, so MaxHealth 100
	/// on a 2×2 part gives 25.
	/// </summary>
	public float HealthPerTile => (float) MaxHealth / (Size.X * Size.Y);
	
	// The following properties are for the editor and don't affect gameplay.
	[Serialize]
	public int SelectionPriority;
	[Serialize(Optional = true)]
	public ID<PartRules>? SelectionTypeID;
	[Serialize]
	public bool SelectionTypeByRotation;
	[Serialize(Optional = true)]
	public bool IgnoreRotationForMirroredSelection;
	
	[Serialize]
	[PortableHash]
	public bool IsExternal;
	[Serialize]
	[PortableHash]
	public bool IsRotateable;
	[Serialize]
	[PortableHash]
	public bool IsFlippable;
	[Serialize]
	[PortableHash]
	public bool IsWalled;
	[Serialize]
	[PortableHash]
	public bool IsSelfDestructible;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool IsLowPriorityDeconstruction;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool? ForceBrushCompatibility;
	/// <summary>
	/// Rules-space cells outside the part. When null, AllowsDoorAt accepts any cell next to a side
	/// of the part.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public IntVector2[] AllowedDoorLocations;
	
	[Serialize]
	[PortableHash]
	public float Density;

	[Serialize]
	[PortableHash]
	public int MaxHealth;
	[Serialize]
	[PortableHash]
	public HealthType HealthType;
	[Serialize(Optional = true)]
	[PortableHash]
	public Time? ConstructionDuration;
	[Serialize(Optional = true)]
	[PortableHash]
	public Time ConstructionSwapDelay;
	[Serialize(Optional = true)]
	[PortableHash]
	public Time? RepairDuration;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules SalvageProgressMediaEffects;
	[Serialize(Optional = true)]
	public Time SalvageProgressMediaEffectsTimeout;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules ConstructionProgressMediaEffects;
	[Serialize(Optional = true)]
	public Time ConstructionProgressMediaEffectsTimeout;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules ConstructionFinishedMediaEffects;
	
	/// <summary>
	/// With ReadContentOnly the reader fills this existing dictionary. The constructor then adds an
	/// older "ExplosiveDamageResistance" entry with TryAdd, so an explicit Explosive entry read
	/// here wins.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public Dictionary<ID<DamageType>, Range<BuffableFloat>> DamageResistances = new Dictionary<ID<DamageType>, Range<BuffableFloat>>();
	[Serialize]
	[PortableHash]
	public Range<BuffableFloat> ExplosiveDamageAbsorption;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool CreateUnderlyingWhenDestroyed = true;
	/// <summary>
	/// Either this or UnderlyingPartPerTile is set for IsUnderlying to be false; the per-tile one
	/// is scaled by the physical cell count in the net-cost members.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = new[] { "CreatePartWhenDestroyed" })]
	[PortableHash]
	public ID<PartRules> UnderlyingPart;
	[Serialize(Optional = true, AlternateAliases = new[] { "CreatePartPerTileWhenDestroyed" })]
	[PortableHash]
	public ID<PartRules> UnderlyingPartPerTile;
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartRules> TempConstructionPartPerTile;
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartRules> CreatePartPerTileWhenGrabbed;
	[Serialize(Optional = true)]
	[PortableHash]
	public float DestroyedPartHealthFraction = 1f;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat FireDamageFactor = 1f;
	[Serialize]
	[PortableHash]
	public bool Flammable;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public bool IsCrewSalvageable = true;
	[Serialize]
	[PortableHash]
	public float CrewKillChanceWhenDestroyed;
	[Serialize]
	[PortableHash]
	public float CrewThrowSpeedWhenDestroyed;
	
	[Serialize]
	[PortableHash]
	public Range<BuffableFloat> InitialPenetrationResistance;
	[Serialize]
	[PortableHash]
	public Range<BuffableFloat> ContinuingPenetrationResistance;
	
	[Serialize]
	[PortableHash]
	public DirectionalCrewSpeeds CrewSpeedFactor;
	[Serialize]
	[PortableHash]
	public DirectionalCrewSpeeds CrewCongestedSpeedFactor;
	[Serialize]
	[PortableHash]
	public DirectionalCrewSpeeds CrewFireSpeedFactor;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool HasNonContiguousPathing;
	[Serialize(Optional = true)]
	[PortableHash]
	public HashSet<IntVector2> BlockedTravelCells;
	[Serialize(Optional = true)]
	[PortableHash]
	public Dictionary<IntVector2, TravelDirection[]> BlockedTravelCellDirections;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool ForceManhattanPathInPart;
	
	/// <summary>
	/// Rects are in rules space. After reading, the constructor appends strips built from
	/// ProhibitLeft, ProhibitRight, ProhibitAbove and ProhibitBelow.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[PortableHash]
	public readonly List<(ID<ProhibitCategory> cat, IntRect rect)> ProhibitRects = new List<(ID<ProhibitCategory> cat, IntRect rect)>();
	
	[Serialize]
	[PortableHash]
	public HashSet<ID<ProhibitCategory>> ProhibitedBy;
	[Serialize(Optional = true)]
	[PortableHash]
	public int ContiguityOriginPriority;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public int MaxDoors = int.MaxValue;
	[Serialize]
	[PortableHash]
	public bool GeneratorRequiresDoor;
	[Serialize]
	[PortableHash]
	public int AutoDoorMaxPathLength;
	[Serialize(Optional = true)]
	[PortableHash]
	public bool NoAutoDoors;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public float AIValueFactor = 1f;
	
	/// <summary>
	/// Flags in rules orientation; the wall getters rotate and flip them to ship orientation.
	/// </summary>
	[Serialize]
	public AdjacencyFlags ExternalWalls;
	[Serialize(Optional = true)]
	public AdjacencyFlags? BlueprintExternalWalls;
	[Serialize(Optional = true)]
	public Dictionary<IntVector2, AdjacencyFlags> ExternalWallsByCell;
	[Serialize(Optional = true)]
	public Dictionary<IntVector2, AdjacencyFlags> BlueprintExternalWallsByCell;
	
	[Serialize]
	public AdjacencyFlags InternalWalls;
	[Serialize(Optional = true)]
	public AdjacencyFlags? BlueprintInternalWalls;
	[Serialize(Optional = true)]
	public Dictionary<IntVector2, AdjacencyFlags> InternalWallsByCell;
	[Serialize(Optional = true)]
	public Dictionary<IntVector2, AdjacencyFlags> BlueprintInternalWallsByCell;
	
	[Serialize(Optional = true)]
	public VirtualInternalCell[] VirtualInternalCells;
	
	// A set of category IDs that this part has the type of.
	// This will always contain the ID of this part.
	[Serialize]
	[PortableHash]
	public HashSet<ID<PartCategory>> TypeCategories;
	[Serialize]
	[PortableHash]
	public HashSet<ID<PartCategory>> RequiresCategories;
	[Serialize(Optional = true)]
	[PortableHash]
	public HashSet<ID<PartCategory>> AffectsValidityOfCategories;
	
	[Serialize]
	public ISprite EditorIcon;
	[Serialize(Optional = true)]
	public ISprite JobsIcon;
	
	[Serialize]
	[PortableHash]
	public int[] FlipHRotate;
	[Serialize]
	[PortableHash]
	public int[] FlipVRotate;
	
	/// <summary>
	/// Names resolved by the constructor into ReceivableBuffs, which stays null when this set is
	/// null or empty.
	/// </summary>
	[Serialize(Optional = true, Alias = "ReceivableBuffs")]
	[PortableHash]
	public HashSet<string> ReceivableBuffIDs;
	public readonly HashSet<BuffType> ReceivableBuffs;
	
	[Serialize(Optional = true)]
	public Dictionary<ID<PartStatRules>, PartStatValues> Stats;
	[Serialize(Optional = true)]
	public List<PartStatsCategory> StatsByCategory;
	[Serialize(Optional = true)]
	public KeyString StatsNotesKey;
	
	/// <summary>
	/// Not set by the constructor; GetTotalWeight, HasPossibleSuppliers,
	/// HasPossibleSupplierTargets, ResourcesMinusUnderlying and CostMinusUnderlying dereference it.
	/// </summary>
	public ShipRules ShipRules;
	public HashSet<IntVector2> FlexResourceGridCells;
	
	/// <summary>
	/// Top-level components in node order; the lists and dictionaries below are filled from the
	/// same loop in the constructor.
	/// </summary>
	[PortableHash]
	public readonly List<PartComponentRules> Components = new List<PartComponentRules>();
	public readonly List<PartComponentRules> PhysicalComponents = new List<PartComponentRules>();
	public readonly List<PartComponentRules> BlueprintComponents = new List<PartComponentRules>();
	public readonly List<PartComponentRules> DestroyedComponents = new List<PartComponentRules>();
	public readonly List<PartComponentRules> BlueprintDrawableComponents = new List<PartComponentRules>();
	/// <summary>
	/// Filled with Dictionary.Add, so two components with the same ID make the constructor throw.
	/// </summary>
	public readonly Dictionary<ID<PartComponentRules>, PartComponentRules> ComponentsByID = new Dictionary<ID<PartComponentRules>, PartComponentRules>();
	public readonly Dictionary<ID<PartToggleGuiRules>, PartUIToggleRules> UIToggleComponentsByID = new Dictionary<ID<PartToggleGuiRules>, PartUIToggleRules>();
	public readonly Dictionary<ID<PartColorGuiRules>, PartUIColorRules> UIColorComponentsByID = new Dictionary<ID<PartColorGuiRules>, PartUIColorRules>();
	
	/// <summary>
	/// Sorted by Sort at the end of the constructor.
	/// </summary>
	public readonly List<PriorityInfo> PriorityInfos = new List<PriorityInfo>();
	
	/// <summary>
	/// Taken from the CrewSource component's Crew value.
	/// </summary>
	public int CrewCapacity { get; }
	public int CommandPointsProvided { get; }
	public int CommandPointsUsed { get; }
	/// <summary>
	/// For example, 5 provided and 3 used gives 2.
	/// </summary>
	public int CommandPointsDelta => CommandPointsProvided - CommandPointsUsed;
	public bool CanBeCrewSourceTarget { get; }
	/// <summary>
	/// Both sets stay null until a component names a type; the supplier queries treat null as no
	/// types.
	/// </summary>
	public HashSet<ID<ResourceRules>> CanBeResourceSupplierForTypes { get; }
	public HashSet<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes { get; }
	
	/// <summary>
	/// Yields the primary ID first, then any OtherIDs in array order.
	/// </summary>
	public IEnumerable<ID<PartRules>> GetAllIDs() {
		yield return ID;
		if (OtherIDs != null) {
			foreach (var oId in OtherIDs) {
				yield return oId;
			}
		}
	}
	
	public bool MatchesID(ID<PartRules> id) {
		if (ID == id) return true;
		if (OtherIDs != null) {
			foreach (var oId in OtherIDs) {
				if (oId == id) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Depth-first and pre-order: a toggled group is yielded before the components inside it, at
	/// any depth.
	/// </summary>
	public IEnumerable<PartComponentRules> GetComponentsRecursive() {
		foreach (var pcr in Components) {
			yield return pcr;
			if (pcr is PartToggledComponentsRules toggled) {
				foreach (var sub in GetSubRecursive(toggled)) {
					yield return sub;
				}
			}
		}

		static IEnumerable<PartComponentRules> GetSubRecursive(PartToggledComponentsRules c) {
			foreach (var pcr in c.Components) {
				yield return pcr;
				if (pcr is PartToggledComponentsRules toggled) {
					foreach (var sub in GetSubRecursive(toggled)) {
						yield return sub;
					}
				}
			}
		}
	}
	
	/// <summary>
	/// rot counts quarter turns and must be 0 to 3; odd turns swap the axes, so Size (3,1) at rot 1
	/// is (1,3). The default arm can't be reached after the range check.
	/// </summary>
	public IntVector2 GetSize(int rot) {
		if (rot is < 0 or >= 4) throw new ArgumentOutOfRangeException(nameof(rot));
		
		return rot switch {
			0 or 2 => Size,
			1 or 3 => new IntVector2(Size.Y, Size.X),
			_ => throw new Exception("Internal error.")
		};
	}
	
	public IntVector2 GetSize(PartRectType rectType, int rot) {
		return rectType switch {
			PartRectType.Normal => GetSize(rot),
			PartRectType.Physical => GetPhysicalSize(rot),
			_ => throw new ArgumentOutOfRangeException(nameof(rectType), rectType, null)
		};
	}
	
	/// <summary>
	/// Falls back to the full size when there is no PhysicalRect; rot is already checked to be
	/// non-negative, so rot % 2 is only 0 or 1.
	/// </summary>
	public IntVector2 GetPhysicalSize(int rot) {
		if (rot is < 0 or >= 4) throw new ArgumentOutOfRangeException(nameof(rot));
		if (PhysicalRect == null) return GetSize(rot);
			
		return Mathx.Abs(rot % 2) switch {
			0 => PhysicalRect.Value.Size,
			1 => new IntVector2(PhysicalRect.Value.Height, PhysicalRect.Value.Width),
			_ => throw new Exception("Internal error.")
		};
	}
	
	/// <summary>
	/// loc is the top-left cell. No flip is needed because mirroring the whole part about its
	/// center leaves its bounds unchanged.
	/// </summary>
	public IntRect GetRect(IntVector2 loc, int rot) {
		var size = GetSize(rot);
		return new IntRect(ref loc, ref size);
	}
	
	/// <summary>
	/// Unlike GetRect, the flip matters here, because an off-center PhysicalRect moves when the
	/// part is turned or mirrored about its center.
	/// </summary>
	public IntRect GetPhysicalRect(IntVector2 loc, int rot, bool flipX) {
		if (PhysicalRect is { } pr) {
			return GetShipRelativeRect(pr, loc, rot, flipX);
		} else {
			return GetRect(loc, rot);
		}
	}
	
	public IntRect GetRect(PartRectType rectType, IntVector2 loc, int rot, bool flipX) {
		return rectType switch {
			PartRectType.Normal => GetRect(loc, rot),
			PartRectType.Physical => GetPhysicalRect(loc, rot, flipX),
			_ => throw new ArgumentOutOfRangeException(nameof(rectType), rectType, null)
		};
	}
	
	/// <summary>
	/// Top-left of SaveRect once placed with its part at the origin; zero when there is no
	/// SaveRect.
	/// </summary>
	public IntVector2 GetSaveLocationOffset(int rot, bool flipX) {
		if (SaveRect is { } sr) {
			return GetShipRelativeRect(sr, IntVector2.Zero, rot, flipX).Location;
		} else {
			return IntVector2.Zero;
		}
	}
	
	public IntVector2 GetPhysicalLocationOffset(int rot, bool flipX) {
		if (PhysicalRect is { } pr) {
			return GetShipRelativeRect(pr, IntVector2.Zero, rot, flipX).Location;
		} else {
			return IntVector2.Zero;
		}
	}
	
	/// <summary>
	/// Maps a rect of the part's rules space (the unrotated part, top left at the origin) to ship
	/// space: flipped and turned about the part's center, then placed at loc.
	/// </summary>
	public Rect GetShipRelativeRect(Rect rulesRect, IntVector2 loc, int rot, bool flipX) {
		// Both centers are needed: the rules center uses the unrotated size and the ship center
		// uses the rotated size, so turning about one and re-adding the other keeps the part's
		// bounds in place.
		var rulesCenter = (Vector2)GetSize(0) / 2f;
		var shipCenter = (Vector2)loc + (Vector2)GetSize(rot) / 2f;
		var a = shipCenter + GetShipRelativeOffset(new Vector2(rulesRect.Left, rulesRect.Top) - rulesCenter, rot, flipX);
		var b = shipCenter + GetShipRelativeOffset(new Vector2(rulesRect.Right, rulesRect.Bottom) - rulesCenter, rot, flipX);
		// Turning or mirroring can swap which corner is top-left, so the edges are rebuilt from
		// min and max. For example, Size (3,1), loc (10,4), rot 0, flipX, rules rect (0,0)-(1,1)
		// gives corners (13,4) and (12,5), which become (12,4)-(13,5).
		return Rect.FromEdges(Mathx.Min(a.X, b.X), Mathx.Min(a.Y, b.Y), Mathx.Max(a.X, b.X), Mathx.Max(a.Y, b.Y));
	}
	
	/// <summary>
	/// The inverse of GetShipRelativeRect: the rect of the part's rules space that lies on the ship
	/// rect.
	/// </summary>
	public Rect GetRulesRelativeRect(Rect shipRect, IntVector2 loc, int rot, bool flipX) {
		var a = GetRulesRelativePoint(new Vector2(shipRect.Left, shipRect.Top), loc, rot, flipX);
		var b = GetRulesRelativePoint(new Vector2(shipRect.Right, shipRect.Bottom), loc, rot, flipX);
		return Rect.FromEdges(Mathx.Min(a.X, b.X), Mathx.Min(a.Y, b.Y), Mathx.Max(a.X, b.X), Mathx.Max(a.Y, b.Y));
	}
	
	public IntRect GetRulesRelativeRect(IntRect shipRect, IntVector2 loc, int rot, bool flipX) {
		var r = GetRulesRelativeRect((Rect)shipRect, loc, rot, flipX);
		// Corners land on whole numbers because the ship center uses the rotated size, so Round
		// only absorbs float error before truncation.
		return IntRect.FromEdges((int)Mathx.Round(r.Left), (int)Mathx.Round(r.Top), (int)Mathx.Round(r.Right), (int)Mathx.Round(r.Bottom));
	}
	
	/// <summary>
	/// Maps a point of the part's rules space to ship space, as GetShipRelativeRect maps rects.
	/// </summary>
	public Vector2 GetShipRelativePoint(Vector2 rulesPoint, IntVector2 loc, int rot, bool flipX) {
		var rulesCenter = (Vector2)GetSize(0) / 2f;
		var shipCenter = (Vector2)loc + (Vector2)GetSize(rot) / 2f;
		return shipCenter + GetShipRelativeOffset(rulesPoint - rulesCenter, rot, flipX);
	}
	
	/// <summary>
	/// The inverse of GetShipRelativePoint.
	/// </summary>
	public Vector2 GetRulesRelativePoint(Vector2 shipPoint, IntVector2 loc, int rot, bool flipX) {
		// Undoes GetShipRelativePoint by subtracting the ship center, reversing the offset
		// transform and adding back the rules center.
		var rulesCenter = (Vector2)GetSize(0) / 2f;
		var shipCenter = (Vector2)loc + (Vector2)GetSize(rot) / 2f;
		return rulesCenter + GetRulesRelativeOffset(shipPoint - shipCenter, rot, flipX);
	}
	
	public IntRect GetShipRelativeRect(IntRect rulesRect, IntVector2 loc, int rot, bool flipX) {
		var r = GetShipRelativeRect((Rect)rulesRect, loc, rot, flipX);
		return IntRect.FromEdges((int)Mathx.Round(r.Left), (int)Mathx.Round(r.Top), (int)Mathx.Round(r.Right), (int)Mathx.Round(r.Bottom));
	}
	
	/// <summary>
	/// Maps a one-cell rect and keeps its top-left, since the mapped unit rect's corner, not the
	/// mapped point, names the cell.
	/// </summary>
	public IntVector2 GetShipRelativeCell(IntVector2 rulesCell, IntVector2 loc, int rot, bool flipX)
		=> GetShipRelativeRect(new IntRect(rulesCell, IntVector2.One), loc, rot, flipX).Location;
	
	/// <summary>
	/// The inverse of GetShipRelativeCell: the cell of the part's rules space that lies on the ship
	/// cell.
	/// </summary>
	public IntVector2 GetRulesRelativeCell(IntVector2 shipCell, IntVector2 loc, int rot, bool flipX) {
		// Maps the cell's center (+0.5) and floors it, so a turn or flip cannot land the result on
		// an edge shared with a neighbor cell. For example, Size (3,1), loc (10,4), rot 0, flipX,
		// ship cell (12,4): the offset (1,0) unflips to (-1,0), plus (1.5,0.5) gives (0.5,0.5), so
		// the cell is (0,0).
		var rulesCenter = (Vector2)GetSize(0) / 2f;
		var shipCenter = (Vector2)loc + (Vector2)GetSize(rot) / 2f;
		var p = rulesCenter + GetRulesRelativeOffset((Vector2)shipCell + new Vector2(0.5f, 0.5f) - shipCenter, rot, flipX);
		return new IntVector2((int)Mathx.Floor(p.X), (int)Mathx.Floor(p.Y));
	}
	
	/// <summary>
	/// Yields every cell of every transformed rect, so cells repeat where rects overlap or one rect
	/// is listed under several categories.
	/// </summary>
	public IEnumerable<(ID<ProhibitCategory> cat, IntVector2 loc)> GetProhibitedCells(IntVector2 loc, int rot, bool flipX) {
		foreach (var pr in ProhibitRects) {
			var (cat, rect) = pr;
			
			IntRect transformed = GetShipRelativeRect(rect, loc, rot, flipX);
			for (int y = transformed.Top; y < transformed.Bottom; y++) {
				for (int x = transformed.Left; x < transformed.Right; x++) {
					yield return (cat, new IntVector2(x, y));
				}
			}
		}
	}
	
	public IEnumerable<IntVector2> GetProhibitedCells(ID<ProhibitCategory> category, IntVector2 loc, int rot, bool flipX) {
		foreach (var pr in ProhibitRects) {
			var (cat, rect) = pr;
			if (cat != category) continue;
			
			IntRect transformed = GetShipRelativeRect(rect, loc, rot, flipX);
			for (int y = transformed.Top; y < transformed.Bottom; y++) {
				for (int x = transformed.Left; x < transformed.Right; x++) {
					yield return new IntVector2(x, y);
				}
			}
		}
	}
	
	public IEnumerable<(ID<ProhibitCategory> cat, IntRect rect)> GetProhibitedRects(IntVector2 loc, int rot, bool flipX) {
		foreach (var pr in ProhibitRects) {
			var (cat, rect) = pr;
			yield return (cat, GetShipRelativeRect(rect, loc, rot, flipX));
		}
	}
	
	/// <summary>
	/// Only rects of the given category, already mapped to ship space.
	/// </summary>
	public IEnumerable<IntRect> GetProhibitedRects(ID<ProhibitCategory> category, IntVector2 loc, int rot, bool flipX) {
		foreach (var pr in ProhibitRects) {
			var (cat, rect) = pr;
			if (cat != category) continue;
			yield return GetShipRelativeRect(rect, loc, rot, flipX);
		}
	}
	
	/// <summary>
	/// Maps the single cell into rules space once, rather than transforming every rect to ship
	/// space.
	/// </summary>
	public bool IsCellProhibited(ID<ProhibitCategory> category, IntVector2 cell, IntVector2 partLoc, int partRot, bool partFlipX) {
		var rulesCell = GetRulesRelativeCell(cell, partLoc, partRot, partFlipX);
		foreach (var pr in ProhibitRects) {
			var (cat, rect) = pr;
			
			if (cat == category && rect.Contains(ref rulesCell)) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Reverses GetShipRelativeOffset by applying its steps in the opposite order: undo the turn
	/// first, then the flip.
	/// </summary>
	public static Vector2 GetRulesRelativeOffset(Vector2 shipOffset, int partRot, bool partFlipX) {
		shipOffset = shipOffset.Rotate90(-partRot);
		if (partFlipX) shipOffset.X = -shipOffset.X;
		return shipOffset;
	}
	
	public static Direction GetRulesRelativeDirection(Direction shipDir, int partRot, bool partFlipX) {
#pragma warning disable CS0252
		var rulesDir = shipDir - partRot * (float) Angle.Ninety;
		// A flip mirrors a direction about the Ninety direction, so d becomes 2·Ninety − d.
		if (partFlipX) rulesDir = (Direction) (-(float) (rulesDir - (float) Angle.Ninety) + (float) Angle.Ninety);
		return rulesDir;
#pragma warning restore CS0252
	}
	
	public static Angle GetRulesRelativeAngle(Angle shipAngle, int partRot, bool partFlipX) {
		var rulesAngle = shipAngle - partRot * (float) Angle.Ninety;
		// Angles here are relative turns, so a flip simply negates them, unlike directions, which
		// are mirrored about Ninety.
		if (partFlipX) return -rulesAngle;
		else return rulesAngle;
	}
	
	/// <summary>
	/// Flip first, then turn; the rules-relative methods undo these steps in reverse order.
	/// </summary>
	public static Vector2 GetShipRelativeOffset(Vector2 rulesOffset, int partRot, bool partFlipX) {
		if (partFlipX) rulesOffset.X = -rulesOffset.X;
		return rulesOffset.Rotate90(partRot);
	}
	
	public static Direction GetShipRelativeDirection(Direction rulesDir, int partRot, bool partFlipX) {
		if (partFlipX) rulesDir = (Direction) (-(float) (rulesDir - (float) Angle.Ninety) + (float) Angle.Ninety);
		return rulesDir + partRot * (float) Angle.Ninety;
	}
	
	public static Angle GetShipRelativeAngle(Angle rulesAngle, int partRot, bool partFlipX) {
		if (partFlipX) rulesAngle = -rulesAngle;
		return rulesAngle + partRot * (float) Angle.Ninety;
	}
	
	/// <summary>
	/// The cell is in rules space and lies outside the part. Array.IndexOf compares by Equals, so
	/// any listed cell with the same coordinates matches.
	/// </summary>
	public bool AllowsDoorAt(IntVector2 rulesRelativeCell) {
		if (AllowedDoorLocations == null) {
			return GetAdjacentCells(AdjacencyFlags.Sides).Any(rCell => rCell == rulesRelativeCell);
		} else {
			return Array.IndexOf(AllowedDoorLocations, rulesRelativeCell) >= 0;
		}
	}
	
	public bool AllowsDoorAt(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot, bool partFlipX) {
		return AllowsDoorAt(GetRulesRelativeCell(shipRelativeCell, partLoc, partRot, partFlipX));
	}
	
	/// <summary>
	/// IdentifyOutsideCell picks the door's cell that lies outside this part's full rect, which is
	/// then mapped into rules space.
	/// </summary>
	public bool AllowsDoorAt(DoorLocation doorLoc, IntVector2 partLoc, int partRot, bool partFlipX) {
		var cell = doorLoc.IdentifyOutsideCell(GetRect(partLoc, partRot));
		return AllowsDoorAt(cell, partLoc, partRot, partFlipX);
	}
	
	/// <summary>
	/// Whether a door may stand at doorLoc between the two parts placed so: there must be a part on
	/// each side, and each must allow a door there.
	/// </summary>
	public static bool AllowsDoorBetween(DoorLocation doorLoc,
		PartRules? partA, IntVector2 partALoc, int partARot, bool partAFlipX,
		PartRules? partB, IntVector2 partBLoc, int partBRot, bool partBFlipX) {
		// A door needs a part on each side; a missing part on either side rejects it.
		if (partA == null || partB == null) {
			return false;
		}
		return partA.AllowsDoorAt(doorLoc, partALoc, partARot, partAFlipX)
			&& partB.AllowsDoorAt(doorLoc, partBLoc, partBRot, partBFlipX);
	}
	
	/// <summary>
	/// Candidates come from DoorsManager for the full rect and are kept only where this part allows
	/// a door.
	/// </summary>
	public IEnumerable<DoorLocation> GetAllowedDoorLocations(IntVector2 partLoc, int partRot, bool partFlipX) {
		var r = GetRect(partLoc, partRot);
		foreach (var dl in DoorsManager.GetAllDoorLocationsFor(r)) {
			if (AllowsDoorAt(dl, partLoc, partRot, partFlipX)) {
				yield return dl;
			}
		}
	}
	
	/// <summary>
	/// BlockedTravelCells blocks a cell in every direction, while BlockedTravelCellDirections
	/// blocks only the listed directions, after the ship direction has been turned into rules
	/// orientation. The early return skips the cell mapping when neither table exists.
	/// </summary>
	public bool IsTravelBlocked(IntVector2 shipRelativeCell, TravelDirection shipRelativeDir, IntVector2 partLoc, int partRot, bool partFlipX) {
		if (BlockedTravelCells == null && BlockedTravelCellDirections == null) { return false; }
		
		var rulesCell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot, partFlipX);
		if (BlockedTravelCells != null && BlockedTravelCells.Contains(rulesCell)) { return true; }
		if (BlockedTravelCellDirections != null && BlockedTravelCellDirections.TryGetValue(rulesCell, out var travelDirs)) {
			var rulesDir = shipRelativeDir.RotateFlip(partRot, partFlipX);
			for (int i = 0; i < travelDirs.Length; i++) {
				if (travelDirs[i] == rulesDir) return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// True when either part is walled or exactly one of them is external; two unwalled internal
	/// parts give false.
	/// </summary>
	public bool IsWalledAgainst(PartRules other) {
		if (other == null) throw new ArgumentNullException(nameof(other));
		return IsWalled || other.IsWalled || IsExternal != other.IsExternal;
	}
	
	/// <summary>
	/// Uses the full Size rect in rules space, not PhysicalRect.
	/// </summary>
	public IEnumerable<IntVector2> GetAdjacentCells(AdjacencyFlags adjacency) {
		var rules = new IntRect(ref IntVector2.Zero, ref Size);
		return rules.GetAdjacentCells(adjacency);
	}
	
	/// <summary>
	/// A per-cell entry overrides the whole-part flags. Cells outside the physical rect get None,
	/// whereas the internal-wall getters return All there.
	/// </summary>
	public AdjacencyFlags GetExternalWalls(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot, bool partFlipX) {
		if (ExternalWallsByCell != null) {
			var cell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot, partFlipX);
			if (ExternalWallsByCell.TryGetValue(cell, out var wallFlags)) {
				return wallFlags.RotateFlip(partRot, partFlipX);
			}
		}
		
		if (GetPhysicalRect(partLoc, partRot, partFlipX).Contains(ref shipRelativeCell)) {
			return ExternalWalls.RotateFlip(partRot, partFlipX);
		} else {
			return AdjacencyFlags.None;
		}
	}
	
	public AdjacencyFlags GetBlueprintExternalWalls(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot, bool partFlipX) {
		// If a blueprint per-cell table exists, the normal per-cell table is not consulted at all.
		var externalWallsByCell = this.BlueprintExternalWallsByCell ?? ExternalWallsByCell;
		if (externalWallsByCell != null) {
			var cell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot, partFlipX);
			if (externalWallsByCell.TryGetValue(cell, out var wallFlags)) {
				return wallFlags.RotateFlip(partRot, partFlipX);
			}
		}
		
		if (GetPhysicalRect(partLoc, partRot, partFlipX).Contains(ref shipRelativeCell)) {
			// Falls back to the normal flags when no blueprint flags are set.
			return (BlueprintExternalWalls ?? ExternalWalls).RotateFlip(partRot, partFlipX);
		} else {
			return AdjacencyFlags.None;
		}
	}
	
	public AdjacencyFlags GetInternalWalls(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot, bool partFlipX) {
		if (InternalWallsByCell != null) {
			var cell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot, partFlipX);
			if (InternalWallsByCell.TryGetValue(cell, out var wallFlags)) {
				return wallFlags.RotateFlip(partRot, partFlipX);
			}
		}
		
		if (GetPhysicalRect(partLoc, partRot, partFlipX).Contains(ref shipRelativeCell)) {
			return InternalWalls.RotateFlip(partRot, partFlipX);
		} else {
			// Outside the physical rect every side counts as an internal wall.
			return AdjacencyFlags.All;
		}
	}
	
	public AdjacencyFlags GetBlueprintInternalWalls(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot, bool partFlipX) {
		var internalWallsByCell = BlueprintInternalWallsByCell ?? InternalWallsByCell;
		if (internalWallsByCell != null) {
			var cell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot, partFlipX);
			if (internalWallsByCell.TryGetValue(cell, out var wallFlags)) {
				return wallFlags.RotateFlip(partRot, partFlipX);
			}
		}
		
		if (GetPhysicalRect(partLoc, partRot, partFlipX).Contains(ref shipRelativeCell)) {
			return (BlueprintInternalWalls ?? InternalWalls).RotateFlip(partRot, partFlipX);
		} else {
			return AdjacencyFlags.All;
		}
	}
	
	/// <summary>
	/// Walks Components in list order and asks each one for its sprites on the layer.
	/// </summary>
	public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID) {
		foreach (var a in Components.SelectMany(pcr => pcr.GetAtlasSprites(layerID))) {
			yield return a;
		}
	}
	public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites() {
		foreach (var a in Components.SelectMany(pcr => pcr.GetBlueprintAtlasSprites())) {
			yield return a;
		}
	}
	
	/// <summary>
	/// Skips components restricted to another rotation or flip, then lets each remaining one draw
	/// itself with these rules.
	/// </summary>
	public void DrawBlueprint(Vector2 topLeft, float radians, int rot, bool flipX, bool valid, bool isAtCursor, Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int?> getToggleMode) {
		for (int i = 0; i < BlueprintDrawableComponents.Count; i++) {
			var brt = BlueprintDrawableComponents[i];
			if (brt.OnlyWithRotation.HasValue && brt.OnlyWithRotation.Value != rot) continue;
			if (brt.OnlyWithFlip.HasValue && brt.OnlyWithFlip != flipX) continue;
			BlueprintDrawableComponents[i].DrawBlueprint(this, topLeft, radians, rot, flipX, valid, isAtCursor, getPartAt, getToggleMode);
		}
	}
	
	/// <summary>
	/// Largest of all twelve directional factors, across the normal, congested and fire sets.
	/// </summary>
	public float GetMaxCrewSpeedFactor() {
		float speed = CrewSpeedFactor.Up;
		speed = Mathx.Max(speed, CrewSpeedFactor.Left);
		speed = Mathx.Max(speed, CrewSpeedFactor.Right);
		speed = Mathx.Max(speed, CrewSpeedFactor.Down);
		
		speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Up);
		speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Left);
		speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Right);
		speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Down);
		
		speed = Mathx.Max(speed, CrewFireSpeedFactor.Up);
		speed = Mathx.Max(speed, CrewFireSpeedFactor.Left);
		speed = Mathx.Max(speed, CrewFireSpeedFactor.Right);
		speed = Mathx.Max(speed, CrewFireSpeedFactor.Down);
		
		return speed;
	}
	
	/// <summary>
	/// With includeZero false, zero and negative factors are skipped; if every factor is skipped,
	/// the result stays float.MaxValue.
	/// </summary>
	public float GetMinCrewSpeedFactor(bool includeZero) {
		float speed = float.MaxValue;

		if (includeZero || CrewSpeedFactor.Up > 0f) speed = Mathx.Min(speed, CrewSpeedFactor.Up);
		if (includeZero || CrewSpeedFactor.Left > 0f) speed = Mathx.Min(speed, CrewSpeedFactor.Left);
		if (includeZero || CrewSpeedFactor.Right > 0f) speed = Mathx.Min(speed, CrewSpeedFactor.Right);
		if (includeZero || CrewSpeedFactor.Down > 0f) speed = Mathx.Min(speed, CrewSpeedFactor.Down);

		if (includeZero || CrewCongestedSpeedFactor.Up > 0f) speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Up);
		if (includeZero || CrewCongestedSpeedFactor.Left > 0f) speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Left);
		if (includeZero || CrewCongestedSpeedFactor.Right > 0f) speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Right);
		if (includeZero || CrewCongestedSpeedFactor.Down > 0f) speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Down);

		if (includeZero || CrewFireSpeedFactor.Up > 0f) speed = Mathx.Min(speed, CrewFireSpeedFactor.Up);
		if (includeZero || CrewFireSpeedFactor.Left > 0f) speed = Mathx.Min(speed, CrewFireSpeedFactor.Left);
		if (includeZero || CrewFireSpeedFactor.Right > 0f) speed = Mathx.Min(speed, CrewFireSpeedFactor.Right);
		if (includeZero || CrewFireSpeedFactor.Down > 0f) speed = Mathx.Min(speed, CrewFireSpeedFactor.Down);

		return speed;
	}
	
	/// <summary>
	/// Area of the rect collider at rot 0 times Density, plus each top-level collider component's
	/// weight, scaled by the square of ShipScale. For example, a 2×3 collider at Density 0.5 gives
	/// 3, and ShipScale 2 makes it 12.
	/// </summary>
	public float GetTotalWeight() {
		float weightInvalid = 0f;
		if (GenerateRectCollider) {
			var size = GetSize(RectColliderRectType, 0);
			weightInvalid += size.X * size.Y * Density;
		}

		foreach (var coll in Components.OfType<BaseColliderRules>()) {
			weightInvalid += coll.GetWeight();
		}

		var weight = weightInvalid * this.ShipRules.ShipScale.Squared();
		return weight;
	}

	/// <summary>
	/// Created once per instance, so the three handlers are attached once. Holding ShowStats flips
	/// whichever view the setting makes the default, and each change reloads the text.
	/// </summary>
	public ITextProvider GetTooltipText() {
		if (_toolTipText == null) {
			_toolTipText = new ReloadableFuncString(() => {
				bool showStats = Settings.PartToolTipsDefaultToStats != (bool) (InputButton) Inputs.Design.ShowStats;
				return GenerateTooltipText(showStats);
			});
			Settings.PartToolTipsDefaultToStatsChanged += (_, _) => _toolTipText.Reload();
			Inputs.Design.ShowStats.Pressed += (_, _) => _toolTipText.Reload();
			Inputs.Design.ShowStats.Released += (_, _) => _toolTipText.Reload();
		}

		return _toolTipText;
	}

	/// <summary>
	/// Stackable acts as a wildcard in both directions: asking for Stackable matches any stackable
	/// type this part supplies, and supplying Stackable matches any stackable type asked for.
	/// </summary>
	public bool CanBeResourceSupplierForType(ID<ResourceRules> resourceType) {
		if (CanBeResourceSupplierForTypes == null) return false;
		if (CanBeResourceSupplierForTypes.Contains(resourceType)) return true;
		if (resourceType == ResourceRules.Stackable) {
			foreach (var rt in CanBeResourceSupplierForTypes) {
				if (rt.GetResourceRules().IsStackable) return true;
			} 
		} else if (CanBeResourceSupplierForTypes.Contains(ResourceRules.Stackable)) {
			if (resourceType.GetResourceRules().IsStackable) return true;
		}
		return false;
	}

	public bool CanBeResourceSupplierTargetForType(ID<ResourceRules> resourceType) {
		if (CanBeResourceSupplierTargetForTypes == null) return false;
		if (CanBeResourceSupplierTargetForTypes.Contains(resourceType)) return true;
		if (resourceType == ResourceRules.Stackable) {
			foreach (var rt in CanBeResourceSupplierTargetForTypes) {
				if (rt.GetResourceRules().IsStackable) return true;
			} 
		} else if (CanBeResourceSupplierTargetForTypes.Contains(ResourceRules.Stackable)) {
			if (resourceType.GetResourceRules().IsStackable) return true;
		}
		return false;
	}

	/// <summary>
	/// True if any type this part supplies is accepted by the other part under the same Stackable
	/// matching.
	/// </summary>
	public bool CanBeResourceSupplierOf(PartRules part) {
		if (part == null) throw new ArgumentNullException(nameof(part));
		if (CanBeResourceSupplierForTypes == null || part.CanBeResourceSupplierTargetForTypes == null) return false;
		foreach (var suppliedType in CanBeResourceSupplierForTypes) {
			if (part.CanBeResourceSupplierTargetForType(suppliedType)) return true;
		}
		return false;
	}
	
	/// <summary>
	/// True when ShipRules lists at least one supplier part for some type this part can receive.
	/// </summary>
	public bool HasPossibleSuppliers => CanBeResourceSupplierTargetForTypes != null && ShipRules.SupplierPartsByType.Any(entry =>
		entry.Value.Count > 0 && CanBeResourceSupplierTargetForType(entry.Key));
	
	public bool HasPossibleSupplierTargets => CanBeResourceSupplierForTypes != null && ShipRules.ConsumerPartsByType.Any(entry =>
		entry.Value.Count > 0 && CanBeResourceSupplierForType(entry.Key));
	
	/// <summary>
	/// Set from outside this class; null reads as no types.
	/// </summary>
	public HashSet<ID<ResourceRules>> IsDownstreamResourceSupplierForTypes { get; set; }
	
	public bool IsDownstreamResourceSupplierForType(ID<ResourceRules> resourceType) {
		return IsDownstreamResourceSupplierForTypes?.Contains(resourceType) ?? false;
	}
	
	public bool IsUnderlying => UnderlyingPart == default && UnderlyingPartPerTile == default;
	
	/// <summary>
	/// Both are accumulated from the components in the constructor. The delegate is combined with
	/// +=, so it stays null if no component supplies one.
	/// </summary>
	private readonly int _unconditionalResourceCost;
	private readonly ConditionalResourceCost _conditionalResourceCost;
	
	/// <summary>
	/// Starts from the unconditional sum and lets each combined conditional handler adjust it by
	/// ref, using the toggle modes it is given.
	/// </summary>
	public int GetStoredResourcesCost(Func<ID<PartToggleGuiRules>, int?> getToggleMode) {
		if (getToggleMode == null) throw new ArgumentNullException(nameof(getToggleMode));
		int cost = _unconditionalResourceCost;
		_conditionalResourceCost?.Invoke(this, getToggleMode, ref cost);
		return cost;
	}
	
	public void GetStoredResourcesCosts(out int unconditionalCost, out ConditionalResourceCost conditionalCost) {
		unconditionalCost = _unconditionalResourceCost;
		conditionalCost = _conditionalResourceCost;
	}

	/// <summary>
	/// Cached on first access. Subtracts the underlying part's resources, per physical cell when
	/// per-tile, and clamps each at zero. For example, 10 of a type, with 1 per tile on a 2×3
	/// physical rect, leaves 4.
	/// </summary>
	private Dictionary<ID<ResourceRules>, int> p_resourcesMinusUnderlying;
	public Dictionary<ID<ResourceRules>, int> ResourcesMinusUnderlying {
		get {
			if (p_resourcesMinusUnderlying == null) {
				p_resourcesMinusUnderlying = new Dictionary<ID<ResourceRules>, int>();
				foreach (var resource in Resources) {
					var (type, amount) = resource;
					p_resourcesMinusUnderlying.AddCount(type, amount);
				}
				if (UnderlyingPart != default) {
					var underlyingPart = ShipRules.PartsByID[UnderlyingPart];
					foreach (var resource in underlyingPart.Resources) {
						var (type, amount) = resource;
						int oldAmount = p_resourcesMinusUnderlying.GetCount(type);
						p_resourcesMinusUnderlying.SetCount(type, Mathx.Max(oldAmount - amount, 0));
					}
				} else if (UnderlyingPartPerTile != default) {
					var underlyingPart = ShipRules.PartsByID[UnderlyingPartPerTile];
					var physSize = GetPhysicalSize(0);
					int numCells = physSize.X * physSize.Y;
					foreach (var resource in underlyingPart.Resources) {
						var (type, amount) = resource;
						int oldAmount = p_resourcesMinusUnderlying.GetCount(type);
						p_resourcesMinusUnderlying.SetCount(type, Mathx.Max(oldAmount - (amount * numCells), 0));
					}
				}
			}
			return p_resourcesMinusUnderlying;
		}
	}
	
	private int? p_costMinusUnderlying;
	/// <summary>
	/// Cached on first access; subtracts the underlying part's own net cost, recursively, without
	/// clamping. For example, Cost 50 with a per-tile net cost of 4 over 2×3 physical cells gives
	/// 26.
	/// </summary>
	public int CostMinusUnderlying {
		get {
			if (p_costMinusUnderlying == null) {
				int cost = Cost;
				if (UnderlyingPart != default) {
					var underlyingPart = ShipRules.PartsByID[UnderlyingPart];
					cost -= underlyingPart.CostMinusUnderlying;
				} else if (UnderlyingPartPerTile != default) {
					var underlyingPart = ShipRules.PartsByID[UnderlyingPartPerTile];
					var physSize = GetPhysicalSize(0);
					int numCells = physSize.X * physSize.Y;
					cost -= underlyingPart.CostMinusUnderlying * numCells;
				}
				p_costMinusUnderlying = cost;
			}
			return p_costMinusUnderlying.Value;
		}
	}
	
	public override string ToString() {
		return ID.ToString();
	}

	private ReloadableFuncString _toolTipText;
	/// <summary>
	/// Builds the bold escaped name, then either the cost equation and description or the stats
	/// view, then the hotkey. A hint naming the other view is added only when the current view is
	/// the default one.
	/// </summary>
	private string GenerateTooltipText(bool showStats) {
		var text = new StringBuilder();
		text.Append($"<b>{NameKey.Text.EscapeForXml()}</b>");
		
		if (!showStats) {
			if (Resources.Length > 0) {
				text.Append('\n');
				text.Append(ShipCost.GetCostEquation(Resources, Cost));
			}

			if (!string.IsNullOrEmpty(DescriptionKey?.Text)) {
				text.Append($"\n\n{DescriptionKey.Text}");
			}
		} else {
			// Resource cost
			if (Resources.Length > 0) {
				for (int i = 0; i < Resources.Length; i++) {
					var (t, amount) = Resources[i];
					if (i == 0) {
						text.Append($"\n{Strings.GetText("Stats/Resources")}");
					} else {
						text.Append(" + ");
					}
					text.Append($"<good>{t.GetResourceRules().GetXmlResourceString(amount)}</good>");
				}
							
				if (Cost > 0) {
					text.Append($"\n{Strings.FormatText("Stats/CostFmt", Cost)}");
				}
			}
			
			// Normal stats
			foreach (var statRule in GameApp.Rules.Game.GameGui.PartStats) {
				// A per-part Stats entry takes precedence over the stat rule's built-in default;
				// stats with no values are skipped, and output follows the global PartStats order.
				if ((Stats != null && Stats.TryGetValue(statRule.ID, out var statValues)) || statRule.TryGetDefaultBuiltinStatValues(this, out statValues)) {
					if (statValues.Values.Length > 0) {
						text.Append($"\n{
							Strings.FormatText(statRule.FormatKey, Array.ConvertAll(statValues.Values, v => (object) v))
						}");
					}
				}
			}

			// Categorized stats
			if (StatsByCategory != null) {
				foreach (var category in StatsByCategory) {
					text.Append($"\n\n<b>{category.NameKey}</b>");
					// Within each category, stats still appear in the global PartStats order, not
					// the category's dictionary order.
					foreach (var statRule in GameApp.Rules.Game.GameGui.PartStats) {
						if (category.Stats.TryGetValue(statRule.ID, out var statValues) && statValues.Values.Length > 0) {
							text.Append($"\n{
								Strings.FormatText(statRule.FormatKey, Array.ConvertAll(statValues.Values, v => (object) v))
							}");
						}
					}
				}
			}

			if (StatsNotesKey != null) {
				text.Append($"\n\n{StatsNotesKey}");
			}
		}
		
		// The secondary hotkey is shown only when there is no primary one.
		var hotkey = Inputs.GetPartHotkey(this);
		if (hotkey.Primary is { } primary) {
			text.Append($"\n\n{Strings.FormatText("BuildBox/PartHotkeyFmt", primary)}");
		} else if (hotkey.Secondary is { } secondary) {
			text.Append($"\n\n{Strings.FormatText("BuildBox/PartHotkeyFmt", secondary)}");
		}
		
		if (showStats) {
			if (Settings.PartToolTipsDefaultToStats) {
				text.Append($"\n\n{Strings.GetText("BuildBox/ShowPartDescription")}");
			}
		} else {
			if (!Settings.PartToolTipsDefaultToStats) {
				text.Append($"\n\n{Strings.GetText("BuildBox/ShowPartStats")}");
			}
		}
		
		return text.ToString();
	}

	/// <summary>
	/// ReflectiveRead must come first: every later step reads ID, Size, Resources, Components or
	/// the speed factors it fills.
	/// </summary>
	[ObjectTextConstructor]
	private PartRules(ObjectTextSerializer s, IOTNode node, ProgressTracker pt) {
		s.ReflectiveRead(node, this, pt: pt);

		// Only the first period is checked, so "a.b.c" passes, while ".x", "x." and "x" throw.
		int firstPeriodInID = ID.ToString().IndexOf('.');
		if (firstPeriodInID < 1 || firstPeriodInID >= ID.ToString().Length-1)
			throw new Exception($"Part ID '{ID}' must be in the form of 'author_name.part_name'.");
		
		if (IsFlippable && !IsRotateable) throw new Exception($"Part {ID} must be IsRotateable if it is IsFlippable.");
		
		// For example, 3 units of a resource with BuyPrice 4 add 12.
		foreach (var (type, amount) in Resources) {
			Cost += type.GetResourceRules().BuyPrice * amount;
		}
		
		if (node.ExistsAtPath("EditorGroups")) {
			EditorGroups = s.ReadFromPath<ID<EditorGroupRules>[]>(node, "EditorGroups");
		} else if (node.ExistsAtPath("EditorGroup")) {
			EditorGroups = new[] { s.ReadFromPath<ID<EditorGroupRules>>(node, "EditorGroup") };
		}
		
		// Skipped by TryAdd when an Explosive resistance was already read from DamageResistances.
		if (node.ExistsAtPath("ExplosiveDamageResistance")) {
			DamageResistances.TryAdd(DamageType.Explosive, s.ReadFromPath<BuffableFloat>(node, "ExplosiveDamageResistance"));
		}
		
		// The outer operation carries this part as its custom object. Each child is read in a
		// nested operation whose custom object is an ID made from the child node's name.
		using (SerialState.BeginOperation()) {
			SerialState.CurrentOperation.SetCustomObject(this);
			var comps = node.FindAtPath("Components") as OTGroupNode;
			// Components is required and must be a group node.
			if (comps == null) throw new DeserializeException($"Node at path {node.PathWithFile}/Components must be a group.");
			foreach (IOTGroupedNode n in comps) {
				PartComponentRules pcr;
				using (SerialState.BeginOperation()) {
					SerialState.CurrentOperation.SetCustomObject(new ID<PartComponentRules>(n.Name));
					pcr = s.Read<PartComponentRules>(n);
				}
				Components.Add(pcr);
				ComponentsByID.Add(pcr.ID, pcr);
				pcr.SetSerialID(null);
				
				if (pcr.HasPhysicalComponent) PhysicalComponents.Add(pcr);
				if (pcr.HasBlueprintComponent) BlueprintComponents.Add(pcr);
				if (pcr.HasDestroyedComponent) DestroyedComponents.Add(pcr);
				if (pcr.IsBlueprintDrawable) BlueprintDrawableComponents.Add(pcr);
				if (pcr is PartUIToggleRules ui) UIToggleComponentsByID.Add(ui.ToggleID, ui);
				if (pcr is PartUIColorRules uic) UIColorComponentsByID.Add(uic.ColorID, uic);

				// These branches are exclusive, so a component adds to at most one of crew
				// capacity, points provided or points used.
				if (pcr is CrewSourceRules csr) {
					if (CrewCapacity != 0) throw new InvalidOperationException("A part can only have one CrewSource component.");
					CrewCapacity = csr.Crew;
				} else if (pcr is CommandProviderRules cpr) {
					CommandPointsProvided += cpr.CommandPoints;
				} else if (pcr is CommandConsumerRules ccr) {
					CommandPointsUsed += ccr.CommandPoints;
				}
				
				if (pcr.CanBeCrewSourceTarget) {
					CanBeCrewSourceTarget = true;
				}
				// The sets are created on first use, so they stay null when no component
				// contributes a type, which the supplier queries treat as none.
				foreach (var t in pcr.CanBeResourceSupplierForTypes) {
					CanBeResourceSupplierForTypes ??= new HashSet<ID<ResourceRules>>();
					CanBeResourceSupplierForTypes.Add(t);
				}
				foreach (var t in pcr.CanBeResourceSupplierTargetForTypes) {
					CanBeResourceSupplierTargetForTypes ??= new HashSet<ID<ResourceRules>>();
					CanBeResourceSupplierTargetForTypes.Add(t);
				}
				
				// Each component's costs are added to the part-wide totals that
				// GetStoredResourcesCost uses.
				pcr.GetStoredResourcesCosts(out int cost, out var condCost);
				_unconditionalResourceCost += cost;
				_conditionalResourceCost += condCost;
			}
		}
		
		// Defaults and misc.
		if (ReceivableBuffIDs != null && ReceivableBuffIDs.Count > 0) {
			ReceivableBuffs = new HashSet<BuffType>();
			foreach (var buffID in ReceivableBuffIDs) ReceivableBuffs.Add(GameApp.Rules.Buffs[buffID]);
		}
		
		// localBounds is the full part in rules space, starting at the origin.
		var localBounds = new IntRect(ref IntVector2.Zero, ref Size);
		if (PhysicalRect is { } physRect) {
			if (!localBounds.Contains(ref physRect)) {
				throw new InvalidOperationException($"The PhysicalRect of part '{ID}' is not contained within its base base rect as determined by the size of the part.");
			}
		}
		
		// The categories under "Prohibits" apply to every strip below. A strip amount of zero or
		// less adds nothing and does not require Prohibits. For example, Size (3,2) with
		// ProhibitLeft 1 adds the rect at x −1, y 0, width 1, height 2.
		var prohibitedBy = s.ReadOptionalFromPath<ID<ProhibitCategory>[]>(node, "Prohibits", null);
		if (node.ExistsAtPath("ProhibitLeft")) {
			int amount = s.ReadFromPath<int>(node, "ProhibitLeft");
			if (amount > 0) {
				foreach (var category in prohibitedBy ?? throw new DeserializeException("ProhibitLeft used but Prohibits wasn't specified.")) {
					ProhibitRects.Add((category, new IntRect(-amount, 0, amount, Size.Y)));
				}
			}
		}
		if (node.ExistsAtPath("ProhibitRight")) {
			int amount = s.ReadFromPath<int>(node, "ProhibitRight");
			if (amount > 0) {
				foreach (var category in prohibitedBy ?? throw new DeserializeException("ProhibitRight used but Prohibits wasn't specified.")) {
					ProhibitRects.Add((category, new IntRect(Size.X, 0, amount, Size.Y)));
				}
			}
		}
		if (node.ExistsAtPath("ProhibitAbove")) {
			int amount = s.ReadFromPath<int>(node, "ProhibitAbove");
			if (amount > 0) {
				foreach (var category in prohibitedBy ?? throw new DeserializeException("ProhibitAbove used but Prohibits wasn't specified.")) {
					ProhibitRects.Add((category, new IntRect(0, -amount, Size.X, amount)));
				}
			}
		}
		if (node.ExistsAtPath("ProhibitBelow")) {
			int amount = s.ReadFromPath<int>(node, "ProhibitBelow");
			if (amount > 0) {
				foreach (var category in prohibitedBy ?? throw new DeserializeException("ProhibitBelow used but Prohibits wasn't specified.")) {
					ProhibitRects.Add((category, new IntRect(0, Size.Y, Size.X, amount)));
				}
			}
		}

		// A direction blocked at normal speed is also blocked when congested or on fire. Only an
		// exact zero counts.
		if (CrewSpeedFactor.Left.Equals(0f)) {
			CrewCongestedSpeedFactor.Left = 0f;
			CrewFireSpeedFactor.Left = 0f;
		}
		if (CrewSpeedFactor.Right.Equals(0f)) {
			CrewCongestedSpeedFactor.Right = 0f;
			CrewFireSpeedFactor.Right = 0f;
		}
		if (CrewSpeedFactor.Up.Equals(0f)) {
			CrewCongestedSpeedFactor.Up = 0f;
			CrewFireSpeedFactor.Up = 0f;
		}
		if (CrewSpeedFactor.Down.Equals(0f)) {
			CrewCongestedSpeedFactor.Down = 0f;
			CrewFireSpeedFactor.Down = 0f;
		}
		
		// List.Sort is not stable, so entries with equal Sort values may change order.
		PriorityInfos.Sort((pi1, pi2) => pi1.Sort.CompareTo(pi2.Sort));

		
		// Each of the part's IDs becomes a category of the same name; TypeCategories is a required
		// field, so it already exists here.
		TypeCategories.Add(new ID<PartCategory>(ID.ToString()));
		if (OtherIDs != null) {
			foreach (var otherID in OtherIDs) {
				TypeCategories.Add(new ID<PartCategory>(otherID.ToString()));
			}
		}
		
		ResourcesByType = new Dictionary<ID<ResourceRules>, int>();
		foreach (var (type, amount) in Resources) {
			ResourcesByType.AddCount(type, amount);
		}
	}
}
