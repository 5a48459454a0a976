/*
 * Tracks which square sectors of a fixed grid around the world origin the player has seen, and
 * draws a darkening overlay over the rest. The constructor sizes the grid from the exploration
 * rules and, for a new game, marks the sectors that touch the unexplored circle as dark. A load
 * instead fills the grid through ReadContentFrom, which then rebuilds the overlay texture from it.
 * Each fixed update clears the sectors touched by team 0 sight circles, starting a short alpha
 * fade for each one, and records breadcrumb points for the local player's ships. Draw reads the
 * texture alpha and the trails, while IsExplored answers from the grid flags.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Text;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using IntColor = Halfling.Graphics.IntColor;
using Halfling.Gui;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	class ExplorationManager : CareerSimComponent, IGenericContentDeserializable
	{
		/// <summary>
		/// The fixed-update bucket: after the ships, the stasis and the wanted manager, so the sight
		/// circles read are those of this tick.
		/// </summary>
		const int UpdateFreqHz = FixedUpdateBuckets.Wanted + 1;

		/// <summary>
		/// Side length of one square sector in world units; sector index i covers world X from
		/// i*_sectorSize up to (i+1)*_sectorSize, and index j does the same for Y.
		/// </summary>
		readonly float _sectorSize;
		/// <summary>
		/// Lowest and highest sector index on each axis, inclusive; a grid index is the sector
		/// index minus _minSector.
		/// </summary>
		readonly int _minSector;
		readonly int _maxSector;

		/// <summary>
		/// One flag per sector, indexed [local I, local J]; true means explored. It is saved with
		/// the game and fed to the integrity hash.
		/// </summary>
		[Serialize] Fast2DArray<bool> _exploredSectors;

		/// <summary>
		/// One texel per sector, white with alpha 255 for dark and 0 for explored; Draw stretches
		/// it over the whole grid, so bilinear sampling softens the sector edges.
		/// </summary>
		readonly Halfling.Graphics.Texture _unexploredTex;

		// These are used for showing mouse tooltips when hovering over unexplored areas, so players can tell that it's just empty space.
		ToolTipSource _toolTip1, _toolTip2;

		IntVector2 _toolTipMouseLoc;

		public ExplorationManager(SimRoot sim)
			: base(sim)
		{
			FixedUpdateBucket = UpdateFreqHz;
			RenderBucket = Renderable.BucketizeHi(0);
			InputBucket = InputHandler.BucketizeHigh(0);

			float unexploredRadius = Rules.Exploration.UnexploredRadius;
			_sectorSize = Rules.Exploration.SectorSize;
			// Example: radius 1000 and sector size 300 give _minSector floor(-3.33) = -4 and
			// _maxSector floor(3.33) = 3, so w is 8 and the grid covers -1200 to 1200 on each
			// axis.
			_minSector = (int)Mathx.Floor(-unexploredRadius / _sectorSize);
			_maxSector = (int)Mathx.Floor(unexploredRadius / _sectorSize);
			int w = _maxSector - _minSector + 1;
			_exploredSectors = new(w, w);

			_unexploredTex = App.Graphics.Textures.Create(new IntVector2(w, w), mipLevelCount: 1, Halfling.Graphics.TextureSampleMode.Bilinear, Halfling.Graphics.TextureUVMode.ClampToEdge, Halfling.Graphics.TextureUVMode.ClampToEdge, Halfling.Graphics.PerformanceMode.Dynamic);

			// If loading a saved game, we don't need to set up all these initial sector data. They'll come from the save file.
			if (SerialState.CurrentOperation == null)
			{
				Circle exploredCircle = new(Vector2.Zero, unexploredRadius);

				for (int i = _minSector; i <= _maxSector; i++)
				{
					int localI = i - _minSector;
					for (int j = _minSector; j <= _maxSector; j++)
					{
						int localJ = j - _minSector;
						Rect sectorRect = new(i * _sectorSize, j * _sectorSize, _sectorSize, _sectorSize);
						// Sectors touching the circle of UnexploredRadius start dark; only sectors
						// lying wholly outside it, toward the grid corners, start explored.
						bool exploredSector = !exploredCircle.IntersectsWith(sectorRect);

						_exploredSectors[localI, localJ] = exploredSector;
						byte a = exploredSector ? (byte)0x00 : (byte)0xFF;
						_unexploredTex[localI, localJ, 0] = new IntColor(0xff, 0xff, 0xff, a);
					}
				}
			}

			_toolTip1 = new ToolTipSource(sim);
			_toolTip2 = new ToolTipSource(sim);
		}

		public void Dispose()
		{
			_unexploredTex.Dispose();
		}

		/// <summary>
		/// Recent positions per ship ID, oldest first, capped at BreadcrumbPoints entries; read
		/// from a save when present and otherwise left empty.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		readonly Dictionary<ObjectID, List<Vector2>> _breadcrumbTrails = new();

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			// Feeds every sector flag in row order, so two simulations hash alike only if their
			// explored grids match; the texture and the trails are not included.
			for (int i = 0; i < _exploredSectors.Width; i++)
				for (int j = 0; j < _exploredSectors.Height; j++)
					_exploredSectors[i, j].GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Whether any sector under the view is still dark, or still fading from dark; only then is
		/// the unexplored overlay drawn.
		/// </summary>
		public bool IsUnexplored(RotRect viewRect)
		{
			Rect bounds = viewRect.BoundingRect;
			// View bounds are clamped to the grid, so a view lying wholly outside it still tests
			// the nearest edge sectors; with sectors -4..3, a left edge in sector -9 starts the
			// scan at local index 0.
			int minI = Mathx.Clamp((int)Mathx.Floor(bounds.Left / _sectorSize), _minSector, _maxSector) - _minSector;
			int maxI = Mathx.Clamp((int)Mathx.Floor(bounds.Right / _sectorSize), _minSector, _maxSector) - _minSector;
			int minJ = Mathx.Clamp((int)Mathx.Floor(bounds.Top / _sectorSize), _minSector, _maxSector) - _minSector;
			int maxJ = Mathx.Clamp((int)Mathx.Floor(bounds.Bottom / _sectorSize), _minSector, _maxSector) - _minSector;
			for (int i = minI; i <= maxI; i++)
				for (int j = minJ; j <= maxJ; j++)
					if (_unexploredTex[i, j, 0].A > 0)
						return true;
			return false;
		}

		public bool IsExplored(Vector2 worldPoint)
		{
			// With exploration disabled every point counts as explored, and a point outside the
			// grid on either axis counts as explored too.
			if (GameMode.DisableExploration.Confirmed)
				return true;

			int i = (int)Mathx.Floor(worldPoint.X / _sectorSize);
			if (i < _minSector || i > _maxSector)
				return true;

			int j = (int)Mathx.Floor(worldPoint.Y / _sectorSize);
			if (j < _minSector || j > _maxSector)
				return true;

			int localI = i - _minSector;
			int localJ = j - _minSector;
			return _exploredSectors[localI, localJ];
		}

		#region Save/Load

		void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			// The reflective read fills in the saved flags; the texture, which the constructor
			// leaves unset during a load, is then written from them.
			reader.ReflectiveRead(this);

			int w = _maxSector - _minSector + 1;
			// A saved grid of another size, as after a change to the exploration rules, is
			// replaced by a new grid of the current size rather than indexed out of range.
			if (_exploredSectors.Width != w || _exploredSectors.Height != w)
				_exploredSectors = new(w, w);

			for (int i = 0; i < _exploredSectors.Width; i++)
			{
				for (int j = 0; j < _exploredSectors.Height; j++)
				{
					// Same alpha mapping as the constructor and with no fade, so loaded sectors
					// appear in their final state at once.
					byte a = _exploredSectors[i, j] ? (byte)0 : (byte)0xff;
					_unexploredTex[i, j, 0] = new IntColor(0xff, 0xff, 0xff, a);
				}
			}
		}

		#endregion

		#region Update

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			UpdateExploredSectors();
			UpdateBreadcrumbTrails();
		}

		void UpdateExploredSectors()
		{
			// Go through the ship sight circles and update the explored sectors.
			// (Note that we explore even at high time dilation; it wouldn't be impossible to move a ship
			// into unexplored areas at max dilation, and that ship could always be treated as high detail.)
			foreach (SightCircle sightCircle in Sim.Ships.GetRadarCirclesForTeam(0, true))
			{
				// The circle's bounding box, clamped to the grid, limits which sectors are tested;
				// the exact circle test below then drops the corner sectors the circle misses.
				Rect circleBB = sightCircle.Circle.BoundingRect;
				int clampMinI = Mathx.Clamp((int)Mathx.Floor(circleBB.Left / _sectorSize), _minSector, _maxSector);
				int clampMaxI = Mathx.Clamp((int)Mathx.Floor(circleBB.Right / _sectorSize), _minSector, _maxSector);
				int clampMinJ = Mathx.Clamp((int)Mathx.Floor(circleBB.Top / _sectorSize), _minSector, _maxSector);
				int clampMaxJ = Mathx.Clamp((int)Mathx.Floor(circleBB.Bottom / _sectorSize), _minSector, _maxSector);

				for (int i = clampMinI; i <= clampMaxI; i++)
				{
					int localI = i - _minSector;
					for (int j = clampMinJ; j <= clampMaxJ; j++)
					{
						int localJ = j - _minSector;
						// Already explored sectors are skipped, and the flag is set before the
						// fade starts, so this loop starts at most one fade per sector.
						if (!_exploredSectors[localI, localJ])
						{
							Rect sectorRect = new(i * _sectorSize, j * _sectorSize, _sectorSize, _sectorSize);
							if (sightCircle.Circle.IntersectsWith(sectorRect))
							{
								_exploredSectors[localI, localJ] = true;
								// We clear the alpha right away. We'll then lerp it from 255 to 0 over time (see method that does that).
								IntColor newColor = _unexploredTex[localI, localJ, 0];
								newColor.A = 0;
								// The fade runs for 0.5 of App.Clock time, starting from the
								// texel's current alpha.
								SetUnexploredTexColor(localI, localJ, newColor, 0.5f);
							}
						}
					}
				}
			}
		}

		void UpdateBreadcrumbTrails()
		{
			foreach (var ship in Sim.Ships.LocalPlayerSignificantShips)
			{
				// A ship's list is created the first time the ship is seen here.
				if (!_breadcrumbTrails.TryGetValue(ship.UniqueID, out var list))
					_breadcrumbTrails.Add(ship.UniqueID, list = new());

				Vector2 newCenter = ship.DetWorldCenter;
				if (list.Count > 0)
				{
					Vector2 lastCenter = list[^1];
					float distSqrd = newCenter.DistanceSquaredTo(lastCenter);
					// Comparing squared distances avoids a square root; with
					// BreadcrumbPointDistance 50, a ship 30 units from its last point adds
					// nothing, while one 60 units away adds a point.
					if (distSqrd <= Rules.Exploration.BreadcrumbPointDistance.Squared())
						continue;
				}

				list.Add(newCenter);
				// Once the cap is passed, the oldest points drop from the front.
				while (list.Count > Rules.Exploration.BreadcrumbPoints)
					list.RemoveAt(0);
			}
		}

		#endregion

		/// <summary>
		/// Lerps one texel from its current color to endColor, writing once per draw across frames.
		/// It ends by writing endColor itself, so the last value is exact even if the final lerp
		/// fell short of 1.
		/// </summary>
		async void SetUnexploredTexColor(int i, int j, IntColor endColor, Time lerpDuration)
		{
			IntColor startColor = _unexploredTex[i, j, 0];
			Time startTime = App.Clock.Time;
			Time endTime = startTime + lerpDuration;
			while (App.Clock.Time < endTime)
			{
				// lerp goes from 0 at startTime toward 1 at endTime.
				float lerp = Mathx.InverseLerp((float)startTime, (float)endTime, (float)App.Clock.Time);
				_unexploredTex[i, j, 0] = IntColor.Lerp(startColor, endColor, lerp);
				await Sim.UntilDraw();
			}
			_unexploredTex[i, j, 0] = endColor;
		}

		#region Render

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			if (!GameMode.DisableExploration.Confirmed && this.IsUnexplored(viewRect))
			{
				App.Graphics.SetToMaterial(Rules.Exploration.UnexploredMaterial);
				App.Graphics.Texture = _unexploredTex;
				// The quad spans the whole grid in world space and matches the texel layout; with
				// the example above it runs from -1200 across 2400 units on each axis.
				Rect quadRect = new(
					_minSector * _sectorSize, _minSector * _sectorSize,
					_exploredSectors.Width * _sectorSize, _exploredSectors.Height * _sectorSize
				);
				App.Graphics.Draw(new Halfling.Graphics.Quad(quadRect, _unexploredTex));
			}

			if (Settings.ShowBreadcrumbTrails)
			{
				App.Graphics.SetToMaterial(null);
				foreach (var ship in Sim.Ships.LocalPlayerSignificantShips)
				{
					if (ship.IsSelected)
					{
						if (_breadcrumbTrails.TryGetValue(ship.UniqueID, out var trail))
						{
							// Segments run from the ship's current center back through the trail,
							// newest point first, and each one ends where the next begins.
							Vector2 p1 = ship.WorldCenter;
							Halfling.Graphics.Color c1 = Rules.Exploration.BreadcrumbTrailBeginColor;
							for (int i = trail.Count - 1; i >= 0; i--)
							{
								Vector2 p0 = trail[i];
								// lerp is 0 at the newest point and 1 at the oldest; with 3
								// points, i = 2, 1, 0 give 0, 0.5 and 1, fading from the begin
								// color to the end color.
								float lerp = Mathx.InverseLerp(trail.Count - 1, 0, i);
								var c0 = Halfling.Graphics.Color.Lerp(Rules.Exploration.BreadcrumbTrailBeginColor, Rules.Exploration.BreadcrumbTrailEndColor, lerp);
								App.Graphics.Draw(
									new Halfling.Graphics.Seg(p1, p0)
									{
										V1 = { Color = c1 },
										V2 = { Color = c0 },
									}
								);
								p1 = p0;
								c1 = c0;
							}
						}
					}
				}
			}
		}

		#endregion

		#region Tool tips

		/// <summary>
		/// Tooltip for unexplored space: a zero-size rect at the simulation's current world mouse
		/// position that always reports itself valid.
		/// </summary>
		class ToolTipSource : IGameObjectToolTip
		{
			readonly SimRoot _sim;
			public ITextProvider ToolTipText => Localization.Strings.KeyString("CareerMode/UnexploredSpace");
			public RotRect WorldRect { get { var pos = _sim.WorldMouseLoc; return new RotRect(ref pos, Vector2.Zero, Direction.Zero); } }
			public bool IsValid => true;
			public ToolTipSource(SimRoot sim) => _sim = sim;
		}

		#endregion
	}
}
