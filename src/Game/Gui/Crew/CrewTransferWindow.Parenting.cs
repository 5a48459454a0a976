using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Game.Gui.Crew
{
	internal partial class CrewTransferWindow
	{
		/// <summary>
		/// Keeps the window within the parent it is shown in; OnUnparenting clears the bounds again.
		/// </summary>
		private void OnParented(object sender, ParentEventArgs e)
		{
			BoundsProvider = e.NewParent as IRectProvider;
		}
	}
}
