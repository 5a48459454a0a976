#nullable enable
using Garvetix.GalaxyMap;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Halfling;
using Halfling.Timing;

namespace Garvetix.Game.SelectionStates
{
	/// <summary>
	/// State for plotting an FTL course on the galaxy map: clicking a node the fleet can jump to sets
	/// it as the destination for every player. The map animates its nodes from the time the state
	/// was selected.
	/// </summary>
	class MapFtlJumpState : BaseSelectionState
	{
		public override bool ClearOnRightClick => true;

		/// <summary>
		/// When the state was last selected.
		/// </summary>
		public Time TimeActivated { get; private set; }

		public MapFtlJumpState(GameRoot game) : base(game) { }

		public override void OnSelected()
		{
			TimeActivated = App.Clock.Time;
		}

		public override void Input()
		{
			MapNode? node = Map.Nodes.GetNodeUnderCursor(Map.Nodes.CanJumpTo);
			if (node == null)
				return;
			Game.Cursor = Game.Gui.Rules.FtlJumpCursor;
			if (Inputs.General.UIClick.WasReleased)
			{
				Game.NetManager.EnqueueInput(new MPSetDestinationMapNodeInput(node, true));
				Game.Gui.StateSelectionManager.ClearSelected();
			}
		}
	}
}
