/*
 * Base for behaviours that live on a Part; it borrows ship, simulation, game and random state from
 * that part, and finds positions by passing rules-space values through the part's transform to
 * ship space and then through the ship's transform to world space. The Part calls lifecycle events
 * through the explicitly implemented IPartComponentMethods, which set or clear the Part reference
 * and forward to the protected virtual hooks. Save data is written and read reflectively.
 * Components order by part location, then by rules ID. Most members dereference Part or Ship
 * unchecked, so they are only usable while attached.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Color = Halfling.Graphics.Color;

namespace Garvetix.Ships.Parts
{
	[ReflectiveSerialization(Explicit = true)]
	internal abstract partial class PartComponent : Part.IPartComponentMethods, IComparable<PartComponent>, IEffectAnchor
	{
		public Part Part { get; private set; }

		public Ship Ship => Part?.Ship;

		public SimRoot Sim => Part?.Sim;

		public GameRoot Game => Part?.Game;

		/// <summary>
		/// Throws rather than returning null when the component is not on a ship, so callers never
		/// get a missing generator back.
		/// </summary>
		public Rand Rand
		{
			get
			{
				FastRand fastRand = Ship?.Rand;
				if (fastRand == null)
				{
					throw new Exception("Not attached to a ship.");
				}

				return fastRand;
			}
		}

		public PartComponentRules Rules { get; }

		/// <summary>
		/// Mapped through the part's rules-to-ship transform; the world and Det variants add the
		/// ship's normal or Det transform on top.
		/// </summary>
		public Vector2 ShipLocation => Part.TransformPointFromRules(RulesLocation);

		public Vector2 WorldLocation => Ship.TransformPointToWorld(ShipLocation);

		public Vector2 DetWorldLocation => Ship.DetTransformPointToWorld(ShipLocation);

		/// <summary>
		/// Rules-space facing, zero unless a subclass overrides it; the Ship and World direction
		/// properties transform it in the same two steps as the locations.
		/// </summary>
		public virtual Direction RulesRotation => Direction.Zero;

		public Direction ShipDirection => Part.TransformDirectionFromRules(RulesRotation);

		public Angle ShipAngle => Part.TransformAngleFromRules(RulesRotation);

		public Direction WorldDirection => Ship.TransformRotationToWorld(ShipDirection);

		public Direction DetWorldDirection => Ship.DetTransformRotationToWorld(ShipDirection);

		public virtual bool HasSaveState => false;

		protected PartComponent(PartComponentRules rules)
		{
			if (rules == null)
			{
				throw new ArgumentNullException("rules");
			}

			Rules = rules;
		}

		public virtual void GetIntegrityHash(IntegrityHash iHash)
		{
		}

		public virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			writer.ReflectiveWrite(this, null);
		}

		public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			reader.ReflectiveRead(this, exacting: false, null);
		}

		/// <summary>
		/// A non-null component sorts after null. Components on parts at different locations order
		/// by location alone; only on the same location does the rules ID decide, and equal IDs
		/// there compare as 0. Throws if either component has no Part.
		/// </summary>
		public int CompareTo(PartComponent pc)
		{
			if (pc == null)
			{
				return 1;
			}

			var locComp = Part.Location.CompareTo(pc.Part.Location);
			if (locComp != 0)
			{
				return locComp;
			}

			return Rules.ID.CompareTo(pc.Rules.ID);
		}

		public virtual IEnumerable<Job> GetJobs() => Enumerable.Empty<Job>();

		public override string ToString()
		{
			return String.Format("{{{0}, \"{1}\", {2}}}", GetType().Name, Rules.ID, Part);
		}

		/// <summary>
		/// Builds comma-separated colour-tagged markers for each capability interface this instance
		/// implements, always in the order trigger, storage, mode, toggle, value; returns an empty
		/// string when it implements none.
		/// </summary>
		public virtual string GetDebuggerInlineInfo()
		{
			StringBuilder sb;
			// The pooled builder is released at the end of the method, after the return value has
			// already been built by sb.ToString().
			using var _ = TempStringBuilder.Alloc(out sb);

			void _AppendComma()
			{
				// A separator goes in only when something is already written, so the first entry
				// has no leading comma.
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}
			}

			var trigger = this as IPartComponentTrigger;
			if (trigger != null)
			{
				_AppendComma();
				var prevTime = PartDebugger.GetLastTriggerTime(trigger);
				// Blend factor over the one second after the last trigger: half a second after it
				// gives 0.5, a colour halfway from orange to gray.
				var triggerLerp = Mathx.InverseLerp((float)prevTime, (float)(prevTime + (Time)1f), (float)((Clock)App.Clock).Time);
				Color c = Color.Lerp(Color.Orange, Color.Gray, triggerLerp);
				sb.Append(c.FormatWithXml("TRG"));
			}

			var resourceStorage = this as IResourceStorage;
			if (resourceStorage != null)
			{
				_AppendComma();
				sb.Append($"<white>{resourceStorage.Resources}/{resourceStorage.MaxResources}</white>");
			}

			var mode = this as IPartComponentMode;
			if (mode != null)
			{
				_AppendComma();
				sb.Append($"<yellow>[{mode.Mode}]</yellow>");
			}

			var toggle = this as IPartComponentToggle;
			if (toggle != null)
			{
				_AppendComma();
				if (toggle.IsToggleOn)
				{
					sb.Append("<good>ON</good>");
				}
				else
				{
					sb.Append("<bad>OFF</bad>");
				}

				// The anticipated marker follows the ON/OFF text, giving for example "OFF/A".
				if (toggle.IsToggleOnAnticipated)
				{
					sb.Append("<gray>/A</gray>");
				}
			}

			var val = this as IPartComponentValue;
			if (val != null)
			{
				_AppendComma();
				// Shows one to two decimals: 1 gives "1.0" and 1.234 gives "1.23".
				sb.Append($"<cyan>{val.Value:0.0#}</cyan>");
			}

			return sb.ToString();
		}

		public virtual void DoExpandedDebugGui(QuickGui gui)
		{
			gui.Label("No additional info.");
		}

		void Part.IPartComponentMethods.OnAddedToPart(Part part)
		{
			// Set before the hook runs, so overrides can already use Part and its derived
			// properties.
			Part = part;
			OnAddedToPart(part);
		}

		void Part.IPartComponentMethods.OnRemovedFromPart(Part part)
		{
			// The hook runs before Part is cleared, so overrides can still reach the part they are
			// leaving.
			OnRemovedFromPart(part);
			Part = null;
		}

		void Part.IPartComponentMethods.OnPartAttaching(Ship ship)
		{
			OnPartAttaching(ship);
		}

		void Part.IPartComponentMethods.OnPartAttached()
		{
			OnPartAttached();
		}

		void Part.IPartComponentMethods.OnPartDetaching()
		{
			OnPartDetaching();
		}

		void Part.IPartComponentMethods.OnPartDetached(Ship ship)
		{
			OnPartDetached(ship);
		}

		float? IEffectAnchor.RoofOpacity => Ship.Renderer.RoofOpacity;

		float IEffectAnchor.IntensityDampenFactor => Ship.Renderer.IntensityDampenFactor;

		bool IEffectAnchor.ExistsInScene(SceneRoot root)
		{
			// A detached component has a null Ship, so it reports false for every non-null root.
			return Ship?.Root == root;
		}

		Direction IEffectAnchor.GetWorldRotation(Angle rotOffset)
		{
			// The offset is added in ship space, before the ship's world rotation is applied.
			return Ship.TransformRotationToWorld(ShipDirection + (float)rotOffset);
		}

		Vector2 IEffectAnchor.GetLinearVelocityFromWorldPoint(Vector2 worldPoint)
		{
			// The world point is converted to ship-local coordinates first, because the physics
			// body takes its point in local space.
			var loc = Ship.TransformPointFromWorld(worldPoint);
			var ret = Ship.Physics.Body.GetLinearVelocityFromLocalPoint(loc);
			return ret;
		}

		protected virtual void OnAddedToPart(Part part)
		{
		}

		protected virtual void OnRemovedFromPart(Part part)
		{
		}

		protected virtual void OnPartAttaching(Ship ship)
		{
		}

		protected virtual void OnPartAttached()
		{
		}

		protected virtual void OnPartDetaching()
		{
		}

		protected virtual void OnPartDetached(Ship ship)
		{
		}

		protected static bool IsLoading()
		{
			// True while any serialization operation is in progress.
			return SerialState.CurrentOperation != null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected int GetRulesCellHash(int rulesX, int rulesY)
		{
			return GetRulesCellHash(new IntVector2(rulesX, rulesY));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected int GetRulesCellHash(IntVector2 rulesCell)
		{
			// Converts the rules cell to a ship cell using the part's location, rotation and flip,
			// so cells at the same ship position give the same hash, whichever part they come
			// from.
			var shipCell = Part.Rules.GetShipRelativeCell(rulesCell, Part.Location, Part.Rotation, Part.FlipX);
			return GetShipCellHash(shipCell);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected int GetShipCellHash(int shipX, int shipY)
		{
			return GetShipCellHash(new IntVector2(shipX, shipY));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected int GetShipCellHash(IntVector2 shipCell)
		{
			// HashCode.Combine is seeded per process, so these values change between runs and are
			// not stable across processes.
			return HashCode.Combine(shipCell.X, shipCell.Y);
		}
	}
}
