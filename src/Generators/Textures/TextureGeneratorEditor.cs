/*
 * Shows a generated texture full-screen behind a right-docked quick-GUI window where a
 * TextureGenerator's rules, seed and output size are edited. The constructor builds the widgets
 * and reloads the last rules file named in preferences. Pushing the state starts a regeneration
 * loop; popping it stores the current save path and later stops the loop. Each pass serializes the
 * generator on the GUI thread and deserializes it inside a worker task, so the worker generates
 * from its own copy while the GUI keeps editing. File menu actions replace the generator, read or
 * write rules through ObjectText files or the clipboard, and export the current texture as a PNG.
 */
using static Halfling.App;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using Halfling.ObjectText;
using Halfling.Performance;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using System.Windows.Forms;
using Halfling;

// DO NOT FORMAT THIS FILE

namespace Garvetix.Generators.Textures {
	internal class TextureGeneratorEditor : Halfling.Gui.GuiRoot<Halfling.Gui.LayoutBox> {

		private static readonly Halfling.IO.FilePath DEFAULT_PATH = Paths.DataFolder / "backgrounds";
		/// <summary>
		/// The editor is built on first access to Instance, and that one instance, with its
		/// generator, seed and size, is reused on every push.
		/// </summary>
		private static readonly Lazy<TextureGeneratorEditor> s_instance = new(() => new TextureGeneratorEditor());
		public static TextureGeneratorEditor Instance => s_instance.Value;

		private readonly EditorFactory _ef;

		private readonly Halfling.Gui.Quick.QuickWindowBox _editorWindow;

		private TextureGenerator _gen;

		private Halfling.Geometry.IntVector2 _size = new(512, 512);
		private uint _seed;
		private Halfling.Graphics.Texture? _tex;
		private readonly Halfling.Gui.Image _img;
		private Halfling.Geometry.Vector2 _scroll;
		private string? _defaultSavePath;
		private bool _stopLoop;

		private TextureGeneratorEditor() : base() {
			RootWidget = new() { AnchorRect = Halfling.Gui.AnchorPresets.Fill, NineSlice = { SelfActive = false, Flags = Halfling.Gui.NineSliceFlags.None, Borders = new(0f) }, InputBlockMode = Halfling.Gui.InputBlockMode.PassThru };
			_img = new Halfling.Gui.Image() { AnchorRect = Halfling.Gui.AnchorPresets.Fill, Sprite = { ScaleMode = Halfling.Gui.SpriteScaleMode.Full } };
			RootWidget.AddChild(_img);

			// The border flags are every flag in All except Top and Bottom, found by subtracting
			// those two from All.
			_editorWindow = new(OnQuickGui) { NineSlice = { Flags = (Halfling.Gui.NineSliceFlags)(Halfling.Gui.NineSliceFlags.All - (Halfling.Gui.NineSliceFlags.Top | Halfling.Gui.NineSliceFlags.Bottom)) }, DockMode = Halfling.Gui.DockMode.Right, Width = 500, TitleText = "Texture Generator Editor" };
			RootWidget.DockedChildren.Add(_editorWindow);

			_ef = new();

			// The path is reloaded only if the file still exists. A file that exists but fails to
			// parse falls back to empty rules.
			App.Preferences.TryGet("TextureGeneratorEditorDefaultPath", out _defaultSavePath);
			if (_defaultSavePath != null && File.Exists(_defaultSavePath)) {
				try {
					_gen = App.ObjectTextSerializer.Read<TextureGenerator>(new OTFile(_defaultSavePath));
				} catch (Exception) {
					_gen = new();
					_defaultSavePath = null;
				}
			} else
				_gen = new();
		}

