/*
 * Each request to build a planet goes through Generate: opening the screen, choosing a style,
 * changing the seed or pressing Generate. Generate reads the style and seed, builds the planet on
 * a worker task, and hands it to the PlanetPreview only if no later request was made meanwhile.
 * PlanetPreview owns the planet it shows and disposes it when replaced or cleared, which happens
 * when the screen is popped. The editor window's GUI edits the style object held in the rules, and
 * the screen's Update drives its own scene.
 */
using Garvetix.Data;
using Garvetix.Generators.Planets;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Input;
using Halfling.Scene2D;

namespace Garvetix.Editors;

/// <summary>
/// Developer screen that generates a planet from the chosen planet style and seed, and shows it
/// beside an editor of the style. Generate (or a new seed) builds the planet again with the edited
/// style; building runs off the frame thread and the newest planet replaces the shown one.
/// </summary>
internal class PlanetGeneratorEditor : GuiRoot<LayoutBox>
{
  /// <summary>
  /// Built on first use.
  /// </summary>
  static readonly Lazy<PlanetGeneratorEditor> s_instance = new(() => new PlanetGeneratorEditor());
  public static PlanetGeneratorEditor Instance => s_instance.Value;

  /// <summary>
  /// The planet is built at this pixel size and drawn as a rectangle of the same size, centred on
  /// the scene's origin.
  /// </summary>
  static readonly IntVector2 PLANET_PIXEL_SIZE = new(256, 256);

  readonly EditorFactory _ef = new();
  readonly QuickWindowBox _editorWindow;
  readonly SceneRoot _scene;
  readonly PlanetPreview _preview;

  ID<PlanetStyleRules> _styleID;
  uint _seed;
  Vector2 _scroll = Vector2.Zero;

  /// <summary>
  /// Counts generations, so a planet that finishes after a newer one was asked for is dropped.
  /// </summary>
  int _generation;

  PlanetGeneratorEditor() : base()
  {
    RootWidget = new LayoutBox(null);
    RootWidget.AnchorRect = AnchorPresets.Fill;
    RootWidget.NineSlice.SelfActive = false;
    RootWidget.NineSlice.Flags = 0;
    RootWidget.InputBlockMode = InputBlockMode.Never;

    _scene = new SceneRoot();
    SceneCamera camera;
    _scene.Components.Add(camera = new SceneCamera());
    _scene.Components.Add(_preview = new PlanetPreview());

    var viewport = new SceneViewport(null, camera);
    viewport.ForcePixelOrthographicLens = true;
    var viewportWidget = new SceneViewportWidget(viewport);
    viewportWidget.NineSlice.Flags = 0;
    viewportWidget.AnchorRect = AnchorPresets.Fill;
    RootWidget.AddChild(viewportWidget);

    _editorWindow = new QuickWindowBox(OnQuickGui);
    _editorWindow.NineSlice.Flags = NineSliceFlags.All | NineSliceFlags.Border;
    _editorWindow.DockMode = DockMode.Left;
    _editorWindow.Width = 500;
    _editorWindow.TitleText = "Planet Generator";
    RootWidget.DockedChildren.Add(_editorWindow);

    // Starts on the first style in the rules; with no styles at all, First throws and the editor
    // can't be built.
    _styleID = GameApp.Rules.Planets.Styles.Keys.First();
  }

  PlanetStyleRules Style => GameApp.Rules.Planets.Styles[_styleID];

  protected override void PushedDelayed()
  {
    base.PushedDelayed();
    Generate();
  }

  protected override void Popped()
  {
    base.Popped();
    _preview.SetPlanet(null);
  }

  async void Generate()
  {
    // Two quick requests get numbers 1 and 2; when planet 1 finishes, _generation is already 2, so
    // planet 1 is disposed and never shown.
    int generation = ++_generation;
    // Style and seed are read before the await, so the worker builds with the values of this
    // request even if the seed changes before it finishes.
    PlanetStyleRules style = Style;
    uint seed = _seed;
    Planet planet = await Task.Run(() => new Planet(style, PLANET_PIXEL_SIZE, seed));
    if (generation != _generation)
    {
      planet.Dispose();
      return;
    }
    _preview.SetPlanet(planet);
  }

  void OnQuickGui(QuickGui gui)
  {
    using (gui.MenuBar())
    {
      using (gui.MenuCategory("Planet"))
      {
        foreach (var styleID in GameApp.Rules.Planets.Styles.Keys)
        {
          bool selected = styleID == _styleID;
          // Clicking the style that is already selected does not build again.
          if (gui.MenuToggleItem(ToggleButton.Style.Button, styleID.ToString(), selected) && !selected)
          {
            _styleID = styleID;
            Generate();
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
      // Works on a copy, so the edit field, Seed++ and Random can all change it and one comparison
      // below starts a single rebuild.
      uint seed = _seed;
      gui.UInt32EditField(ref seed, QuickWidgetModifiers.PercentileRect(20, 0, 30, 100));
      if (gui.Button("Seed++", QuickWidgetModifiers.PercentileRect(50, 0, 15, 100)))
        seed++;
      if (gui.Button("Random", QuickWidgetModifiers.PercentileRect(65, 0, 15, 100)))
        seed = App.Rand.UInt32();
      if (seed != _seed)
      {
        _seed = seed;
        Generate();
      }
      // Builds again with the same seed, which is how edits to the style are shown.
      if (gui.Button("Generate", QuickWidgetModifiers.PercentileRect(80, 0, 20, 100)))
        Generate();
    }

    gui.EmptySpace(24);

    using (gui.ScrollRegion(LayoutAlgorithms.StretchTopToBottom, ref _scroll,
        QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.DisableAutoHeight))
    {
      // Edits go into the live style; Generate shows them.
      _ef.OnEditorGui(gui, null, Style, "ROOT", 0);
    }
  }

  public override void Input()
  {
    base.Input();

    if (App.Keyboard.ViEscape.WasPressed)
    {
      App.Director.PopState(this);
    }
  }

  protected override void Update(Action updateParent)
  {
    base.Update(updateParent);
    // The preview scene is not part of the GUI tree, so it is updated here every frame.
    _scene.Update();
  }

  /// <summary>
  /// Draws the current planet at the middle of the view, lit from the upper left.
  /// </summary>
  sealed class PlanetPreview : SceneComponent
  {
    Planet? _planet;

    public void SetPlanet(Planet? planet)
    {
      // Disposes the planet it replaces, so Popped passing null frees the shown planet.
      _planet?.Dispose();
      _planet = planet;
    }

    protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
    {
      if (_planet == null)
        return;
      var size = new Vector2(PLANET_PIXEL_SIZE.X, PLANET_PIXEL_SIZE.Y);
      var rect = new RotRect(-size / 2, size, Direction.Zero);
      // The light comes from the upper left, as in the class summary.
      _planet.Draw(rect, new Vector3(-1, -1, 1), App.Clock.Time);
    }
  }
}
