/*
 * Runs a full-screen editor state that shows a live background behind a window docked on the left,
 * where a style is chosen, the seed set and the style's fields edited. The root box holds a
 * viewport onto a private scene. Once the state is pushed, a loop keeps building a new
 * BackgroundRenderer from a copy of the current style and seed and swapping it into that scene, so
 * edits appear when the next pass finishes. The chosen style's ID is stored in preferences on pop
 * and read back by the constructor, which falls back to the first style.
 */
using Garvetix.Data;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Input;
using Halfling.ObjectText;
using Halfling.Scene2D;
using System;
using System.Threading.Tasks;

namespace Garvetix.Backgrounds
{
	class BackgroundEditor : GuiRoot<LayoutBox>, IBackgroundScene
	{
		/// <summary>
		/// Built on first use of Instance, so the scene and window are made once and reused on
		/// every push.
		/// </summary>
		static readonly Lazy<BackgroundEditor> s_instance = new(() => new BackgroundEditor());
		public static BackgroundEditor Instance => s_instance.Value;

		readonly EditorFactory _ef = new();
		readonly QuickWindowBox _editorWindow;
		BackgroundStyleRules _style;
		uint _seed;

		readonly SceneRoot _scene;
		BackgroundRenderer? _bgRenderer;

		Vector2 _scroll = Vector2.Zero;

		bool _stopLoop;

		//--------------------------------------------------------------------------------

		BackgroundEditor() : base()
		{
			RootWidget = new LayoutBox(null);
			RootWidget.AnchorRect = AnchorPresets.Fill;
			RootWidget.NineSlice.SelfActive = false;
			RootWidget.NineSlice.Flags = 0;
			RootWidget.NineSlice.Borders = new Borders(0);

			RootWidget.InputBlockMode = InputBlockMode.Never;

			_scene = new SceneRoot();
			SceneCamera camera;
			_scene.Components.Add(camera = new SceneCamera());

			var viewport = new SceneViewport(null, camera);
			viewport.ClearColor = null;
			viewport.ForcePixelOrthographicLens = true;
			viewport.PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor / GlobalUIScale;

			var viewportWidget = new SceneViewportWidget(viewport);
			viewportWidget.NineSlice.Flags = 0;
			viewportWidget.AnchorRect = AnchorPresets.Fill;
			RootWidget.AddChild(viewportWidget);

			_editorWindow = new QuickWindowBox(OnQuickGui);
			_editorWindow.NineSlice.Flags = NineSliceFlags.All | NineSliceFlags.Border;
			_editorWindow.DockMode = DockMode.Left;
			_editorWindow.Width = 500;
			_editorWindow.TitleText = "Background Editor";
			RootWidget.DockedChildren.Add(_editorWindow);

			// Reads the same key that Popped writes; a saved ID that no longer matches any style
			// leaves _style null, and the check below then picks Styles[0].
			if (Halfling.App.Preferences.TryGet<ID<BackgroundStyleRules>>("BackgroundEditorDefaultStyle", out var styleId))
			{
				if (GameApp.Rules.Game.Backgrounds.GetStyleByID(styleId) is { } styleById)
					_style = styleById;
			}

			if (_style == null)
				_style = GameApp.Rules.Game.Backgrounds.Styles[0];
		}

		//--------------------------------------------------------------------------------

		float IBackgroundScene.BackgroundDimOpacity => 0;
		/// <summary>
		/// The renderer reads these through IBackgroundScene. With zero dim opacity and no miniview
		/// it animates whenever Settings.AnimateBackgrounds is on, instead of caching a static
		/// image.
		/// </summary>
		SceneNode IBackgroundScene.CameraNode => _scene;
		float IBackgroundScene.MinCameraScale => GameApp.Rules.Simulation.Camera.MinScale;
		bool IBackgroundScene.IsRenderingMiniview => false;

		//--------------------------------------------------------------------------------

		protected override void PushedDelayed()
		{
			base.PushedDelayed();

			// Clears the flag so that a loop stopped by an earlier pop runs again on this push.
			_stopLoop = false;
			GenerateLoop();
		}

