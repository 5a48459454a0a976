/*
 * Sizes the spinner from the menu rules and hands each render pass to OnRender.
 */
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Graphics;

namespace Garvetix.Gui {
	internal partial class Spinner : Widget {
		public Spinner() {
			base.Size = GameApp.Rules.Menus.Spinner.Size;

			this.Components.Add(new WidgetDelegatedRenderer(OnRender, this));
		}

	}
}
