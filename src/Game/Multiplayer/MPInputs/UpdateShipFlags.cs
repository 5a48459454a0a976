using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	/// <summary>
	/// How an MPUpdateShipInput applies its ship update; see MPUpdateShipInput.Execute.
	/// </summary>
	[Flags]
	internal enum UpdateShipFlags
	{
		/// <summary>Apply the blueprints and construct them.</summary>
		Build = 1,
		/// <summary>Repair damaged parts.</summary>
		Repair = 2,
		/// <summary>Physical parts that block the new blueprints are destroyed.</summary>
		DestroyBlocking = 4,
		ClearDestroyed = 8,
		/// <summary>The crew is not adjusted to the updated ship.</summary>
		ManualCrewUpdate = 16,
		/// <summary>Construction may start before all of its resources are there.</summary>
		AllowPartialConstruction = 32,
		/// <summary>When building, the blueprints are applied to destroyed parts too; destroyed parts and doors built again are no longer kept as destroyed.</summary>
		UpdateDestroyed = 64,
	}
}