		//--------------------------------------------------------------------------------

		protected override void Popped()
		{
			base.Popped();

			App.Preferences.Set("BackgroundEditorDefaultStyle", _style.ID);
		}

		//--------------------------------------------------------------------------------

		protected override void PoppedDelayed()
		{
			base.PoppedDelayed();

			// The loop checks this flag only between passes, so a pass already awaiting its build
			// still swaps its renderer into the scene before the loop ends.
			_stopLoop = true;
		}

		//--------------------------------------------------------------------------------

		async void GenerateLoop()
		{
			while (!_stopLoop)
			{
				// Captures _style and _seed as they are when the pass starts: the style is written out
				// here, on the UI thread, and the pool thread builds from the copy read back from it,
				// so edits made in the editor meanwhile never reach a renderer half-done.
				OTFile f = new();
				App.ObjectTextSerializer.Write(f, _style);
				uint seed = _seed;
				// Passing this as the scene gives the renderer the editor's IBackgroundScene
				// values; the uint seed widens to the ulong parameter, and 0 is the render bucket.
				var renderer = await Task.Run(() => new BackgroundRenderer(this, App.ObjectTextSerializer.Read<BackgroundStyleRules>(f), seed, bucket: 0));
				
				// On the first pass there is no renderer to remove; later passes take the old one
				// out of the scene before disposing it.
				if (_bgRenderer != null)
				{
					_scene.Components.Remove(_bgRenderer);
					_bgRenderer.Dispose();
					_bgRenderer = null;
				}

				_bgRenderer = renderer;
				_scene.Components.Add(_bgRenderer);
			}
		}

		//--------------------------------------------------------------------------------

		void OnQuickGui(QuickGui gui)
		{
			using (gui.MenuBar())
			{
				using (gui.MenuCategory("Background"))
				{
					foreach (var style in GameApp.Rules.Game.Backgrounds.Styles)
					{
						var selected = style == _style;
						// Clicking the style that is already chosen does nothing; any other click
						// selects it, and the next generate pass builds from it.
						if (gui.MenuToggleItem(ToggleButton.Style.Button, style.ID.ToString(), selected) && !selected)
						{
							_style = style;
						}
					}

					gui.MenuSeparator();

					if (gui.MenuItem("Exit Editor"))
					{
						App.Director.PopState(this);
					}
				}
			}

			using (gui.LayoutRegion(null, QuickWidgetModifiers.Dock(DockMode.Top), QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight))
			{
				gui.Label("Seed", QuickWidgetModifiers.PercentileRect(0, 0, 20, 100));
				gui.UInt32EditField(ref _seed, QuickWidgetModifiers.PercentileRect(20, 0, 40, 100));
				if (gui.Button("Seed++", QuickWidgetModifiers.PercentileRect(60, 0, 20, 100)))
					_seed++;
				if (gui.Button("Random", QuickWidgetModifiers.PercentileRect(80, 0, 20, 100)))
					_seed = App.Rand.UInt32();
			}

			gui.EmptySpace(24);

			using (gui.ScrollRegion(LayoutAlgorithms.StretchTopToBottom, ref _scroll, 
					QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.DisableAutoHeight))
			{
				// Hands over the selected style object itself, an entry of the loaded rules'
				// Styles array, so whatever the field editor changes is the shared rules data.
				_ef.OnEditorGui(gui, null, _style, "ROOT", 0);
			}
		}

		//--------------------------------------------------------------------------------

		public override void Input()
		{
			base.Input();

			// Alt+F or the dev panel key shows or hides the window while the background keeps
			// drawing.
			if (App.Keyboard.HotkeyPressed(ViKey.LeftAlt.HotkeyUse(ViKey.F), ViKey.DevPanel, fullMatch: true))
			{
				_editorWindow.SelfActive = !_editorWindow.SelfActive;
			}

			if (App.Keyboard.ViEscape.WasPressed)
			{
				Halfling.App.Director.PopState(this);
			}
		}

		//--------------------------------------------------------------------------------

		protected override void Update(Action updateParent)
		{
			base.Update(updateParent);

			_scene.Update();
		}
	}
}
