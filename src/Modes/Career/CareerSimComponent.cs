using Garvetix.Simulation;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// Base of the career mode's simulation components, with shortcuts to the career rules and
	/// managers.
	/// </summary>
	internal abstract class CareerSimComponent : SimComponent
	{
		public CareerModeRules Rules => GameApp.Rules.CareerMode;

		public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

		protected CareerSimComponent(SimRoot sim)
			: base(sim)
		{
		}
	}
}
