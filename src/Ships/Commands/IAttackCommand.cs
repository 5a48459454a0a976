namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// A command that attacks a ship: weapons, the miniview and the battle helper read its target.
	/// </summary>
	internal interface IAttackCommand
	{
		/// <summary>
		/// The ship being attacked, or null when there is none.
		/// </summary>
		Ship Target { get; }
	}
}
