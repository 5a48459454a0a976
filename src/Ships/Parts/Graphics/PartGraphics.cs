/*
 * Draws a ship part as a stack of optional layered quads (floor, doodads, lighting, walls,
 * stencil, roof), one for each layer entry the rules define, and keeps them in step with the
 * part's state. When added to a part it looks up sibling components named by the rules and
 * subscribes to their toggle, value, trigger and colour events, plus either the construction
 * tracker or the part's health; removal undoes those subscriptions in the same pattern. Quads are
 * built when the part attaches to a ship and dropped when it detaches, so every handler except the
 * animation reset returns early while Ship is null. UpdateSprites is the central step: it picks
 * each quad's sprite from a damage fraction and from operational and toggle state, while the
 * location, rotation, colour, speed and reset handlers push one shared value to every existing
 * quad.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Timing;
using System;

namespace Garvetix.Ships.Parts.Graphics
{
	/// <summary>
	/// The rules fix which layers exist: a quad field stays null when its layer entry in the rules
	/// is null, so every per-quad step below checks for null before touching it.
	/// </summary>
	class PartGraphics : OperationalChainablePartComponent
	{
		/// <summary>
		/// Sibling components resolved in OnAddedToPart3 from the rules; each stays null when its
		/// rule entry is unset, and is nulled again on removal.
		/// </summary>
		IPartComponentToggle? _doodadToggle;
		IPartComponentToggle? _animationToggle;
		IPartComponentValue? _animationSpeedFactor;
		IPartComponentTrigger? _resetAnimationTrigger;
		IPartComponentColor? _getColorFrom;

		/// <summary>
		/// Quads exist only between attach and detach, and only for layers the rules define; all
		/// are built with no sprite, and UpdateSprites assigns one.
		/// </summary>
		ManagedShipQuad? _floor;
		ManagedShipQuad? _operationalDoodad;
		ManagedShipQuad? _nonOperationalDoodad;
		ManagedShipQuad? _toggleOnDoodad;
		ManagedShipQuad? _toggleOffDoodad;
		ManagedShipQuad? _operationalLighting;
		ManagedShipQuad? _walls;
		ManagedShipQuad? _wallsStencil;
		ManagedShipQuad? _roof;
		ManagedShipQuad? _operationalRoofDoodad;
		ManagedShipQuad? _nonOperationalRoofDoodad;
		ManagedShipQuad? _operationalRoofLighting;


		public PartGraphicsRules Rules { get; }

		public PartGraphics(PartGraphicsRules rules) : base(rules)
		{
			Rules = rules;
		}

		/// <summary>
		/// Adds an expandable debug panel for each linked sibling component after the base panels.
		/// </summary>
		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_doodadToggle, "DoodadToggle");
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_animationToggle, "AnimationToggle");
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_animationSpeedFactor, "AnimationSpeedFactor");
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_resetAnimationTrigger, "ResetAnimationTrigger");
		}

		/// <summary>
		/// Each rule entry names a sibling component by its Value; the component is fetched and its
		/// change event hooked so the matching handler runs when it fires.
		/// </summary>
		protected override void OnAddedToPart3(Part part)
		{
			if (Rules.DoodadToggle != null)
			{
				_doodadToggle = part.GetComponent<IPartComponentToggle>(Rules.DoodadToggle.Value);
				_doodadToggle.ToggleChanged += OnDoodadToggleChanged;
			}
			if (Rules.AnimationToggle != null)
			{
				_animationToggle = part.GetComponent<IPartComponentToggle>(Rules.AnimationToggle.Value);
				// Toggling animation reuses the speed handler, because GetAnimSpeedFactor returns
				// 0 while this toggle is off and so the factor must be recomputed.
				_animationToggle.ToggleChanged += OnAnimationSpeedFactorChanged;
			}
			if (Rules.AnimationSpeedFactor != null)
			{
				_animationSpeedFactor = part.GetComponent<IPartComponentValue>(Rules.AnimationSpeedFactor.Value);
				_animationSpeedFactor.ValueChanged += OnAnimationSpeedFactorChanged;
			}
			if (Rules.ResetAnimationTrigger != null)
			{
				_resetAnimationTrigger = part.GetComponent<IPartComponentTrigger>(Rules.ResetAnimationTrigger.Value);
				_resetAnimationTrigger.Triggered += OnResetAnimation;
			}

			if (Rules.GetColorFrom != null)
			{
				_getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.Value);
				_getColorFrom.ColorChanged += OnColorChanged;
			}

			// Only one damage source is hooked, matching the one UpdateSprites reads; Rules is
			// get-only, so removal takes the same branch and unhooks the same event.
			if (Rules.UseConstructionProgressAsDamage)
				PartConstructionTracker.GetConstructionTracker(part).ColorChanged += OnConstructionColorChanged;
			else
				part.HealthChanged += OnPartHealthChanged;
		}

		/// <summary>
		/// Mirrors OnAddedToPart3 field by field and nulls each field, so a later add starts from
		/// scratch and cannot subscribe a handler twice.
		/// </summary>
		protected override void OnRemovedFromPart3(Part part)
		{
			if (_doodadToggle != null)
			{
				_doodadToggle.ToggleChanged -= OnDoodadToggleChanged;
				_doodadToggle = null;
			}
			if (_animationToggle != null)
			{
				_animationToggle.ToggleChanged -= OnAnimationSpeedFactorChanged;
				_animationToggle = null;
			}
			if (_animationSpeedFactor != null)
			{
				_animationSpeedFactor.ValueChanged -= OnAnimationSpeedFactorChanged;
				_animationSpeedFactor = null;
			}
			if (_resetAnimationTrigger != null)
			{
				_resetAnimationTrigger.Triggered -= OnResetAnimation;
				_resetAnimationTrigger = null;
			}

			if (_getColorFrom != null)
			{
				_getColorFrom.ColorChanged -= OnColorChanged;
				_getColorFrom = null;
			}

			// Branches on the same flag as the add step, so the event that was hooked is the one
			// unhooked.
			if (Rules.UseConstructionProgressAsDamage)
				PartConstructionTracker.GetConstructionTracker(part).ColorChanged -= OnConstructionColorChanged;
			else
				part.HealthChanged -= OnPartHealthChanged;
		}

		/// <summary>
		/// Quads must exist before UpdateSprites runs, since it only touches non-null quads and
		/// CreateQuads leaves every sprite unset.
		/// </summary>
		protected override void OnPartAttached()
		{
			CreateQuads();
			UpdateSprites();
		}

		/// <summary>
		/// Sprites are blanked while the references are still held; once the fields are nulled,
		/// later handler calls find nothing to update.
		/// </summary>
		protected override void OnPartDetaching()
		{
			ClearSprites();
			_floor = null;
			_operationalDoodad = null;
			_nonOperationalDoodad = null;
			_toggleOnDoodad = null;
			_toggleOffDoodad = null;
			_operationalLighting = null;
			_walls = null;
			_wallsStencil = null;
			_roof = null;
			_operationalRoofDoodad = null;
			_nonOperationalRoofDoodad = null;
			_operationalRoofLighting = null;
		}

		/// <summary>
		/// Recomputes one factor and hands it with the current clock to every existing quad.
		/// </summary>
		private void OnAnimationSpeedFactorChanged(object sender, EventArgs e)
		{
			if (Ship is null) return;
			float speedFactor = GetAnimSpeedFactor();

			// The clock is null when the part has no Sim; it is passed through unchanged.
			Clock? clock = Part.Sim?.Clock;

			_floor?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_operationalDoodad?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_nonOperationalDoodad?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_toggleOnDoodad?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_toggleOffDoodad?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_operationalLighting?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_walls?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_wallsStencil?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_roof?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_operationalRoofDoodad?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_nonOperationalRoofDoodad?.UpdateAnimationSpeedFactor(speedFactor, clock);
			_operationalRoofLighting?.UpdateAnimationSpeedFactor(speedFactor, clock);
		}

		/// <summary>
		/// Health changes alter Part.DamageFraction, which UpdateSprites uses to pick the sprite
		/// for each layer.
		/// </summary>
		private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
		{
			if (Ship is null) return;
			UpdateSprites();
		}

		private void OnConstructionColorChanged(object? sender, EventArgs e)
		{
			if (Ship is null) return;
			UpdateSprites();
		}

		private void OnDoodadToggleChanged(object? sender, EventArgs e)
		{
			if (Ship is null) return;
			UpdateSprites();
		}

		/// <summary>
		/// A change of operational status flips which of the operational and non-operational quads
		/// get a sprite and which are blanked.
		/// </summary>
		protected override void OnOperational()
		{
			if (Ship is null) return;
			UpdateSprites();
		}

		protected override void OnNonOperational()
		{
			if (Ship is null) return;
			UpdateSprites();
		}

		/// <summary>
		/// Every quad receives the same ship location; each layer's own offset was fixed when its
		/// quad was created.
		/// </summary>
		protected override void OnLocationChanged()
		{
			if (Ship is null) return;
			Vector2 location = ShipLocation;
			if (_floor is not null)
				_floor.Location = location;
			if (_operationalDoodad is not null)
				_operationalDoodad.Location = location;
			if (_nonOperationalDoodad is not null)
				_nonOperationalDoodad.Location = location;
			if (_toggleOnDoodad is not null)
				_toggleOnDoodad.Location = location;
			if (_toggleOffDoodad is not null)
				_toggleOffDoodad.Location = location;
			if (_operationalLighting is not null)
				_operationalLighting.Location = location;
			if (_walls is not null)
				_walls.Location = location;
			if (_wallsStencil is not null)
				_wallsStencil.Location = location;
			if (_roof is not null)
				_roof.Location = location;
			if (_operationalRoofDoodad is not null)
				_operationalRoofDoodad.Location = location;
			if (_nonOperationalRoofDoodad is not null)
				_nonOperationalRoofDoodad.Location = location;
			if (_operationalRoofLighting is not null)
				_operationalRoofLighting.Location = location;
		}

		/// <summary>
		/// ShipAngle is cast once to Direction and the same rotation applied to all quads.
		/// </summary>
		protected override void OnRotationChanged()
		{
			if (Ship is null) return;
			Direction rotation = (Direction)ShipAngle;
			if (_floor is not null)
				_floor.Rotation = rotation;
			if (_operationalDoodad is not null)
				_operationalDoodad.Rotation = rotation;
			if (_nonOperationalDoodad is not null)
				_nonOperationalDoodad.Rotation = rotation;
			if (_toggleOnDoodad is not null)
				_toggleOnDoodad.Rotation = rotation;
			if (_toggleOffDoodad is not null)
				_toggleOffDoodad.Rotation = rotation;
			if (_operationalLighting is not null)
				_operationalLighting.Rotation = rotation;
			if (_walls is not null)
				_walls.Rotation = rotation;
			if (_wallsStencil is not null)
				_wallsStencil.Rotation = rotation;
			if (_roof is not null)
				_roof.Rotation = rotation;
			if (_operationalRoofDoodad is not null)
				_operationalRoofDoodad.Rotation = rotation;
			if (_nonOperationalRoofDoodad is not null)
				_nonOperationalRoofDoodad.Rotation = rotation;
			if (_operationalRoofLighting is not null)
				_operationalRoofLighting.Rotation = rotation;
		}

		/// <summary>
		/// Only hooked when Rules.GetColorFrom is set, so _getColorFrom is non-null here; after the
		/// Ship guard the colour always comes from that component and is applied to every quad.
		/// </summary>
		protected void OnColorChanged(object? sender, EventArgs e)
		{
			if (Ship is null) return;
			Color color = Ship is not null ? _getColorFrom!.Color : Color.White;
			if (_floor is not null)
				_floor.Color = color;
			if (_operationalDoodad is not null)
				_operationalDoodad.Color = color;
			if (_nonOperationalDoodad is not null)
				_nonOperationalDoodad.Color = color;
			if (_toggleOnDoodad is not null)
				_toggleOnDoodad.Color = color;
			if (_toggleOffDoodad is not null)
				_toggleOffDoodad.Color = color;
			if (_operationalLighting is not null)
				_operationalLighting.Color = color;
			if (_walls is not null)
				_walls.Color = color;
			if (_wallsStencil is not null)
				_wallsStencil.Color = color;
			if (_roof is not null)
				_roof.Color = color;
			if (_operationalRoofDoodad is not null)
				_operationalRoofDoodad.Color = color;
			if (_nonOperationalRoofDoodad is not null)
				_nonOperationalRoofDoodad.Color = color;
			if (_operationalRoofLighting is not null)
				_operationalRoofLighting.Color = color;
		}

		/// <summary>
		/// Blanks each existing quad's sprite without dropping the quad.
		/// </summary>
		private void ClearSprites()
		{
			if (_floor is not null)
				_floor.Sprite = null;
			if (_operationalDoodad is not null)
				_operationalDoodad.Sprite = null;
			if (_nonOperationalDoodad is not null)
				_nonOperationalDoodad.Sprite = null;
			if (_toggleOnDoodad is not null)
				_toggleOnDoodad.Sprite = null;
			if (_toggleOffDoodad is not null)
				_toggleOffDoodad.Sprite = null;
			if (_operationalLighting is not null)
				_operationalLighting.Sprite = null;
			if (_walls is not null)
				_walls.Sprite = null;
			if (_wallsStencil is not null)
				_wallsStencil.Sprite = null;
			if (_roof is not null)
				_roof.Sprite = null;
			if (_operationalRoofDoodad is not null)
				_operationalRoofDoodad.Sprite = null;
			if (_nonOperationalRoofDoodad is not null)
				_nonOperationalRoofDoodad.Sprite = null;
			if (_operationalRoofLighting is not null)
				_operationalRoofLighting.Sprite = null;
		}

		/// <summary>
		/// Needs an attached ship (Ship is dereferenced with !), and reads location, rotation,
		/// flip, scale, colour, speed and clock once so every quad starts from the same values.
		/// </summary>
		private void CreateQuads()
		{
			Vector2 location = ShipLocation;
			Direction rotation = (Direction)ShipAngle;
			bool flipped = Part.FlipX;
			float scale = Ship!.WorldUniformScale;
			// With no colour source the quads start white, and no later event changes that.
			Color color = _getColorFrom?.Color ?? Color.White;
			float speedFactor = GetAnimSpeedFactor();
			Clock? clock = Part.Sim?.Clock;

			// The random UV rotation is computed on first use and cached, so every layer with
			// RandomUVRotation in one part gets the same quarter turn. Example: a cell hash of -7
			// gives -7 % 4 = -3 in C#, and Abs makes it 3; results stay in 0..3.
			int? randomRot = null;
			int _GetRandomRot()
			{
				return randomRot ?? (randomRot = Mathx.Abs(GetShipCellHash(Part.Location) % 4)).Value;
			}

			// Arguments: the renderer's quad list for the layer, no sprite, UV rotation (0 unless
			// random), flip, location, the layer's offset, rotation, scale, colour, the inflate
			// from the ship's render layer rules, speed factor and clock.
			if (Rules.Floor is not null)
			{
				_floor = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.Floor.Layer),
					null,
					Rules.Floor.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.Floor.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.Floor.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.OperationalDoodad is not null)
			{
				// Don't set a sprite because PartGraphics also inherits operational logic, and will update the sprites when the operational status changes.
				_operationalDoodad = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.OperationalDoodad.Layer),
					null,
					Rules.OperationalDoodad.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.OperationalDoodad.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.OperationalDoodad.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.NonOperationalDoodad is not null)
			{
				// Don't set a sprite because PartGraphics also inherits operational logic, and will update the sprites when the operational status changes.
				_nonOperationalDoodad = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.NonOperationalDoodad.Layer),
					null,
					Rules.NonOperationalDoodad.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.NonOperationalDoodad.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.NonOperationalDoodad.Layer].Inflate,
					speedFactor, clock);
			}
			// The toggle pair starts blank as well; UpdateSprites shows at most one of them,
			// depending on the toggle state.
			if (Rules.ToggleOnDoodad is not null)
			{
				_toggleOnDoodad = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.ToggleOnDoodad.Layer),
					null,
					Rules.ToggleOnDoodad.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.ToggleOnDoodad.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.ToggleOnDoodad.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.ToggleOffDoodad is not null)
			{
				_toggleOffDoodad = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.ToggleOffDoodad.Layer),
					null,
					Rules.ToggleOffDoodad.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.ToggleOffDoodad.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.ToggleOffDoodad.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.OperationalLighting is not null)
			{
				// Don't set a sprite because PartGraphics also inherits operational logic, and will update the sprites when the operational status changes.
				_operationalLighting = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.OperationalLighting.Layer),
					null,
					Rules.OperationalLighting.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.OperationalLighting.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.OperationalLighting.Layer].Inflate,
					speedFactor, clock);
			}
			// Walls, stencil and roof follow the same pattern and, like the floor, always get a
			// sprite in UpdateSprites.
			if (Rules.Walls is not null)
			{
				_walls = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.Walls.Layer),
					null,
					Rules.Walls.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.Walls.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.Walls.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.WallsStencil is not null)
			{
				_wallsStencil = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.WallsStencil.Layer),
					null,
					Rules.WallsStencil.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.WallsStencil.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.WallsStencil.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.Roof is not null)
			{
				_roof = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.Roof.Layer),
					null,
					Rules.Roof.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.Roof.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.Roof.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.OperationalRoofDoodad is not null)
			{
				// Don't set a sprite because PartGraphics also inherits operational logic, and will update the sprites when the operational status changes.
				_operationalRoofDoodad = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.OperationalRoofDoodad.Layer),
					null,
					Rules.OperationalRoofDoodad.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.OperationalRoofDoodad.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.OperationalRoofDoodad.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.NonOperationalRoofDoodad is not null)
			{
				// Don't set a sprite because PartGraphics also inherits operational logic, and will update the sprites when the operational status changes.
				_nonOperationalRoofDoodad = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.NonOperationalRoofDoodad.Layer),
					null,
					Rules.NonOperationalRoofDoodad.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.NonOperationalRoofDoodad.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.NonOperationalRoofDoodad.Layer].Inflate,
					speedFactor, clock);
			}
			if (Rules.OperationalRoofLighting is not null)
			{
				// Don't set a sprite because PartGraphics also inherits operational logic, and will update the sprites when the operational status changes.
				_operationalRoofLighting = new ManagedShipQuad(
					Ship.Renderer.GetLayerQuads(Rules.OperationalRoofLighting.Layer),
					null,
					Rules.OperationalRoofLighting.RandomUVRotation ? _GetRandomRot() : 0,
					flipped,
					location,
					Rules.OperationalRoofLighting.Offset,
					rotation,
					scale,
					color,
					Ship.Rules.RenderLayers[Rules.OperationalRoofLighting.Layer].Inflate,
					speedFactor, clock);
			}
		}

		/// <summary>
		/// Chooses each quad's sprite from the rules for the current damage fraction and shows or
		/// blanks the state-dependent layers. Floor, walls, stencil and roof always get a sprite;
		/// operational layers only while operational; non-operational layers only while not.
		/// </summary>
		private void UpdateSprites()
		{
			// With construction progress as damage, the red channel of the tracker's colour stands
			// in for the damage fraction; otherwise the part's own DamageFraction is used.
			float damageFraction = Rules.UseConstructionProgressAsDamage ? PartConstructionTracker.GetConstructionTracker(Part).Color.R : Part.DamageFraction;
			Clock? clock = Part.Sim?.Clock;
			_floor?.SetSprite(Rules.Floor!.GetAtlasSpriteForDamage(damageFraction), clock);
			if (_operationalDoodad is not null)
			{
				if (IsOperational)
					_operationalDoodad.SetSprite(Rules.OperationalDoodad!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_operationalDoodad.Sprite = null;
			}
			if (_nonOperationalDoodad is not null)
			{
				if (!IsOperational)
					_nonOperationalDoodad.SetSprite(Rules.NonOperationalDoodad!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_nonOperationalDoodad.Sprite = null;
			}
			if (_toggleOnDoodad is not null)
			{
				// A toggle doodad layer needs Rules.DoodadToggle set, as the toggle is
				// dereferenced without a check. Example: toggle on, part not operational and
				// ShowToggledDoodadsWhenNotOperational false, so both toggle quads are blanked.
				if (_doodadToggle!.IsToggleOn && (Rules.ShowToggledDoodadsWhenNotOperational || IsOperational))
					_toggleOnDoodad.SetSprite(Rules.ToggleOnDoodad!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_toggleOnDoodad.Sprite = null;
			}
			if (_toggleOffDoodad is not null)
			{
				// Same test with the toggle inverted, so at most one of the two toggle quads has a
				// sprite at a time.
				if (!_doodadToggle!.IsToggleOn && (Rules.ShowToggledDoodadsWhenNotOperational || IsOperational))
					_toggleOffDoodad.SetSprite(Rules.ToggleOffDoodad!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_toggleOffDoodad.Sprite = null;
			}
			if (_operationalLighting is not null)
			{
				if (IsOperational)
					_operationalLighting.SetSprite(Rules.OperationalLighting!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_operationalLighting.Sprite = null;
			}

			_walls?.SetSprite(Rules.Walls!.GetAtlasSpriteForDamage(damageFraction), clock);
			_wallsStencil?.SetSprite(Rules.WallsStencil!.GetAtlasSpriteForDamage(damageFraction), clock);
			_roof?.SetSprite(Rules.Roof!.GetAtlasSpriteForDamage(damageFraction), clock);
			if (_operationalRoofDoodad is not null)
			{
				if (IsOperational)
					_operationalRoofDoodad.SetSprite(Rules.OperationalRoofDoodad!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_operationalRoofDoodad.Sprite = null;
			}
			if (_nonOperationalRoofDoodad is not null)
			{
				if (!IsOperational)
					_nonOperationalRoofDoodad.SetSprite(Rules.NonOperationalRoofDoodad!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_nonOperationalRoofDoodad.Sprite = null;
			}
			if (_operationalRoofLighting is not null)
			{
				if (IsOperational)
					_operationalRoofLighting.SetSprite(Rules.OperationalRoofLighting!.GetAtlasSpriteForDamage(damageFraction), clock);
				else
					_operationalRoofLighting.Sprite = null;
			}
		}

		/// <summary>
		/// Restarts every quad's animation at the simulation's current time; without a Sim there is
		/// no clock to read, so it does nothing.
		/// </summary>
		private void OnResetAnimation(object? sender, EventArgs e)
		{
			var sim = Part?.Sim;
			if (sim is null) return;
			Halfling.Timing.Time now = sim.Clock.Time;

			if (_floor != null)
				_floor.AnimationStartTime = now;
			if (_operationalDoodad != null)
				_operationalDoodad.AnimationStartTime = now;
			if (_nonOperationalDoodad != null)
				_nonOperationalDoodad.AnimationStartTime = now;
			if (_toggleOnDoodad != null)
				_toggleOnDoodad.AnimationStartTime = now;
			if (_toggleOffDoodad != null)
				_toggleOffDoodad.AnimationStartTime = now;
			if (_operationalLighting != null)
				_operationalLighting.AnimationStartTime = now;
			if (_walls != null)
				_walls.AnimationStartTime = now;
			if (_wallsStencil != null)
				_wallsStencil.AnimationStartTime = now;
			if (_roof != null)
				_roof.AnimationStartTime = now;
			if (_operationalRoofDoodad != null)
				_operationalRoofDoodad.AnimationStartTime = now;
			if (_nonOperationalRoofDoodad != null)
				_nonOperationalRoofDoodad.AnimationStartTime = now;
			if (_operationalRoofLighting != null)
				_operationalRoofLighting.AnimationStartTime = now;
		}

		/// <summary>
		/// Example values: toggle present and off gives 0; no toggle and no value component gives
		/// 1; toggle on with value 2 gives 2, before the final mapping.
		/// </summary>
		private float GetAnimSpeedFactor()
		{
			float rawFactor = _animationToggle is null || _animationToggle.IsToggleOn ? _animationSpeedFactor?.Value ?? 1 : 0;
			// Magnitudes below 0.0001 snap to exactly 0, so tiny leftover values count as stopped.
			if (Mathx.Abs(rawFactor) < 0.0001) rawFactor = 0;
			// The raw factor is combined with Rules.AnimationSpeedFactorRenormalize in an
			// unclamped lerp to give the factor handed to the quads.
			return Mathx.UnclampedLerp(Rules.AnimationSpeedFactorRenormalize, rawFactor);
		}
	}
}
