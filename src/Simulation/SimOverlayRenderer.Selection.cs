using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation
{
	partial class SimOverlayRenderer
	{
		/// <summary>
		/// Draws, in screen space just above the part, its health as a row of blocks and the bars of
		/// its progress bar components; with showNuggetCounts also how much its storages hold.
		/// </summary>
		public void DrawStatusBarsFor(Part part, bool showNuggetCounts = false, bool showHealth = true, SceneViewport viewport = null)
		{
			if(part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}
			if(part.Ship == null)
			{
				return;
			}
			viewport ??= Sim.Viewport;

			// Sized like the oxygen bars: the fourth root of the zoom, times the UI scale.
			float barScale = Mathx.Pow(1 / Sim.Camera.WorldUniformScale, 0.25f) * GuiRoot.GlobalUIScale;
			float barWidth = 32 * barScale;
			float healthBarHeight = 6 * barScale;
			float gap = 2 * barScale;
			Circle partScreenCircle = viewport.TransformScreenShapeFromWorld(new Circle(part.WorldCenter, part.WorldSize.Length / 2));
			float left = partScreenCircle.Center.X - barWidth / 2;
			// Bars stack upward from 4 pixels above the part.
			float bottom = partScreenCircle.Center.Y - partScreenCircle.Radius - 4;

			using(var progressBars = TempList<PartProgressBar>.Alloc())
			using(App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, uniformScale: 1)))
			{
				PartProgressBar.GetAllOnPart(part, progressBars);
				foreach(var bar in progressBars)
				{
					float height = bar.Rules.Height * barScale;
					float value = bar.Value;
					var rect = new Rect(left, bottom - height, barWidth, height);
					App.Graphics.SetToMaterial((IMaterial)null);
					App.Graphics.Draw(new Quad(rect, new Color(0, 0, 0, 0.5f)));
					rect.Width *= value;
					App.Graphics.Draw(new Quad(rect, value >= 1 ? bar.Rules.FullColor : Color.Lerp(bar.Rules.LowColor, bar.Rules.HighColor, value)));
					bottom -= height + gap;
				}

				if(showHealth && part.Rules.MaxHealth > 0)
				{
					// One block per HealthBarHPPerBlock of maximum health; the block holding the
					// last of the health is drawn partly full.
					int blocks = Mathx.Max(1, (int)Mathx.Ceiling(part.Rules.MaxHealth / Rules.HealthBarHPPerBlock));
					float blockWidth = barWidth / blocks;
					float filledBlocks = part.Health / (float)part.Rules.MaxHealth * blocks;
					App.Graphics.SetToMaterial(Rules.HealthBarBlockSprite);
					for(int i = 0; i < blocks; ++i)
					{
						var blockRect = new Rect(left + i * blockWidth, bottom - healthBarHeight, blockWidth, healthBarHeight);
						App.Graphics.Draw(new Quad(blockRect.Inflate(-barScale / 2, 0), new Color(1, 1, 1, 0.25f)));
						float fill = Mathx.Clamp01(filledBlocks - i);
						if(fill > 0)
						{
							blockRect.Width *= fill;
							App.Graphics.Draw(new Quad(blockRect.Inflate(-barScale / 2, 0), Color.White));
						}
					}
					bottom -= healthBarHeight + gap;
				}

				if(showNuggetCounts)
				{
					// One line per storage: what it holds of what it can hold, under the part.
					float top = partScreenCircle.Center.Y + partScreenCircle.Radius + 4;
					foreach(var storage in part.Components.OfType<BaseResourceStorage>())
					{
						if(storage.MaxResources <= 0)
						{
							continue;
						}
						_partControlGroupsText.Text = $"{storage.Resources}/{storage.MaxResources}";
						_partControlGroupsText.VAlignment = VAlignment.Top;
						_partControlGroupsText.Rect = new IntRect((int)partScreenCircle.Center.X, (int)top, 0, 0);
						_partControlGroupsText.Draw();
						top += _partControlGroupsText.TextSize.Y;
					}
					_partControlGroupsText.VAlignment = VAlignment.Bottom;
				}
			}
		}

		/// <summary>
		/// Circles around the selected ships (tweening in from the selection color when newly
		/// selected) and around the ships under the cursor that a click would select or focus.
		/// </summary>
		void DrawShipSelectionUnderlays(bool showSelected, bool focusMode, PartInputMode partsMode)
		{
			float camScale = Sim.Camera.UniformScale;
			if(showSelected)
			{
				foreach(var ship in Sim.PlayerInput.SelectedShips)
				{
					if(ship.Sim != Sim)
					{
						continue;
					}
					Color color = GetShipSelectionColor(ship);
					if(Sim.PlayerInput.GetShipSelectedTime(ship) is Time selectedTime)
					{
						float t = Mathx.InverseLerp(selectedTime, selectedTime + Rules.SelectedShipCircleTweenTime, App.Clock.Time);
						color = Color.Lerp(Rules.SelectedShipCircleTweenFromColor, color, t);
					}
					Rules.SelectedShipCircle.Draw(ship.WorldCenter, ship.GetWorldBoundingRadius(SELECTION_CIRCLE_INFLATE), camScale, color);
				}
			}

			// Over the one selected ship in part mode, the part boxes take the place of the circle.
			if(partsMode != PartInputMode.Off && _shipsUnderCursor.Count == 1 && _shipsUnderCursor[0] == Sim.PlayerInput.GetSingleSelectedShip(true))
			{
				return;
			}
			var tentativeCircle = focusMode ? Rules.FocusShipCircle : Rules.TentativeShipCircle;
			foreach(var ship in _shipsUnderCursor)
			{
				// Ships that already got a follow circle this frame, or that show as selected,
				// get no second circle.
				if(FollowCirclesRendered.Contains(ship) || (showSelected && !focusMode && ship.IsSelected))
				{
					continue;
				}
				tentativeCircle.Draw(ship.WorldCenter, ship.GetWorldBoundingRadius(SELECTION_CIRCLE_INFLATE), camScale, GetShipSelectionColor(ship));
			}
		}

		static Color GetShipSelectionColor(Ship ship)
		{
			if(ship.IsLocalPlayerShip)
			{
				return Settings.GetCurrentPlayerColor();
			}
			return ship.IsEnemiesWithLocalPlayer ? Settings.GetCurrentEnemyColor() : Settings.GetCurrentNeutralColor();
		}

		/// <summary>
		/// Marks the parts that the ships are salvaging: a box that shrinks onto the part when the
		/// order is new, a reticle on it, both fading as the salvage progresses.
		/// </summary>
		void DrawScheduledSalvageCircles(IEnumerable<Ship> ships, NineSlice nineSlice, ISprite reticleSprite, Color color)
		{
			using(var drawnParts = TempHashSet<Part>.Alloc())
			{
				foreach(var ship in ships)
				{
					foreach(SalvageJob job in ship.Resources.GetSalvageJobs(MPValueType.Displayed))
					{
						Part part = job.SalvagePart;
						if(part.Ship == null || !part.IsWithinSightOfLocalPlayer || !drawnParts.Add(part))
						{
							continue;
						}
						float shrinkT = job.PlayerTimeIssued == Time.MinValue ? 1 :
							Mathx.InverseLerp(job.PlayerTimeIssued, job.PlayerTimeIssued + Rules.ScheduledSalvageNineSliceShrinkDuration, App.Clock.Time);
						float inflate = Mathx.Lerp(Rules.ScheduledSalvageNineSliceShrinkFromInflate, 0, Mathx.EaseOut(shrinkT));
						var partColor = color;
						partColor.A *= 1 - Mathx.InverseLerp(Rules.ScheduledSalvageProgressFadeRange, part.SalvageFraction);

						var rect = Rect.CenteredOn(part.WorldCenter, part.WorldSize).Inflate(inflate);
						nineSlice.Draw(rect, part.Ship.Rotation, partColor);
						if(reticleSprite != null)
						{
							DrawSpriteOn(reticleSprite, part.WorldCenter, reticleSprite.Size * Sim.PixelToWorldScale, part.Ship.Rotation, partColor);
						}
					}
				}
			}
		}

		/// <summary>
		/// Marks the nuggets that the ships' crews were ordered to collect; a new order's mark
		/// grows into place.
		/// </summary>
		void DrawScheduledMicroNuggetCollectCircles(IEnumerable<Ship> ships, ISprite sprite, Color color)
		{
			using(var drawnNuggets = TempHashSet<Nugget>.Alloc())
			{
				foreach(var ship in ships)
				{
					foreach(var job in ship.Resources.GetTransferJobs(autoJobs: false, manualJobs: true))
					{
						if(job.Source is not Nugget nugget || !nugget.IsWithinSightOfLocalPlayer || !drawnNuggets.Add(nugget))
						{
							continue;
						}
						float t = job.PlayerTimeIssued == Time.MinValue ? 1 :
							Mathx.InverseLerp(job.PlayerTimeIssued, job.PlayerTimeIssued + Rules.ScheduledNuggetCollectTweenDuration, App.Clock.Time);
						float scale = Mathx.Lerp(Rules.ScheduledNuggetCollectTweenFromScale, 1, Mathx.EaseOut(t));
						float size = nugget.Rules.SelectionRadius * 2 * scale;
						DrawSpriteOn(sprite, nugget.WorldLocation, new Vector2(size), Direction.Zero, color);
					}
				}
			}
		}

		/// <summary>
		/// The nugget under the cursor while ships with crew are selected: a mark and cursor that
		/// tell whether a click collects it, cancels its collection, or cannot collect it.
		/// </summary>
		void DrawNuggetContextOverlay(Nugget nugget)
		{
			if(nugget == null)
			{
				throw new ArgumentNullException(nameof(nugget));
			}
			var ships = Sim.PlayerInput.SelectedCrewCommandableShips;
			ISprite sprite;
			if(ships.Any(s => s.Resources.GetAnticipatedPickUp(nugget, MPValueType.Displayed) > 0))
			{
				sprite = Rules.NuggetCancelCollectSprite;
				Game.Cursor = Rules.CancelSalvageCollectCursor;
			}
			else if(ships.Any(s => s.Resources.HasCapacityFor(nugget, MPValueType.Displayed, allowPartial: true)))
			{
				sprite = Rules.TentativeNuggetCollectSprite;
				Game.Cursor = Rules.NuggetCollectCursor;
			}
			else
			{
				sprite = Rules.TentativeNuggetCantCollectSprite;
				Game.Cursor = Rules.NuggetCantCollectCursor;
			}
			DrawSpriteOn(sprite, nugget.WorldLocation, new Vector2(nugget.Rules.SelectionRadius * 2), Direction.Zero, Color.White);
		}

		/// <summary>
		/// The explicit targets of the selected weapons (or, with no parts selected, of the
		/// selected ships' weapons): the lines to them, then their marks.
		/// </summary>
		public void DrawWeaponTargetOverlays(float scale)
		{
			using(var targets = TempDictionary<TargetOverlayInfo, Time>.Alloc())
			using(var targetLines = TempDictionary<TargetLineOverlayInfo, Time>.Alloc())
			{
				if(Sim.PlayerInput.SelectedParts.Count > 0)
				{
					foreach(var ship in Sim.PlayerInput.SelectedParts.Select(p => p.Ship).Where(s => s != null).Distinct())
					{
						ship.Weapons.GetTargetInfo(targets, targetLines, false, DrawWallAttackUnderlaysAndOverlays);
					}
				}
				else
				{
					foreach(var ship in Sim.PlayerInput.SelectedShips)
					{
						ship.Weapons.GetTargetInfo(targets, targetLines, true);
					}
				}

				Color color = Settings.GetCurrentEnemyColor();
				foreach(var line in targetLines.Keys)
				{
					line.CappedLine.Draw(line.Segment.Point1, line.Segment.Point2, color, 0f, scale);
				}
				foreach(var info in targets.Keys)
				{
					if(info.Target is Part part && part.Ship != null)
					{
						info.NineSlice.Draw(Rect.CenteredOn(part.WorldCenter, part.WorldSize), part.Ship.Rotation, color);
					}
					else if(info.Target is Ship ship)
					{
						info.Circle.Draw(ship.WorldCenter, ship.GetWorldBoundingRadius(TARGET_CIRCLE_INFLATE), scale, color);
					}
					else
					{
						DrawSpriteOn(info.ReticleSprite, info.Target.WorldCenter, info.ReticleSprite.Size * Sim.PixelToWorldScale, Direction.Zero, color);
					}
				}
			}
		}

		/// <summary>
		/// The selection rectangle while it is being dragged: filled, then outlined one pixel wide.
		/// </summary>
		void DrawSelectionRect(bool focusMode)
		{
			if(!Inputs.Game.Selection || Sim.PlayerInput.WorldSelectionRect is not RotRect rect || rect.Size == Vector2.Zero)
			{
				return;
			}
			var fillSprite = focusMode ? Rules.FocusFillSprite : Rules.SelectionFillSprite;
			var outlineSprite = focusMode ? Rules.FocusOutlineSprite : Rules.SelectionOutlineSprite;
			Vector2 center = rect.Center;
			DrawSpriteOn(fillSprite, center, rect.Size, rect.Rotation, Color.White);

			float pixel = Sim.PixelToWorldScale;
			Vector2 half = rect.Size / 2;
			DrawEdge(new Vector2(0, -half.Y), new Vector2(rect.Size.X, pixel));
			DrawEdge(new Vector2(0, half.Y), new Vector2(rect.Size.X, pixel));
			DrawEdge(new Vector2(-half.X, 0), new Vector2(pixel, rect.Size.Y));
			DrawEdge(new Vector2(half.X, 0), new Vector2(pixel, rect.Size.Y));

			void DrawEdge(Vector2 offset, Vector2 size)
				=> DrawSpriteOn(outlineSprite, center + offset.RotateAroundOrigin(rect.Rotation), size, rect.Rotation, Color.White);
		}

		/// <summary>
		/// The name of the ship under the cursor below it, and the control group numbers of its
		/// parts on them.
		/// </summary>
		void DrawShipMouseoverOverlays()
		{
			var ship = Sim.PlayerInput.GetShipUnderCursor();
			if(ship == null)
			{
				return;
			}
			Circle screenCircle = Sim.Viewport.TransformScreenShapeFromWorld(ship.WorldBoundingCircle);
			_shipNameText.Text = ship.Metadata.XmlShipName;
			_shipNameText.Color = GetShipSelectionColor(ship) * Rules.ShipTextColorFactor;
			_shipNameText.Rect = new IntRect((int)screenCircle.Center.X, (int)(screenCircle.Center.Y + screenCircle.Radius), 0, 0);
			_shipNameText.Draw();

			if(!ship.IsLocalPlayerShip || ship.Metadata.PartControlGroups.Count == 0)
			{
				return;
			}
			using(var groupsByPart = TempDictionary<Part, List<int>>.Alloc())
			{
				foreach(var group in ship.Metadata.PartControlGroups.OrderBy(g => g.Key))
				{
					using(var parts = TempList<Part>.Alloc())
					{
						ship.Metadata.GetPartsInControlGroup(group.Key, parts);
						foreach(var part in parts)
						{
							if(!groupsByPart.TryGetValue(part, out var groups))
							{
								groupsByPart.Add(part, groups = new List<int>());
							}
							groups.Add(group.Key);
						}
					}
				}
				using(App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, uniformScale: 1)))
				{
					foreach(var pair in groupsByPart)
					{
						Vector2 screenCenter = Sim.Viewport.TransformScreenPointFromWorld(pair.Key.WorldCenter);
						// Groups are shown counting from 1, as on the number keys.
						_partControlGroupsText.Text = string.Join(",", pair.Value.Select(g => g + 1));
						_partControlGroupsText.Rect = new IntRect((int)screenCenter.X, (int)screenCenter.Y, 0, 0);
						_partControlGroupsText.Draw();
					}
				}
			}
		}

		static void DrawSpriteOn(ISprite sprite, Vector2 center, Vector2 size, Direction rotation, Color color)
		{
			if(sprite == null)
			{
				return;
			}
			var vert = new Vector2P2C4(center - size / 2, center + size / 2, color);
			vert.Rotate(rotation, center);
			sprite.Draw(App.Graphics, (LayeredDepth)0f, vert);
		}
	}
}
