using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Modes.Career.Comms
{
	internal partial class CommWindow
	{
		/// <summary>
		/// Shown: the window counts as the open window of its callee, and is kept within its
		/// parent.
		/// </summary>
		private void OnParented(object? sender, ParentEventArgs e)
		{
			s_openWindows.AddOrUpdate(Callee, this);
			BoundsProvider = e.NewParent as IRectProvider;
		}

		/// <summary>
		/// Closed: the call ends, so the callee no longer counts the caller among its open calls.
		/// </summary>
		private void OnUnparenting(object? sender, ParentEventArgs e)
		{
			s_openWindows.Remove(Callee);
			BoundsProvider = null;
			Game.NetManager.EnqueueInput(new MPCloseCommsInput(Caller, Callee));
		}
	}
}