		protected override void PushedDelayed() {
			base.PushedDelayed();
			// The flag is cleared before the loop starts, so pushing the state again after a pop
			// runs a new loop.
			_stopLoop = false;
			GenerateLoop();
		}
		protected override void Popped() {
			base.Popped();
			// Storing the path here lets the constructor reopen the same rules file next time, as
			// long as that file still exists.
			App.Preferences.Set("TextureGeneratorEditorDefaultPath", _defaultSavePath);
		}
		protected override void PoppedDelayed() {
			base.PoppedDelayed();
			_stopLoop = true;
		}
		/// <summary>
		/// Regenerates continuously while the state is pushed, so edits, seed changes and size
		/// changes appear without a refresh action. Each pass waits for the previous one to finish,
		/// so at most one generation runs at a time. A pass whose generation throws keeps the
		/// previous texture.
		/// </summary>
		private async void GenerateLoop() {
			while (!_stopLoop) {
				// Writing _gen here and reading it back in the task gives the worker a separate
				// copy, so GUI edits made during a pass cannot change it.
				OTFile f = new();
				App.ObjectTextSerializer.Write(f, _gen);

				Halfling.Graphics.Texture newTex;
				try {
					newTex = await Task.Run(() => {
						var gen = App.ObjectTextSerializer.Read<TextureGenerator>(f);
						return gen.Generate(_size, _seed);
					});
				} catch (Exception) {
					// A failed pass leaves _tex and the image as they were, and the loop moves
					// straight to a new snapshot.
					continue;
				}
				// The old texture is disposed only once its replacement exists, so the image
				// always has a texture to copy from.
				_tex?.Dispose();
				_tex = newTex;
				_img.Sprite.CopySpriteFrom(_tex);
			}
		}

		private void OnQuickGui(QuickGui gui) {
			using (gui.MenuBar()) {
				using (gui.MenuCategory("File")) {
					if (gui.MenuItem("New")) {
						_gen = new TextureGenerator();
						_defaultSavePath = null;
					}
					if (gui.MenuItem("Load"))
						OnLoadFromFile();
					if (gui.MenuItem("Load From Clipboard"))
						OnLoadFromClipboard();
					// Save stays disabled until a path comes from preferences, Load or Save As;
					// New and clipboard loads clear the path.
					if (gui.MenuItem("Save", _defaultSavePath == null ? QuickWidgetModifiers.InputDisabled : null)) {
						var f = new OTFile();
						App.ObjectTextSerializer.Write(f, _gen);
						f.Format(OTFormatters.HumanReadable);
						f.SaveAs(_defaultSavePath);
					}
					if (gui.MenuItem("Save As"))
						OnSaveAs();
					if (gui.MenuItem("Save To Clipboard"))
						OnSaveToClipboard();
					// The PNG item only appears once at least one pass has produced a texture.
					if (_tex != null && gui.MenuItem("Save PNG")) {
						SaveFileDialog dialog = new();
						dialog.Filter = "PNG image files (*.png)|*.png";
						dialog.RestoreDirectory = true;
						if (dialog.ShowDialog() == DialogResult.OK)
							using (var td = _tex.ToData()) {
								td.SaveTo(dialog.FileName, Halfling.Graphics.ImageFileFormat.Png);
							}
					}
					gui.MenuSeparator();

					if (gui.MenuItem("Exit Editor"))
						App.Director.PopState(this);
				}
			}

			// The four seed widgets split the row by percent: 20 + 40 + 20 + 20 = 100.
			using (gui.LayoutRegion(null, QuickWidgetModifiers.Dock(Halfling.Gui.DockMode.Top), QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight)) {
				gui.Label("Seed", QuickWidgetModifiers.PercentileRect(0, 0, 20, 100));
				gui.UInt32EditField(ref _seed, QuickWidgetModifiers.PercentileRect(20, 0, 40, 100));
				if (gui.Button("Seed++", QuickWidgetModifiers.PercentileRect(60, 0, 20, 100)))
					_seed++;
				if (gui.Button("Random", QuickWidgetModifiers.PercentileRect(80, 0, 20, 100)))
					_seed = App.Rand.UInt32();
			}

			gui.EmptySpace(24);

			using (gui.ScrollRegion(Halfling.Gui.LayoutAlgorithms.StretchTopToBottom, ref _scroll, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.DisableAutoHeight)) {
				using (gui.InlineLabelLayout("Texture Size")) {
					// The size struct is edited through its IEditable interface and the returned
					// value is cast back and reassigned, because it is a value type.
					_size = (Halfling.Geometry.IntVector2)((IEditable)_size).OnEditorGui(gui, _ef);
				}

				// The factory edits _gen in place, and the next loop pass picks up the changes
				// through its snapshot.
				_ef.OnEditorGui(gui, null, _gen, "ROOT");
			}
		}

