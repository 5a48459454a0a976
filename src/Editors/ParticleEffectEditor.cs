/*
 * Runs a standalone editor state for particle effect rules, with several effect layers that all
 * play at once in one scene over a menu background. Each layer pairs a loaded or new
 * ParticleEffectRules with a particle system and an emitter on one shared scene node. OnQuickGui
 * edits the current layer's rules and a shared set of effect parameters. Update copies those
 * parameters into _ep every frame and pushes them as a data stack frame around the scene update.
 * Zoom, speed, background style and the open layer file paths persist through App.Preferences.
 */
using System.Windows.Forms;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Input;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Editors;

internal class ParticleEffectEditor : GuiRoot<LayoutBox>
{
  static readonly FilePath DEFAULT_PATH = Paths.DataFolder / "Effects" / "Particles";

  /// <summary>
  /// Lazily built single instance, so the editor state and its open layers survive between pushes
  /// of the state.
  /// </summary>
  static readonly Lazy<ParticleEffectEditor> s_instance = new(() => new ParticleEffectEditor());
  public static ParticleEffectEditor Instance => s_instance.Value;

  /// <summary>
  /// Never empty once the constructor finishes, so _layers[_curLayer] is always a valid lookup.
  /// </summary>
  readonly List<Layer> _layers = new();
  readonly EditorFactory _ef;
  readonly QuickWindowBox _editorWindow;
  readonly SceneRoot _scene;
  readonly SceneNode _camNode;
  readonly SceneNode _effectNode;
  readonly SceneViewport _viewport;
  readonly SceneViewportWidget _viewportWidget;
  MenuBackground _bg;
  ID<BackgroundStyleRules> _curBgStyle;
  /// <summary>
  /// Index into _layers of the layer shown and edited in the GUI.
  /// </summary>
  int _curLayer;
  /// <summary>
  /// Parameters pushed as a data stack frame around scene updates and one-shot emissions, refilled
  /// from _eep before each use.
  /// </summary>
  readonly MediaEffectParams _ep = new();
  /// <summary>
  /// GUI-editable copy of the effect parameters, copied into _ep by SetTo.
  /// </summary>
  readonly EditableEffectParams _eep = new();

#pragma warning disable CS8618 // Non-nullable field must contain a value.
  private ParticleEffectEditor() : base(null)
#pragma warning restore CS8618 // Non-nullable field must contain a value.
  {
    RootWidget = new LayoutBox
    {
      AnchorRect = Halfling.Gui.AnchorPresets.Fill,
      NineSlice = { SelfActive = false, Flags = NineSliceFlags.None, Borders = new Borders(0) },
      InputBlockMode = InputBlockMode.None,
    };

    // Falls back to the first configured background style when no preference is stored.
    _curBgStyle = App.Preferences.Get("ParticleEffectEditorBackgroundStyle", GameApp.Rules.Game.Backgrounds.Styles[0].ID);
    CreateBackground();

    _editorWindow = new QuickWindowBox(OnQuickGui) {
      NineSlice = { Flags = NineSliceFlags.Top | NineSliceFlags.Right },
      DockMode = DockMode.Left,
      Width = 500,
      TitleText = "Particle Effect Editor"
    };
    RootWidget.DockedChildren.Add(_editorWindow);

    _ef = new EditorFactory();

    _scene = new SceneRoot();
    _scene.Clock.ScaleFactor = App.Preferences.Get("ParticleEffectEditorSpeed", 1f);

    _camNode = new SceneNode();
    var cam = new SceneCamera();
    _camNode.Components.Add(cam);
    _camNode.UniformScale = App.Preferences.Get("ParticleEffectEditorScale", 1f);
    _scene.Children.Add(_camNode);

    _effectNode = new SceneNode
    {
      Parent = _scene
    };

    // Reopens the layers saved by Popped, skipping paths that no longer exist and logging files
    // that fail to parse instead of aborting startup.
    if (App.Preferences.ContainsKey("ParticleEffectEditorLayers"))
    {
      foreach (var filepath in App.Preferences.Get<AbsolutePath[]>("ParticleEffectEditorLayers"))
      {
        if (File.Exists(filepath))
        {
          try
          {
            var oFile = new OTFile(filepath);
            var effect = App.ObjectTextSerializer.Read<ParticleEffectRules>(oFile);
            _layers.Add(new Layer(effect, _effectNode, _layers.Count) {
              Name = oFile.FilePath.FilenameWithoutExtension,
              Filepath = oFile.FilePath
            });
          }
          catch (Exception ex)
          {
            Halfling.Logging.Logger.Log(ex.ToString());
          }
        }
      }
    }

    // Guarantees at least one layer, so the GUI and Update can index _layers[_curLayer] without
    // checks.
    if (_layers.Count == 0)
    {
      _layers.Add(new Layer(_effectNode, 0));
    }

    {
      var vp = new SceneViewport(null, cam) {
        ClearColor = null,
        ForcePixelOrthographicLens = true,
        PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor / GlobalUIScale
      };
      _viewport = vp;
      _viewportWidget = new SceneViewportWidget(vp) {
        NineSlice = { Flags = NineSliceFlags.None },
        AnchorRect = Halfling.Gui.AnchorPresets.Fill,
      };
      _viewportWidget.ViewportController.UseRenderTarget = true;
      _viewportWidget.ViewportController.RenderTargetDepthStencil = true;
      RootWidget.AddChild(_viewportWidget);
    }
  }

