using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Thrusters;

partial class Thruster
{
	/// <summary>
	/// The thruster's force in the world: its force at its activation level, along its facing.
	/// </summary>
	public Vector2 GetWRFAtThruster()
	{
		return Vector2.FromAngle(DetWorldDirection) * (Force * ActivationLevel);
	}

	/// <summary>
	/// Pushes the ship's body for one fixed step, at the thruster, burning fuel for it: each fuel
	/// use takes its rate per second times the activation, and whole units are taken from its
	/// storage as they add up. A thruster whose storage cannot pay gives no push this step.
	/// </summary>
	public void ApplyForce()
	{
		if (ActivationLevel == 0)
		{
			return;
		}

		if (_fuelStorages is not null)
		{
			float dt = (float)Sim.FixedUpdater.Interval;
			for (var i = 0; i < _fuelStorages.Length; i++)
			{
				var usage = _accumulatedFuelUsages[i] + Rules.FuelUsage[i].FuelUsagePerSecond.GetValue(Part) * Mathx.Abs(ActivationLevel) * dt;
				int whole = (int)usage;
				if (whole > _fuelStorages[i].Resources)
				{
					return;
				}
				_accumulatedFuelUsages[i] = usage - whole;
				if (whole > 0)
				{
					_fuelStorages[i].AddResources(-whole);
				}
			}
		}

		Ship.Physics.Body.ApplyForce(GetWRFAtThruster(), DetWorldLocation);
	}
}