		private void OnLoadFromFile() {
			OpenFileDialog dialog = new();
			// DEFAULT_PATH is made absolute before it is given to the dialog as a string.
			dialog.InitialDirectory = (string)(Halfling.IO.FilePath)new Halfling.IO.AbsolutePath(DEFAULT_PATH);
			dialog.Filter = "Rules files (*.rules)|*.rules";
			dialog.RestoreDirectory = true;
			if (dialog.ShowDialog() != DialogResult.OK)
				return;

			try {
				var f = new OTFile(dialog.FileName);
				_gen = App.ObjectTextSerializer.Read<TextureGenerator>(f);
				// The path is set only after a successful read, so a failed load keeps both the
				// old generator and the old path.
				_defaultSavePath = dialog.FileName;
			} catch (Exception ex) {
				Halfling.Gui.Dialogs.OneButtonDialog dialog2 = new(ex.Message);
				// Turning off XmlFormatting shows the exception message as plain text instead of
				// treating it as formatting markup.
				dialog2.MessageLabel.TextRenderer.XmlFormatting = false;
				App.Director.PushState(dialog2);
			}
		}
		private void OnLoadFromClipboard() {
			// If the clipboard holds no text, the method returns and nothing changes.
			string? text = App.Platform.GetClipboardText();
			if (text == null)
				return;

			try {
				var f = new OTFile(new StringReader(text));
				_gen = App.ObjectTextSerializer.Read<TextureGenerator>(f);
				// Rules from the clipboard have no file, so Save stays disabled until Save As
				// picks one.
				_defaultSavePath = null;
			} catch (Exception ex) {
				Halfling.Gui.Dialogs.OneButtonDialog dialog2 = new(ex.Message);
				dialog2.MessageLabel.TextRenderer.XmlFormatting = false;
				App.Director.PushState(dialog2);
			}
		}
		private void OnSaveAs() {
			SaveFileDialog dialog = new();
			dialog.InitialDirectory = (string)(Halfling.IO.FilePath)new Halfling.IO.AbsolutePath(DEFAULT_PATH);
			dialog.Filter = "Rules files (*.rules)|*.rules";
			dialog.RestoreDirectory = true;
			if (dialog.ShowDialog() != DialogResult.OK)
				return;

			var f = new OTFile();
			App.ObjectTextSerializer.Write(f, _gen);
			f.Format(OTFormatters.HumanReadable);
			f.SaveAs(dialog.FileName);
			// Remembering the chosen file lets later Save clicks write to it without asking again.
			_defaultSavePath = dialog.FileName;
		}
		private void OnSaveToClipboard() {
			var f = new OTFile();
			App.ObjectTextSerializer.Write(f, _gen);
			f.Format(OTFormatters.HumanReadable);
			// The clipboard gets the same human-readable text that a .rules file would hold.
			App.Platform.SetClipboardText(f.GetDefiningText());
		}

		public override void Input() {
			base.Input();

			// This hotkey hides or shows only the editor window; the full-screen image stays
			// visible.
			if (Keyboard.HotkeyPressed(Halfling.Input.ViKey.T, Halfling.Input.ViKey.GUI_LEFT, true))
				_editorWindow.SelfActive = !_editorWindow.SelfActive;

			// Escape pops the state like Exit Editor does, which runs Popped to store the path and
			// then PoppedDelayed to stop the loop.
			if (Keyboard.ViEscape.WasPressed)
				App.Director.PopState(this);
		}
	}

}
