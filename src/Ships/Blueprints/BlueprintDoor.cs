/*
 * Holds one planned door on a ship blueprint, decides whether it can be built, and draws it with
 * two quads. The manager re-judges the door through the explicitly implemented UpdateValidity. The
 * IsValid setter then puts the orientation sprite on either the valid quad or the invalid quad and
 * blanks the other. RefreshVisibility creates or drops both quads as the overlay mode demands, and
 * _graphicsCreated keeps the pair created once and destroyed once. OnDetaching releases them when
 * the door leaves the ship.
 */
using System;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Blueprints;

internal class BlueprintDoor : CommonBaseDoor, BlueprintDoorsManager.IBlueprintDoorMembers
{
	private ManagedShipQuad _validQuad;
	private ManagedShipQuad _invalidQuad;
	/// <summary>
	/// True exactly while both quads exist; DestroyGraphics dereferences them, so it must only run
	/// while this is true.
	/// </summary>
	private bool _graphicsCreated;
	
	public bool IsValid
	{
		get => p_isValid;
		private set
		{
			// Sprites are touched only on a real change, so re-assigning the same validity leaves
			// the quads alone.
			if (value != p_isValid)
			{
				p_isValid = value;
				if (value)
				{
					// The quads are null while the door is hidden; CreateGraphics reads IsValid
					// when it builds them, so a change made while hidden still shows up.
					if (_validQuad != null)
						_validQuad.Sprite = Rules.GetBlueprintAtlasSprite(Location.Orientation);
					if (_invalidQuad != null)
						_invalidQuad.Sprite = null;
				}
				else
				{
					if (_validQuad != null)
						_validQuad.Sprite = null;
					if (_invalidQuad != null)
						_invalidQuad.Sprite = Rules.GetBlueprintAtlasSprite(Location.Orientation);
				}
			}
		}
	}
	
	public Door MatchingPhysicalDoor =>
		Ship?.Doors.GetMatchingDoor(this);
	
	public DestroyedDoor MatchingDestroyedDoor =>
		Ship?.DestroyedDoors.GetMatchingDoor(this);
	
	/// <summary>
	/// Starts true, so a new door counts as valid until its first validity update.
	/// </summary>
	private bool p_isValid = true;
	
	
	public BlueprintDoor(DoorRules rules, DoorLocation loc)
		: base(rules, loc)
	{
		
	}
	
	
	/// <summary>
	/// Only a change between visible and hidden does work; calling again in the same state does
	/// nothing.
	/// </summary>
	public void RefreshVisibility(BlueprintGraphicsMode mode)
	{
		bool isVisible = GetIsVisible(mode);
		if (isVisible && !_graphicsCreated)
		{
			CreateGraphics();
			_graphicsCreated = true;
		}
		else if (!isVisible && _graphicsCreated)
		{
			DestroyGraphics();
			_graphicsCreated = false;
		}
	}
	
	
	void BlueprintDoorsManager.IBlueprintDoorMembers.UpdateValidity(Ship ship)
	{
		// Either cell may have no part, in which case null rules with zero location, rotation and
		// no flip are passed on.
		var part1 = ship.BlueprintParts[Location.Cell, PartRectType.Normal];
		var part2 = ship.BlueprintParts[Location.OppositeCell, PartRectType.Normal];
		
		bool _CheckAllowsDoorBetween()
		{
			return PartRules.AllowsDoorBetween(Location, 
				part1?.Rules, part1?.Location ?? IntVector2.Zero, part1?.Rotation ?? 0, part1?.FlipX ?? false,
				part2?.Rules, part2?.Location ?? IntVector2.Zero, part2?.Rotation ?? 0, part2?.FlipX ?? false);
		}
		
		bool _CheckMaxDoors()
		{
			// Uses > because this door is already among the counted ones: with MaxDoors 2, two
			// bordering doors give 2 > 2 false and stay valid, a third gives 3 > 2 and fails.
			if (part1 != null && ship.BlueprintDoors.CountBordering(part1) > part1.Rules.MaxDoors)
				return false;
			if (part2 != null && ship.BlueprintDoors.CountBordering(part2) > part2.Rules.MaxDoors)
				return false;
			return true;
		}
		
		bool _HasExistingDoor()
		{
			return (ship.Doors.GetExactDoor(Rules, Location) != null);
		}
		bool _HasDestroyedDoor()
		{
			return (ship.DestroyedDoors.GetExactDoor(Rules, Location) != null);
		}
		
		// The checks short-circuit left to right, so the game-mode lock is asked only if the rest
		// pass; with no Game the door is treated as not locked.
		IsValid = Rules.IsBuildable && _CheckAllowsDoorBetween() && _CheckMaxDoors() &&
			!(ship.Game?.Mode.IsDoorLocked(Rules, _HasExistingDoor(), _HasDestroyedDoor(), out _) ?? false);
	}
	
	void BlueprintDoorsManager.IBlueprintDoorMembers.ClearInvalidity()
	{
		IsValid = true;
	}
	
	
	private bool GetIsVisible(BlueprintGraphicsMode mode)
	{
		switch (mode)
		{
		case BlueprintGraphicsMode.Full:
			return true;
		case BlueprintGraphicsMode.Delta:
			// In Delta mode a door already matched by a physical or destroyed door is hidden
			// unless at least one bordering blueprint part has no matching physical part.
			if (MatchingPhysicalDoor != null || MatchingDestroyedDoor != null)
			{
				var p = Ship?.BlueprintParts[Location.Cell, PartRectType.Normal];
				if (p == null || p.MatchingPhysicalPart != null)
				{
					p = Ship?.BlueprintParts[Location.OppositeCell, PartRectType.Normal];
					return (p != null && p.MatchingPhysicalPart == null);
				}
			}
			return true;
		default:
			throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
		}
	}
	
	
	protected sealed override void OnAttached()
	{
		// Quads are built only when a blueprint renderer and a simulation are present.
		if (Ship.OptionalBlueprintRenderer != null && Sim != null)
		{
			RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
		}
	}
	
	protected sealed override void OnDetaching()
	{
		if (_graphicsCreated)
		{
			DestroyGraphics();
			_graphicsCreated = false;
		}
	}
	
	private void CreateGraphics()
	{
		float scale = Ship.WorldUniformScale;
		
		// Both quads are created at the door centre with the ship's world scale; only the one
		// matching IsValid gets the sprite.
		_validQuad = new ManagedShipQuad(Ship.BlueprintRenderer.DoorQuads,
			IsValid ? Rules.GetBlueprintAtlasSprite(Location.Orientation) : null, 
			0, false, Location.Center, Vector2.Zero, Direction.Zero, scale, Color.White, 0, 1, Ship.Root?.Clock);
		
		_invalidQuad = new ManagedShipQuad(Ship.BlueprintRenderer.InvalidDoorQuads,
			IsValid ? null : Rules.GetBlueprintAtlasSprite(Location.Orientation), 
			0, false, Location.Center, Vector2.Zero, Direction.Zero, scale, Color.White, 0, 1, Ship.Root?.Clock);
	}
	
	private void DestroyGraphics()
	{
		_validQuad.Sprite = null;
		_validQuad = null;
		
		_invalidQuad.Sprite = null;
		_invalidQuad = null;
	}
}
