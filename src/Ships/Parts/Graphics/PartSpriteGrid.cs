/*
 * Draws one sprite per cell of a part, using the same selection scheme as the single-sprite
 * version but giving each cell its own random variant and animation start time. Quads are created
 * for the whole grid when the part becomes operational and are disposed when it stops. Damage,
 * construction, color, movement and animation-reset events rewrite the data of every live quad.
 * The grid's size comes from the rules and is fixed at construction.
 */
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling;
using Halfling.Graphics;
using Halfling.Performance;
using System;

namespace Garvetix.Ships.Parts.Graphics;

internal partial class PartSpriteGrid : OperationalChainablePartComponent
{
	/// <summary>
	/// Per-cell state: the cell's quad, null while not operational, and the clock time at which its
	/// animation started.
	/// </summary>
	private struct SpriteInfo
	{
		public ManagedAtlasQuad Quad;
		public float AnimStartTime;
	}

	private readonly Fast2DArray<SpriteInfo> _grid;
	private IPartComponentTrigger _resetAnimationTrigger;
	private IPartComponentColor _getColorFrom;

	public PartSpriteGridRules Rules { get; }

	public PartSpriteGrid(PartSpriteGridRules rules)
		: base(rules)
	{
		Rules = rules;
		IntVector2 gridSize = rules.GridSize;
		_grid = new Fast2DArray<SpriteInfo>(gridSize.X, gridSize.Y);
	}

	protected sealed override void OnAddedToPart3(Part part)
	{
		if (Rules.ResetAnimationTrigger is not null)
		{
			_resetAnimationTrigger = part.GetComponent<IPartComponentTrigger>(Rules.ResetAnimationTrigger.GetValueOrDefault());
			_resetAnimationTrigger.Triggered += OnResetAnimation;
		}
		if (Rules.GetColorFrom is not null)
		{
			_getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.GetValueOrDefault());
			_getColorFrom.ColorChanged += OnColorChanged;
		}
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		if (_resetAnimationTrigger is not null)
		{
			_resetAnimationTrigger.Triggered -= OnResetAnimation;
			_resetAnimationTrigger = null;
		}
		if (_getColorFrom is not null)
		{
			_getColorFrom.ColorChanged -= OnColorChanged;
			_getColorFrom = null;
		}
	}

	protected sealed override void OnOperational()
	{
		// The color source is read once per pass and shared by all cells; white is used when no
		// source is configured.
		Color color = _getColorFrom?.Color ?? Color.White;
		for (int y = 0; y < _grid.Height; ++y)
		{
			for (int x = 0; x < _grid.Width; ++x)
			{
				// A ref is needed because SpriteInfo is a struct: assigning through a copy would
				// leave the grid's element unchanged.
				ref SpriteInfo spriteInfo = ref _grid[x, y];
				// Hashing by cell coordinates lets neighbouring cells pick different random
				// variants; Abs turns a negative remainder such as -1 into a valid index.
				int uniqueValue = GetRulesCellHash(x, y);
				int randomIndex = Mathx.Abs(uniqueValue % Rules.RandomDamageLevelSprites.Length);
				float damageFraction =
					Rules.UseConstructionProgressAsDamage
						? (1 - PartConstructionTracker.GetConstructionTracker(Part).Color.R)
						: Part.DamageFraction;
				AtlasSprite sprite = Rules.GetAtlasSpriteForDamage(randomIndex, damageFraction);
				spriteInfo.AnimStartTime = (float)sprite.GetAnimationStartTime(Part.Sim?.Clock);
				spriteInfo.Quad = Ship.Renderer.GetLayerQuads(Rules.Layer).CreateQuad(MakeQuad(sprite, in spriteInfo, x, y, uniqueValue, color), sprite.SubLayerIndex);
			}
		}
		if (Rules.HasDamageLevels)
		{
			if (Rules.UseConstructionProgressAsDamage)
			{
				PartConstructionTracker.GetConstructionTracker(Part).ColorChanged += OnConstructionColorChanged;
			}
			else
			{
				Part.HealthChanged += OnHealthChanged;
			}
		}
	}

	protected sealed override void OnNonOperational()
	{
		if (Rules.HasDamageLevels)
		{
			if (Rules.UseConstructionProgressAsDamage)
			{
				PartConstructionTracker.GetConstructionTracker(Part).ColorChanged -= OnConstructionColorChanged;
			}
			else
			{
				Part.HealthChanged -= OnHealthChanged;
			}
		}
		for (int y = 0; y < _grid.Height; ++y)
		{
			for (int x = 0; x < _grid.Width; ++x)
			{
				ref SpriteInfo spriteInfo = ref _grid[x, y];
				if (spriteInfo.Quad is not null)
				{
					spriteInfo.Quad.Dispose();
					spriteInfo.Quad = null;
				}
			}
		}
	}

	protected override void OnLocationChanged()
	{
		RefreshQuads();
	}

	protected override void OnRotationChanged()
	{
		RefreshQuads();
	}

	private void OnColorChanged(object sender, EventArgs e)
	{
		RefreshQuads();
	}

	private void OnResetAnimation(object sender, EventArgs e)
	{
		if (Part is null)
		{
			return;
		}
		for (int y = 0; y < _grid.Height; ++y)
		{
			for (int x = 0; x < _grid.Width; ++x)
			{
				ref SpriteInfo spriteInfo = ref _grid[x, y];
				// Every cell restarts from the same current clock time, so a reset brings all
				// cells back into step.
				spriteInfo.AnimStartTime = (float)Part.Sim.Clock.Time;
			}
		}
		RefreshQuads();
	}

	private void OnHealthChanged(Part part, int oldHealth, int newHealth)
	{
		RefreshQuads();
	}

	private void OnConstructionColorChanged(object sender, EventArgs e)
	{
		RefreshQuads();
	}

	private void RefreshQuads()
	{
		Color color = _getColorFrom?.Color ?? Color.White;
		for (int y = 0; y < _grid.Height; ++y)
		{
			for (int x = 0; x < _grid.Width; ++x)
			{
				ref SpriteInfo spriteInfo = ref _grid[x, y];
				// Cells without a quad, as when the component is not operational, are skipped.
				if (spriteInfo.Quad is not null)
				{
					int uniqueValue = GetRulesCellHash(x, y);
					int randomIndex = Mathx.Abs(uniqueValue % Rules.RandomDamageLevelSprites.Length);
					float damageFraction =
						Rules.UseConstructionProgressAsDamage
							? (1 - PartConstructionTracker.GetConstructionTracker(Part).Color.R)
							: Part.DamageFraction;
					AtlasSprite sprite = Rules.GetAtlasSpriteForDamage(randomIndex, damageFraction);
					spriteInfo.Quad.Data = MakeQuad(sprite, in spriteInfo, x, y, uniqueValue, color);
				}
			}
		}
	}
}
