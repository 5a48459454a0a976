using Garvetix.Data;
using Garvetix.Ships.Parts;

namespace Garvetix.Ships.Crew.Jobs
{
	/// <summary>
	/// Crew work that repairs parts. Its priority is kept under FakeComponentID on the part that
	/// ShipRules.AssociateRepairJobWithPart names, as construction's is under
	/// ConstructPartJob.FakeComponentID.
	/// </summary>
	internal static class RepairPartJob
	{
		public static readonly ID<PartComponentRules> FakeComponentID = new ID<PartComponentRules>("RepairPartJob");
	}
}
