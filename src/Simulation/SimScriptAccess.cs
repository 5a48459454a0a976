/*
 * Answers read-only questions about the SimRoot given at construction. Each answer is worked out
 * on demand with no caching, so every property or method call rescans the ships, nuggets or
 * stations involved.
 */
using Halfling;
using System;
using Halfling.Timing;
using System.Linq;
using Garvetix.Data;
using Garvetix.Modes.Career;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Resources;
using Garvetix.Simulation.Cameras;

namespace Garvetix.Simulation
{
	public class SimScriptAccess
	{
		private readonly SimRoot _sim;

		/// <summary>
		/// Null is rejected here so that every member can dereference _sim without a check.
		/// </summary>
		internal SimScriptAccess(SimRoot sim)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			_sim = sim;
		}

		/// <summary>
		/// Null whenever GetSingleSelectedShip returns null.
		/// </summary>
		public ShipScriptAccess? SelectedShip
			=> _sim.PlayerInput.GetSingleSelectedShip(true)?.ScriptAccess;

		public int PlayerSignificantShipCount
			=> _sim.Ships.LocalPlayerShips.Count(s => s.IsSignificant);
		public double ClockTime
			=> (double)_sim.Clock.Time;
		public double LogicalTime
			=> (double)_sim.LogicalTime;
		public bool HasSelectedParts
			=> _sim.PlayerInput.SelectedParts.Count > 0;
		/// <summary>
		/// EnemyInSight and EnemyDetected differ only in the sight versus radar test, and both
		/// count only significant enemies. JunkInSight counts any junk ship.
		/// </summary>
		public bool EnemyInSight
			=> _sim.Ships.Any(s => s.IsSignificant && s.IsEnemiesWithLocalPlayer && s.IsWithinSightOfLocalPlayer);
		public bool EnemyDetected
			=> _sim.Ships.Any(s => s.IsSignificant && s.IsEnemiesWithLocalPlayer && s.IsWithinRadarOfLocalPlayer);
		public bool JunkInSight
			=> _sim.Ships.Any(s => s.IsJunk && s.IsWithinSightOfLocalPlayer);
		public bool NuggetsInSight
			=> _sim.Nuggets.Any(n => n.IsWithinSightOfLocalPlayer);
		/// <summary>
		/// A station whose PhysicalShip is null counts as not in sight.
		/// </summary>
		public bool StationInSight
			=> SpaceStation.GetStations(_sim, true).Any(ss => ss.PhysicalShip?.IsWithinSightOfLocalPlayer ?? false);
		/// <summary>
		/// False outside career mode, because here only CareerSimModeManager carries wanted state.
		/// </summary>
		public bool IsWanted
			=> _sim.Mode is CareerSimModeManager cmm && cmm.Wanted.IsLocalPlayerWanted;

		public bool HasShipClassInSight(string shipClassID)
		{
			// The ID is built once before the scan, and ships match by ID equality.
			var rulesID = new ID<ShipRules>(shipClassID);
			return _sim.Ships.Any(s => s.Rules.ID == rulesID && s.IsWithinSightOfLocalPlayer);
		}

		public bool HasShipClassWithCustomIconInSight(string shipClassID)
		{
			var rulesID = new ID<ShipRules>(shipClassID);
			return _sim.Ships.Any(s => s.Rules.ID == rulesID && s.SpecialShipIndicator != null && s.IsWithinSightOfLocalPlayer);
		}

		public bool HasShipWithLabelInSight(string label)
		{
			return _sim.Ships.Any(s => s.HasLabel(label) && s.IsWithinSightOfLocalPlayer);
		}
	}
}
