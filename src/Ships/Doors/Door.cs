/*
 * Represents a ship door that keeps its construction state in flags, counts crew openings to drive
 * its open/close animation, saves itself by rule IDs and location, and serves as an anchor for
 * media effects. A door created with the under-construction flag gets a DoorConstructionTracker at
 * once, and the loading constructor then fills that tracker from saved data. Attaching a finished
 * door to a ship creates a door quad and a stencil quad, and detaching clears them. Each CloseDoor
 * must match an earlier OpenDoor; the sprite changes only on the first open and the last close.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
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
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Doors;

[TrackMultipleReferences(ExcludeSerializers = new Type[] { typeof(BinarySerializer) })]
internal class Door : CommonBaseDoor, ShipCrew.IDoorMembers, IGenericSerializable, IEffectAnchor
{
	private ManagedShipQuad _quad;

	private ManagedShipQuad _stencilQuad;

	// Number of OpenDoor calls not yet matched by CloseDoor; the open sprite is set when this
	// rises to 1 and the closed sprite when it returns to 0.
	private int _openCount;

	public DoorFlags Flags { get; set; }

	// Null when the door is on no ship.
	public BlueprintDoor MatchingBlueprintDoor => Ship?.BlueprintDoors.GetMatchingDoor(this);

	public bool IsUnderConstruction => (Flags & DoorFlags.UnderConstruction) != 0;

	public bool IsBuiltByPlayer => (Flags & DoorFlags.BuiltByPlayer) != 0;

	public Door(DoorRules rules, DoorLocation loc, DoorFlags flags)
		: base(rules, loc)
	{
		Flags = flags;
		// Every door built with this flag gets a tracker here, so GetConstructionTracker finds one
		// for it later; for a door without the flag, that lookup throws.
		if ((flags & DoorFlags.UnderConstruction) != 0)
		{
			DoorConstructionTracker.AttachConstructionTracker(this);
		}
	}

	[GenericConstructor]
	protected Door(GenericSerialReader reader)
		: this(LoadRules(reader), reader.ReadFromPath<DoorLocation>("Location"), reader.ReadOptionalFromPath("Flags", DoorFlags.None))
	{
		// The chained constructor has already attached an empty tracker; saved stored resources
		// are read into it only when they are present, otherwise it stays empty.
		if ((Flags & DoorFlags.UnderConstruction) != 0 && reader.HasValueAt("ConstructionTracker"))
		{
			DoorConstructionTracker tracker = DoorConstructionTracker.GetConstructionTracker(this);
			reader.ReadContentFromPath("ConstructionTracker", tracker);
		}
	}

	// Only the cell and orientation are hashed, so doors with different rules in the same place
	// hash alike.
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		Location.Cell.GetIntegrityHash(iHash);
		((int)Location.Orientation).GetIntegrityHash(iHash);
	}

	// With allowNullSim, a null sim matches a door that is in no simulation; without it, a null
	// sim gives false.
	public bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
	{
		if (sim == null && !allowNullSim)
		{
			return false;
		}
		return Sim == sim;
	}

	// Writes the paths that LoadRules and the loading constructor read back; the tracker is
	// written only while the door is under construction.
	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
		writer.WriteToPath("RulesID", Rules.ID);
		writer.WriteToPath("Location", Location);
		writer.WriteToPath("Flags", Flags);
		if ((Flags & DoorFlags.UnderConstruction) != 0)
		{
			DoorConstructionTracker tracker = DoorConstructionTracker.GetConstructionTracker(this);
			writer.WriteToPath("ConstructionTracker", tracker);
		}
	}

	void ShipCrew.IDoorMembers.OpenDoor()
	{
		_openCount++;
		// Only the first opener changes the sprite. The start time is moved back so the open
		// animation begins where the interrupted one left off: with fraction 0.3 and a 1 s open
		// animation, the start is set to now minus 0.7 s.
		if (_openCount == 1 && Ship != null && _quad != null)
		{
			AtlasSprite oldSprite = Rules.GetAtlasSprite(Location.Orientation, open: true);
			_quad.Sprite = oldSprite;
			AtlasSprite newSprite = Rules.GetAtlasSprite(Location.Orientation, open: false);
			Time time = Ship.Sim.Clock.Time;
			// fraction is how far the running animation has played, measured against the length of
			// the closed-state sprite's animation.
			float fraction = Mathx.InverseLerp((float)_quad.AnimationStartTime, (float)(_quad.AnimationStartTime + newSprite.AnimationDuration), (float)time);
			_quad.AnimationStartTime = time - (Time)((1f - fraction) * (float)oldSprite.AnimationDuration);
		}
	}

	void ShipCrew.IDoorMembers.CloseDoor()
	{
		_openCount--;
		if (_openCount < 0)
		{
			// The count is decremented before this check, so an unmatched close throws.
			throw new InvalidOperationException("CloseDoor() called too many times.");
		}
		// Mirrors OpenDoor: only the last close switches to the closed sprite, with the same
		// rebasing of the start time.
		if (_openCount == 0 && Ship != null && _quad != null)
		{
			AtlasSprite oldSprite = Rules.GetAtlasSprite(Location.Orientation, open: false);
			_quad.Sprite = oldSprite;
			AtlasSprite newSprite = Rules.GetAtlasSprite(Location.Orientation, open: true);
			Time time = Ship.Sim.Clock.Time;
			float fraction = Mathx.InverseLerp((float)_quad.AnimationStartTime, (float)(_quad.AnimationStartTime + newSprite.AnimationDuration), (float)time);
			_quad.AnimationStartTime = time - (Time)((1f - fraction) * (float)oldSprite.AnimationDuration);
		}
	}

	/// <summary>
	/// Plays the effects once at the door, following it while they last. Nothing plays without
	/// effects or off a simulation.
	/// </summary>
	public void PlayOneShotMediaEffects(MultiMediaEffectRules rules)
	{
		if (rules == null || Sim is not { } sim)
		{
			return;
		}
		// Position and rotation are the door's local center and direction converted to world space
		// through the ship.
		MultiMediaEffectNode node = MultiMediaEffectNode.Alloc(rules, sim, Ship.TransformPointToWorld(LocalCenter), Ship.TransformRotationToWorld(Location.Direction));
		node.SetAnchor(this);
		node.PlayOneShot();
	}

	float? IEffectAnchor.RoofOpacity => Ship.Renderer.RoofOpacity;

	float IEffectAnchor.IntensityDampenFactor => Ship.Renderer.IntensityDampenFactor;

	bool IEffectAnchor.ExistsInScene(SceneRoot root)
	{
		return Ship?.Root == root;
	}

	Direction IEffectAnchor.GetWorldRotation(Angle rotOffset)
	{
		// The offset is added in ship-local space before the conversion to world space.
		return Ship.TransformRotationToWorld(Location.Direction + (float)rotOffset);
	}

	Vector2 IEffectAnchor.GetLinearVelocityFromWorldPoint(Vector2 worldPoint)
	{
		// The world point is converted to ship-local coordinates because the body gives velocity
		// at a local point.
		Vector2 localPoint = Ship.TransformPointFromWorld(worldPoint);
		System.Numerics.Vector2 localVelocity = Ship.Physics.Body.GetLinearVelocityFromLocalPoint(localPoint);
		return localVelocity;
	}

	// Doors under construction get no quads; OnDetaching uses the same test to decide whether
	// there are quads to clear.
	protected sealed override void OnAttached()
	{
		if (!IsUnderConstruction)
		{
			float uniformScale = Ship.WorldUniformScale;
			// Starts on the closed sprite, which OpenDoor later swaps. The stencil quad keeps a
			// single sprite whether the door is open or closed.
			_quad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.Layer), Rules.GetAtlasSprite(Location.Orientation, open: false), 0, flipX: false, Location.Center, Vector2.Zero, Direction.Zero, uniformScale, Color.White, Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1f, Ship.Root?.Clock);
			_stencilQuad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.StencilLayer), Rules.GetStencilAtlasSprite(Location.Orientation), 0, flipX: false, Location.Center, Vector2.Zero, Direction.Zero, uniformScale, Color.White, Ship.Rules.RenderLayers[Rules.StencilLayer].Inflate, 1f, Ship.Root?.Clock);
		}
	}

	protected sealed override void OnDetaching()
	{
		if (!IsUnderConstruction)
		{
			_quad.Sprite = null;
			_quad = null;
			_stencilQuad.Sprite = null;
			_stencilQuad = null;
		}
	}

	// The ship rules must be found first, because the door rules are looked up inside them; if
	// either lookup fails, DeserializeAsNullException is thrown.
	private static DoorRules LoadRules(GenericSerialReader reader)
	{
		ID<ShipRules> shipRulesID = reader.ReadFromPath<ID<ShipRules>>("ShipRulesID");
		if (!GameApp.Rules.TryGetShipRules(shipRulesID, out var shipRules))
		{
			throw new DeserializeAsNullException();
		}
		ID<DoorRules> rulesID = reader.ReadFromPath<ID<DoorRules>>("RulesID");
		if (!shipRules.DoorsByID.TryGetValue(rulesID, out var rules))
		{
			throw new DeserializeAsNullException();
		}
		return rules;
	}
}
