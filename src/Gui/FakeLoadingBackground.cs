using Halfling;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.ObjectText;

namespace Garvetix.Gui
{
	/// <summary>
	/// A state that looks like the loading screen, with its background picture and no progress bar.
	/// It is pushed while something loads on the frame thread, so the states below are hidden until
	/// the loader pops it.
	/// </summary>
	internal class FakeLoadingBackground : GuiRoot
	{
		private readonly Texture? _bgTexture;

		public FakeLoadingBackground()
		{
			var file = new OTFile(Paths.LoadingScreenFile);
			var bg = new Image();
			App.ObjectTextSerializer.ReadContentFromPath(file, "Background", bg);
			AddChild(bg);
			_bgTexture = bg.Sprite.Texture;
		}

		public override void Draw()
		{
			App.Graphics.Clear();
			base.Draw();
		}

		protected override void Popped()
		{
			base.Popped();
			_bgTexture?.Dispose();
		}
	}
}
