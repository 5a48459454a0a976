using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Fires
{
	/// <summary>
	/// The fires burning on a ship, at most one per cell, each on a cell of a flammable part. Each
	/// fixed step the fires damage their parts and may spread to the cells beside them; crew put
	/// them out by delivering the extinguishing resource (Fire is a resource sink). A part that
	/// leaves the ship takes its fires off the ship with it.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class FireManager : PermanentShipComponent
	{
		private readonly Dictionary<IntVector2, Fire> _firesByCell = new Dictionary<IntVector2, Fire>();
		// Kept in the order the fires were added, so every peer damages and spreads them alike.
		private readonly List<Fire> _fires = new List<Fire>();
		// Damage not yet dealt, below one point, per fire.
		private readonly Dictionary<Fire, float> _pendingDamage = new Dictionary<Fire, float>();

		public event Action<Fire>? FireAdded;
		public event Action<Fire>? FireRemoved;

		public int FireCount => _fires.Count;

		public FireRules Rules => Ship.Rules.Fire;

		/// <summary>
		/// The fire at the cell, or null.
		/// </summary>
		public Fire? this[IntVector2 cell] => _firesByCell.TryGetValue(cell, out var fire) ? fire : null;

		public FireManager(Ship ship)
			: base(ship)
		{
			ship.Parts.PartRemoving += OnPartRemoving;
			ship.Components.Add(this);
			FixedUpdatingEnabled = false;
		}

		public bool HasFireAt(IntVector2 cell) => _firesByCell.ContainsKey(cell);

		public bool CanAddFireAt(IntVector2 cell) => CanAddFireAt(cell, out _);

		/// <summary>
		/// A fire can start on a cell of a flammable part that is not burning yet; part is the part
		/// on that cell, or null.
		/// </summary>
		public bool CanAddFireAt(IntVector2 cell, out Part? part)
		{
			part = Ship.Parts[cell, PartRectType.Physical];
			return part != null && part.Rules.Flammable && !part.IsDestroyed && !HasFireAt(cell);
		}

		/// <summary>
		/// Starts a fire on the cell, credited to the player whose action is running, if any.
		/// </summary>
		public Fire AddFire(IntVector2 cell)
		{
			var fire = new Fire(Ship.Rules, cell, Rules.Health, Sim?.CurrentActionSourcePlayer ?? -1);
			AddFire(fire);
			return fire;
		}

		/// <summary>
		/// Adds a fire that burns on no ship, such as one carried over from a ship that split.
		/// </summary>
		public void AddFire(Fire fire)
		{
			if (fire == null)
			{
				throw new ArgumentNullException(nameof(fire));
			}
			if (fire.Ship != null)
			{
				throw new InvalidOperationException("The specified fire already belongs to a ship.");
			}
			// Throws if the cell already burns.
			_firesByCell.Add(fire.Location, fire);
			_fires.Add(fire);
			((IFireMembers)fire).OnAdded(Ship);
			if (fire.Part is { } part)
			{
				((IPartMembers)part).OnFireAdded();
			}
			FixedUpdatingEnabled = true;
			FireAdded?.Invoke(fire);
		}

		public void RemoveFire(IntVector2 cell)
		{
			if (this[cell] is { } fire)
			{
				RemoveFire(fire);
			}
		}

		public void RemoveFire(Fire fire)
		{
			if (fire == null)
			{
				throw new ArgumentNullException(nameof(fire));
			}
			if (fire.Ship != Ship || !_firesByCell.Remove(fire.Location))
			{
				throw new InvalidOperationException("The specified fire does not belong to the ship.");
			}
			_fires.Remove(fire);
			_pendingDamage.Remove(fire);
			// The part is read while the fire is still attached, since Fire.Part goes through Ship.
			var part = fire.Part;
			((IFireMembers)fire).OnRemoved();
			if (part != null)
			{
				((IPartMembers)part).OnFireRemoved();
			}
			FixedUpdatingEnabled = _fires.Count > 0;
			FireRemoved?.Invoke(fire);
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_fires.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < _fires.Count; i++)
			{
				_fires[i].Location.GetIntegrityHash(iHash);
				_fires[i].Health.GetIntegrityHash(iHash);
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}
			writer.WriteToPath("Fires", _fires.ToArray());
		}

		/// <summary>
		/// Null entries and fires on cells that no longer hold a flammable part are skipped.
		/// </summary>
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException(nameof(reader));
			}
			foreach (var fire in reader.ReadFromPath<Fire[]>("Fires"))
			{
				if (fire != null && CanAddFireAt(fire.Location))
				{
					AddFire(fire);
				}
			}
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			float dt = (float)fixedUpdater.Interval;
			var rules = Rules;
			using var fires = TempList<Fire>.Alloc(_fires);
			for (int i = 0; i < fires.Count; i++)
			{
				var fire = fires[i];
				// A fire may have been put out, or its part destroyed, by an earlier fire this step.
				if (fire.Ship != Ship || fire.Part is not { } part)
				{
					continue;
				}

				if (rules.DamagePerSecond > 0)
				{
					_pendingDamage.TryGetValue(fire, out float pending);
					pending += rules.DamagePerSecond * part.Rules.FireDamageFactor.GetValue(part) * dt;
					int damage = (int)pending;
					_pendingDamage[fire] = pending - damage;
					if (damage > 0)
					{
						using (Sim!.PushCurrentActionSourcePlayer(fire.SourcePlayer >= 0 ? fire.SourcePlayer : (int?)null))
						{
							// Destroying the part takes its fires off the ship (OnPartRemoving).
							part.OnHit(damage);
						}
					}
				}

				if (rules.SpreadChancePerSecond > 0 && fire.Ship == Ship && Rand.Single() < rules.SpreadChancePerSecond * dt)
				{
					var dir = (TravelDirection)Rand.Int32(0, 3);
					var cell = fire.Location.AtDirection(dir);
					if (CanAddFireAt(cell))
					{
						using (Sim!.PushCurrentActionSourcePlayer(fire.SourcePlayer >= 0 ? fire.SourcePlayer : (int?)null))
						{
							AddFire(cell);
						}
					}
				}
			}
		}

		private void OnPartRemoving(Part part)
		{
			foreach (var cell in part.PhysicalRect)
			{
				if (this[cell] is { } fire && fire.Part == part)
				{
					RemoveFire(fire);
				}
			}
		}

		/// <summary>
		/// Lets the manager tell a fire that it was put on or taken off its ship.
		/// </summary>
		public interface IFireMembers
		{
			void OnAdded(Ship ship);
			void OnRemoved();
		}

		/// <summary>
		/// Lets the manager tell a part that a fire started or went out on one of its cells.
		/// </summary>
		public interface IPartMembers
		{
			void OnFireAdded();
			void OnFireRemoved();
		}
	}
}