  /// <summary>
  /// Remembers only layers that have a file path, i.e. ones loaded or saved; layers created with
  /// New and never saved are dropped.
  /// </summary>
  protected override void Popped()
  {
    var filepaths = new List<AbsolutePath>();
    foreach (var layer in _layers)
    {
      if (layer.Filepath != null)
      {
        filepaths.Add(layer.Filepath);
      }
    }
    App.Preferences.Set("ParticleEffectEditorLayers", filepaths.ToArray());
  }

  void OnQuickGui(QuickGui gui)
  {
    gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

    using (gui.MenuBar())
    {
      using (gui.MenuCategory("Layers"))
      {
        // The new selection is applied after the loop, so a click is taken from this frame's
        // toggles rather than changing _curLayer while the items are still being drawn.
        var newLayerNum = _curLayer;
        for (var i = 0; i < _layers.Count; ++i)
        {
          if (gui.MenuToggleItem(ToggleButton.Style.Radio, _layers[i].ToString(), _curLayer == i) && _curLayer != i)
          {
            newLayerNum = i;
          }
        }
        _curLayer = newLayerNum;

        gui.MenuSeparator();

        if (gui.MenuItem("New"))
        {
          // A new layer's number is its index, which keeps LayerNum equal to its position in
          // _layers.
          _layers.Add(new Layer(_effectNode, _layers.Count));
        }
        if (gui.MenuItem("Load"))
        {
          var layer = LoadLayerFromFile(_layers.Count);
          if (layer != null)
          {
            _layers.Add(layer);
          }
        }
      }
      using (gui.MenuCategory("File"))
      {
        // The replaced layer is destroyed first, which detaches its system and emitter from the
        // shared node.
        if (gui.MenuItem("New (Replace Current Layer)"))
        {
          _layers[_curLayer].Destroy();
          _layers[_curLayer] = new Layer(_effectNode, _curLayer);
        }
        if (gui.MenuItem("Load (Replace Current Layer)"))
        {
          var layer = LoadLayerFromFile(_curLayer);
          if (layer != null)
          {
            _layers[_curLayer].Destroy();
            _layers[_curLayer] = layer;
          }
        }
        if (gui.MenuItem("Save Current Layer As"))
        {
          OnSaveAs();
        }
        // Hidden while only one layer remains, so the list never becomes empty.
        if (_layers.Count > 1 && gui.MenuItem("Close Current Layer"))
        {
          _layers[_curLayer].Destroy();
          _layers.RemoveAt(_curLayer);
          // Clamps the index after removal: with three layers and index 2 closed, _curLayer
          // becomes Min(2, 1) = 1; LayerNum is then renumbered so default names stay in sequence.
          _curLayer = Mathx.Min(_curLayer, _layers.Count - 1);
          for (var i = 0; i < _layers.Count; ++i)
          {
            _layers[i].LayerNum = i;
          }
        }

        gui.MenuSeparator();

        if (gui.MenuItem("Exit Editor"))
        {
          App.Director.PopState(this);
        }
      }
      using (gui.MenuCategory("View"))
      {
        using (gui.MenuSubCategory("Zoom"))
        {
          // The field shows the reciprocal of the camera scale, so entering 2 sets UniformScale to
          // 0.5.
          _camNode.UniformScale = 1.0f / gui.SingleEditField(1.0f / _camNode.UniformScale, gui.MinAutoWidth(100f));
          App.Preferences.Set("ParticleEffectEditorScale", _camNode.UniformScale);
        }
        using (gui.MenuSubCategory("Speed"))
        {
          _scene.Clock.ScaleFactor = gui.SingleEditField(_scene.Clock.ScaleFactor, gui.MinAutoWidth(100f));
          App.Preferences.Set("ParticleEffectEditorSpeed", _scene.Clock.ScaleFactor);
        }
        using (gui.MenuSubCategory("Background"))
        {
          foreach (var bgStyle in GameApp.Rules.Game.Backgrounds.Styles)
          {
            bool curBgStyle = bgStyle.ID == _curBgStyle;
            var newBgStyle = gui.MenuToggleItem(ToggleButton.Style.Radio, bgStyle.ID.ToString(), curBgStyle);
            if (newBgStyle && !curBgStyle)
            {
              _curBgStyle = bgStyle.ID;
              App.Preferences.Set("ParticleEffectEditorBackgroundStyle", bgStyle.ID);
              CreateBackground();
            }
          }
        }
      }
    }

    // ToString shows the file name if there is one, otherwise "Layer n" with n counting from 1.
    gui.Label($"{_layers[_curLayer]}", gui.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
    gui.Label($"Particles (Current Layer): {_layers[_curLayer].System.ParticleCount}", gui.TextAlignLeft);
    gui.Label($"Particles (Total): {_layers.Sum(layer => layer.System.ParticleCount)}", gui.TextAlignLeft);

    if (gui.Button("Emit One-Shot"))
    {
      EmitOneShot();
    }

    gui.MenuSeparator(gui.Height(12));
    gui.Label("PARTICLE EFFECT", gui.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
    // The rules object is edited in place, and Update reads it each frame, so changes take effect
    // live.
    _ef.OnEditorGui(gui, null, _layers[_curLayer].Rules, "ROOT", EditorFlags.None);

    gui.MenuSeparator(gui.Height(12));
    gui.Label("EFFECT PARAMETERS", gui.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
    _ef.OnEditorGui(gui, null, _eep, "ROOT", EditorFlags.None);
  }

  /// <summary>
  /// Starts one delayed emission per layer; each runs on its own as an async void method, so layers
  /// fire in the order their delays expire, not in list order.
  /// </summary>
  void EmitOneShot()
  {
    _eep.SetTo(_ep);
    async void EmitDelayed(Layer layer)
    {
      // The delay is timed on App.Clock, not the scene clock, so the Speed setting does not
      // stretch it.
      await App.Clock.UntilElapsed(layer.Rules.Delay.GetValue((Garvetix.Ships.Parts.Part?)null));
      // _ep is pushed again here because the emission runs outside Update's frame.
      using (DataStack.PushStackFrame(_ep))
      {
        layer.Emitter.EmissionScale = GetEmissionScale(layer);
        // Real-time layers use the application's frame time; others use the scene clock, which the
        // Speed setting scales.
        layer.Emitter.EmitOneShot(layer.Rules.UseRealTime ? App.Clock.DeltaTime : _scene.Clock.DeltaTime);
      }
    }
    foreach (var layer in _layers)
    {
      EmitDelayed(layer);
    }
  }

  /// <summary>
  /// One effect layer: its rules plus the particle system and emitter it adds to the shared effect
  /// node.
  /// </summary>
  class Layer
  {
    public string? Name;
    public AbsolutePath Filepath = null!;

    public readonly ParticleEffectRules Rules;
    public readonly SimParticleSystem System;
    public readonly SceneParticleEmitter Emitter;

    /// <summary>
    /// Only read by ToString for the default name; reassigned when layers are closed.
    /// </summary>
    public int LayerNum
    {
      private get;
      set;
    }

    public Layer(ParticleEffectRules rules, SceneNode node, int layerNum)
    {
      Rules = rules;
      // The system is built from the rules' settings at construction; Update copies the rules'
      // capture, bucket and real-time settings onto it again every frame.
      System = new SimParticleSystem(App.Graphics, Rules.Def, Rules.CaptureBackBuffer) {
        RenderInWorldSpace = true,
        UpdateBucket = 0,
        RenderBucket = Rules.Bucket.ToRenderBucket(),
        UpdateInRealTime = Rules.UseRealTime,
      };
      node.Components.Add(System);
      // UpdateBucket 1 versus the system's 0 separates the emitter's and the system's update
      // buckets.
      Emitter = new SceneParticleEmitter(Rules.EmitterDef, System) {
        UpdateBucket = 1,
        EmitInRealTime = Rules.UseRealTime,
      };
      node.Components.Add(Emitter);
      LayerNum = layerNum;
    }

    public Layer(SceneNode node, int layerNum) : this(new ParticleEffectRules(), node, layerNum)
    {
    }

    /// <summary>
    /// Detaches both components from the node and disposes the system; the layer is not usable
    /// afterwards.
    /// </summary>
    public void Destroy()
    {
      System.Node = null!;
      System.Dispose();
      Emitter.Node = null!;
    }

    public override string ToString() => Name ?? $"Layer {LayerNum + 1}";
  }
  class EditableEffectParams : ICustomEffectShape
  {
    bool ICustomEffectShape.IntersectsWith(RotRect rr) => CustomShapeRect.IntersectsWith(in rr);
    bool ICustomEffectShape.IntersectsWith(Circle c) => CustomShapeRect.IntersectsWith(in c);
    Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point) => CustomShapeRect.ClampPoint(point);
    Vector2 ICustomEffectShape.GetRandomPoint(Halfling.Random.Rand rand) => rand.PointInside(CustomShapeRect);
    Vector2 ICustomEffectShape.GetEndPoint() => EndPoint;

    public float Intensity = 1.0f;
    public Vector2 WorldVelocity = Vector2.Zero;
    public Vector2 FrameOfReference = Vector2.Zero;
    public float BeamLength = 1.0f;
    public float RoofOpacity = 0.0f;
    public Rect CustomShapeRect = new(0, 0, 1, 1);
    public Vector2 EndPoint = Vector2.Zero;
    public bool IsPenetrating;

    /// <summary>
    /// Registers this object as the custom shape and copies the scalar fields; EndPoint and
    /// CustomShapeRect are not copied but are read through the shape interface.
    /// </summary>
    public void SetTo(MediaEffectParams fxParams)
    {
      fxParams.CustomShape = this;
      fxParams.Intensity = Intensity;
      fxParams.WorldVelocity = WorldVelocity;
      fxParams.FrameOfReference = FrameOfReference;
      fxParams.RoofOpacity = RoofOpacity;
      fxParams.IsPenetrating = IsPenetrating;
      fxParams.BeamLength = BeamLength;
    }
  }

  /// <summary>
  /// Replaces any existing background with a fresh one using a new random key and keeps it at index
  /// 0, ahead of the viewport widget in the child list.
  /// </summary>
  void CreateBackground()
  {
    if (_bg != null)
    {
      RootWidget.Children.Remove(_bg);
      _bg.Dispose();
    }
    _bg = new MenuBackground(new BackgroundKey(_curBgStyle, App.Rand.UInt64()), null, null)
    {
      MovingBackground = false
    };
    _bg.ViewportController.UseRenderTarget = true;
    _bg.ViewportController.RenderTargetDepthStencil = true;
    RootWidget.Children.Insert(0, _bg);
  }

  /// <summary>
  /// The argument is the LayerNum for the new layer. Returns null when the dialog is cancelled or
  /// the file fails to parse; the error message is escaped and shown as plain text in a pushed
  /// dialog.
  /// </summary>
  Layer? LoadLayerFromFile(int layer)
  {
    var dialog = new OpenFileDialog
    {
      InitialDirectory = new AbsolutePath(DEFAULT_PATH),
      Filter = "Rules files (*.rules)|*.rules",
      RestoreDirectory = true
    };

    if (dialog.ShowDialog() != DialogResult.OK)
    {
      return null;
    }
    try
    {
      var oFile = new OTFile(dialog.FileName);
      var effect = App.ObjectTextSerializer.Read<ParticleEffectRules>(oFile);
      return new Layer(effect, _effectNode, layer) {
        Name = oFile.FilePath.FilenameWithoutExtension,
        Filepath = oFile.FilePath
      };
    }
    catch (Exception ex)
    {
      var dlg = new OneButtonDialog(ex.Message.EscapeForXml());
      dlg.MessageLabel.TextRenderer.XmlFormatting = false;
      App.Director.PushState(dlg);
      return null;
    }
  }

  void OnSaveAs()
  {
    var dialog = new SaveFileDialog
    {
      InitialDirectory = new AbsolutePath(DEFAULT_PATH),
      Filter = "Rules files (*.rules)|*.rules",
      RestoreDirectory = true
    };

    if (dialog.ShowDialog() == DialogResult.OK)
    {
      SaveToFile(dialog.FileName);
    }
  }

  /// <summary>
  /// Writes the current layer's rules and, on success, names the layer after the file and stores
  /// its path so Popped remembers it; failures are logged and shown in a dialog.
  /// </summary>
  void SaveToFile(AbsolutePath path)
  {
    try
    {
      var oFile = new OTFile
      {
        FilePath = path
      };
      // The rules are written with MediaEffectRules as the declared type.
      App.ObjectTextSerializer.Write(oFile, _layers[_curLayer].Rules, typeof(MediaEffectRules));
      _layers[_curLayer].Name = oFile.FilePath.FilenameWithoutExtension;
      _layers[_curLayer].Filepath = oFile.FilePath;
      oFile.Format(OTFormatters.HumanReadable);
      oFile.Save();
    }
    catch (Exception ex)
    {
      Halfling.Logging.Logger.Log(ex.ToString());
      OneButtonDialog.Show(ex.Message.EscapeForXml(), null);
    }
  }

  /// <summary>
  /// The whole update, including parameter refresh and scene time, is skipped while
  /// App.Keyboard.ViSpace is true.
  /// </summary>
  protected override void Update(System.Action updateParent)
  {
    if (!App.Keyboard.ViSpace)
    {
      _eep.SetTo(_ep);
      // Copies the rules' settings onto each layer's system and emitter every frame, so GUI edits
      // apply without rebuilding the layer.
      foreach (var layer in _layers)
      {
        layer.Emitter.EmissionScale = GetEmissionScale(layer);
        layer.System.CaptureFrontBuffer = layer.Rules.CaptureBackBuffer;
        layer.System.RenderBucket = layer.Rules.Bucket.ToRenderBucket();
        layer.System.UpdateInRealTime = layer.Rules.UseRealTime;
        layer.Emitter.EmitInRealTime = layer.Rules.UseRealTime;
      }
      using (DataStack.PushStackFrame(_ep))
      {
        _scene.Update();
      }
    }
  }

  /// <summary>
  /// Starts at 1 and multiplies in each enabled factor: with intensity 2 and beam length 3 both
  /// enabled the scale is 6; each part-size flag adds a fixed factor of 4, so both together give
  /// 16.
  /// </summary>
  float GetEmissionScale(Layer layer)
  {
    var scale = 1f;
    if (layer.Rules.ScaleEmissionWithIntensity)
    {
      scale *= _ep.Intensity;
    }
    if (layer.Rules.ScaleEmissionWithBeamLength)
    {
      scale *= _ep.BeamLength;
    }
    if (layer.Rules.ScaleEmissionWithWorldVelocity)
    {
      scale *= _ep.WorldVelocity.Length;
    }
    if (layer.Rules.ScaleEmissionWithPartSize)
    {
      // Fake the part having 16 PartPixels of width
      scale *= 16.0f * 0.25f;
    }
    if (layer.Rules.ScaleEmissionWithPartPhysicalSize)
    {
      // Fake the part having 16 PartPixels of width
      scale *= 16.0f * 0.25f;
    }
    return scale;
  }
}
