/*
 * Draws a multi-cell part as a grid of blend sprites, one quad per cell, each picked by its cell's
 * situation code and by the part's damage. Quads exist only while the component is operational:
 * they are created and a geometry refresh is registered in OnOperational, and both are undone in
 * OnNonOperational. Health or construction changes re-pick every sprite. Location, rotation and
 * colour changes update the existing quads in place. An adjacent part being added or removed
 * queues a geometry refresh.
 */
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;


namespace Garvetix.Ships.Parts.Graphics
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "BlendSpriteGrid")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartBlendSpriteGridRules : PartBlendSpriteRules
	{
		/// <summary>
		/// Not read from the data: one sprite for each cell of the part.
		/// </summary>
		public IntVector2 GridSize;

		public PartBlendSpriteGridRules()
		{
			GridSize = PartRules.Size;
		}

		[Serialize(Optional = true)]
		public Vector2 GridSpacing;

		public override PartComponent CreateComponent() => new PartBlendSpriteGrid(this);
	}

	partial class PartBlendSpriteGrid : OperationalChainablePartComponent, IGeometryRefreshable
	{
		struct SpriteInfo
		{
			public ManagedShipQuad Quad;
			public byte SitCode;
		}
		/// <summary>
		/// Indexed [x, y], with width GridSize.X and height GridSize.Y; a Quad is null while the
		/// component is not operational.
		/// </summary>
		readonly Fast2DArray<SpriteInfo> _grid;

		public PartBlendSpriteGrid(PartBlendSpriteGridRules rules) : base(rules)
		{
			Rules = rules;
			IntVector2 gridSize = rules.GridSize;
			_grid = new Fast2DArray<SpriteInfo>(gridSize.X, gridSize.Y);
		}

		public PartBlendSpriteGridRules Rules { get; }
		IPartComponentColor? _getColorFrom;

		protected sealed override void OnAddedToPart3(Part part)
		{
			// A neighbour changing can alter this part's blend codes, so both events queue a
			// geometry refresh of this component.
			part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
			part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
			if (Rules.GetColorFrom is { } getColorFrom)
			{
				// Kept so that the handler can be unsubscribed from the same component when the
				// part is removed.
				_getColorFrom = part.GetComponent<IPartComponentColor>(getColorFrom);
				_getColorFrom.ColorChanged += OnColorChanged;
			}
		}
		protected sealed override void OnRemovedFromPart3(Part part)
		{
			part.AdjacentPartAdded -= OnAdjacentPartAddedOrRemoved;
			part.AdjacentPartRemoved -= OnAdjacentPartAddedOrRemoved;

			if (_getColorFrom is not null)
			{
				_getColorFrom.ColorChanged -= OnColorChanged;
				_getColorFrom = null;
			}
		}

		protected override void OnOperational()
		{
			// The same flag picks the damage source in OnNonOperational, so each subscription is
			// removed from the event it was added to.
			if (Rules.UseConstructionProgressAsDamage)
				PartConstructionTracker.GetConstructionTracker(Part).ColorChanged += OnConstructionColorChanged;
			else
				Part.HealthChanged += OnPartHealthChanged;

			// Quads must exist before sprites can be set on them through UpdateSprites.
			CreateQuads();
			Ship.Renderer.RegisterGeometryRefresh(this);
		}
		protected override void OnNonOperational()
		{
			// Teardown runs in the reverse order of OnOperational.
			Ship.Renderer.UnregisterGeometryRefresh(this);
			ClearQuads();

			if (Rules.UseConstructionProgressAsDamage)
				PartConstructionTracker.GetConstructionTracker(Part).ColorChanged -= OnConstructionColorChanged;
			else
				Part.HealthChanged -= OnPartHealthChanged;
		}

		void OnPartHealthChanged(Part part, int oldHealth, int newHealth) => UpdateSprites();

		void OnConstructionColorChanged(object? sender, EventArgs e) => UpdateSprites();

		protected override void OnLocationChanged()
		{
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref SpriteInfo s = ref _grid[x, y];
					if (s.Quad is not null)
					{
						s.Quad.Location = GetSpriteLocation(x, y);
					}
				}
			}
		}

		protected override void OnRotationChanged()
		{
			Direction angle = (Direction)ShipAngle;
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref SpriteInfo s = ref _grid[x, y];
					if (s.Quad is not null)
					{
						s.Quad.Rotation = angle;
					}
				}
			}
		}

		void OnColorChanged(object? sender, EventArgs e)
		{
			// Falls back to white when no GetColorFrom component is configured.
			Color color = _getColorFrom?.Color ?? Color.White;
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref SpriteInfo s = ref _grid[x, y];
					if (s.Quad is not null)
					{
						s.Quad.Color = color;
					}
				}
			}
		}

		void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart) => Ship.Renderer.RegisterGeometryRefresh(this);

		void CreateQuads()
		{
			Color color = _getColorFrom?.Color ?? Color.White;
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref SpriteInfo s = ref _grid[x, y];
					// Each cell gets a quad at its own location with the ship's current angle,
					// scale and colour; sprites are chosen later in UpdateSprites.
					s.Quad = new ManagedShipQuad(Ship.Renderer.GetLayerQuads(Rules.Layer), null, 0, false,
						GetSpriteLocation(x, y), Vector2.Zero, (Direction)ShipAngle, Ship.WorldUniformScale,
						color, Ship.Rules.RenderLayers[Rules.Layer].Inflate, 1.0f,
						Part.Sim?.Clock);
				}
			}
		}
		void ClearQuads()
		{
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref SpriteInfo s = ref _grid[x, y];
					if (s.Quad is not null)
					{
						// Clears the quad's sprite before the reference is dropped.
						s.Quad.Sprite = null;
						s.Quad = null;
					}
				}
			}
		}

		void UpdateSprites()
		{
			Color color = _getColorFrom?.Color ?? Color.White;
			for (int y = 0; y < _grid.Height; y++)
			{
				for (int x = 0; x < _grid.Width; x++)
				{
					ref SpriteInfo s = ref _grid[x, y];
					if (s.Quad is not null)
					{
						UnambiguousBlendSprite unambiguousSprite = Rules.GetUnambiguousSprite(s.SitCode);
						// Picks a random variant per cell from its hash: a hash of -7 with 3
						// variants gives -7 % 3 = -1 and an index of 1. With no variant array, the
						// index is always 0.
						int i = Mathx.Abs(GetRulesCellHash(x, y) % (unambiguousSprite.RandomDamageLevelSprites?.Length ?? 1));
						// When construction progress is used as damage, the construction tracker
						// colour's red channel stands in for the damage fraction.
						float damageLevel = Rules.UseConstructionProgressAsDamage
							? PartConstructionTracker.GetConstructionTracker(Part).Color.R
							: Part.DamageFraction;
						s.Quad.SetSprite(unambiguousSprite.GetAtlasSpriteForDamage(i, damageLevel), Part.Sim?.Clock);
						s.Quad.Color = color;
					}
				}
			}
		}
	}
}
