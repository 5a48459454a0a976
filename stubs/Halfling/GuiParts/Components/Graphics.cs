// Stands in for the missing Halfling engine: the drawing components of widgets (Halfling.Gui.Components.Graphics):
// sprites, nine-slices, text renderers and delegated renderers. Nothing is drawn on screen; each keeps the rect,
// sprite, colour and text settings the game gives it, and a delegated renderer calls the game's draw callback.
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;

namespace Halfling.Gui.Components.Graphics;

/// <summary>A rect provider computed by a function.</summary>
sealed class FuncRectProvider : IRectProvider
{
	readonly Func<Rect> _get;
	public FuncRectProvider(Func<Rect> get) => _get = get;
	public Rect ScreenRect => _get();
}

/// <summary>One sprite of the GUI: what is drawn (texture, UV rect, shader, colour) and where (its rect provider).</summary>
public class GuiSprite : IRectProvider
{
	public GuiSprite(IRectProvider rectProvider)
	{
		RectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
	}

	public IRectProvider RectProvider { get; set; }
	public Rect ScreenRect => RectProvider.ScreenRect;
	public Texture? Texture { get; set; }
	public Shader? Shader { get; set; }
	public Rect UVRect { get; set; } = new Rect(0, 0, 1, 1);
	public Color Color { get; set; } = Color.White;
	/// <summary>The colour multiplied into the sprite's vertices: the same as Color.</summary>
	public Color VertexColor { get => Color; set => Color = value; }
	public ShaderConstantCollection? ShaderConstants { get; set; }

	public void CopySettingsFrom(GuiSprite source)
	{
		Texture = source.Texture;
		Shader = source.Shader;
		UVRect = source.UVRect;
		Color = source.Color;
	}
}

/// <summary>
/// A nine-slice: a rect cut into corners, edges and centre. Its rect is the provided rect grown by Bleed and
/// shrunk by ProvidedRectPadding; the inner rect is that rect less the Borders.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetNineSlice : WidgetComponent, IRectProvider, IDesiredSizeProvider
{
	public WidgetNineSlice(IRectProvider rectProvider)
	{
		RectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
		TopLeftSprite = MakeSprite(0, 0);
		TopSprite = MakeSprite(1, 0);
		TopRightSprite = MakeSprite(2, 0);
		LeftSprite = MakeSprite(0, 1);
		CenterSprite = MakeSprite(1, 1);
		RightSprite = MakeSprite(2, 1);
		BottomLeftSprite = MakeSprite(0, 2);
		BottomSprite = MakeSprite(1, 2);
		BottomRightSprite = MakeSprite(2, 2);
	}

	public IRectProvider RectProvider { get; set; }

	[Serialize(Optional = true)] public NineSliceFlags Flags { get; set; } = NineSliceFlags.All;
	[Serialize(Optional = true)] public Borders Borders { get; set; }
	[Serialize(Optional = true)] public Borders Bleed { get; set; }
	[Serialize(Optional = true)] public Borders ProvidedRectPadding { get; set; }
	[Serialize(Optional = true)] public Color Color { get; set; } = Color.White;

	[Serialize(Optional = true)]
	public Texture? Texture
	{
		get => CenterSprite.Texture;
		set
		{
			foreach (var s in Sprites)
				s.Texture = value;
		}
	}

	[Serialize(Optional = true)]
	public Shader? Shader
	{
		get => CenterSprite.Shader;
		set
		{
			foreach (var s in Sprites)
				s.Shader = value;
		}
	}

	public GuiSprite TopLeftSprite { get; }
	public GuiSprite TopSprite { get; }
	public GuiSprite TopRightSprite { get; }
	public GuiSprite LeftSprite { get; }
	public GuiSprite CenterSprite { get; }
	public GuiSprite RightSprite { get; }
	public GuiSprite BottomLeftSprite { get; }
	public GuiSprite BottomSprite { get; }
	public GuiSprite BottomRightSprite { get; }

	public IEnumerable<GuiSprite> Sprites => new[] { TopLeftSprite, TopSprite, TopRightSprite, LeftSprite, CenterSprite, RightSprite, BottomLeftSprite, BottomSprite, BottomRightSprite };

	public Rect ScreenRect
	{
		get
		{
			var r = RectProvider.ScreenRect;
			var b = Bleed;
			var p = ProvidedRectPadding;
			float x1 = r.X - b.Left + p.Left, y1 = r.Y - b.Top + p.Top;
			float x2 = r.X + r.Width + b.Right - p.Right, y2 = r.Y + r.Height + b.Bottom - p.Bottom;
			return new Rect(x1, y1, x2 - x1, y2 - y1);
		}
	}

	public Rect InnerScreenRect
	{
		get
		{
			var r = ScreenRect;
			var b = Borders;
			return new Rect(r.X + b.Left, r.Y + b.Top, r.Width - b.Left - b.Right, r.Height - b.Top - b.Bottom);
		}
	}

	/// <summary>The least size that shows both borders.</summary>
	public Vector2 DesiredScreenSize => new Vector2(Borders.Left + Borders.Right, Borders.Top + Borders.Bottom);

	GuiSprite MakeSprite(int column, int row) => new GuiSprite(new FuncRectProvider(() => SliceRect(column, row)));

	Rect SliceRect(int column, int row)
	{
		var outer = ScreenRect;
		var inner = InnerScreenRect;
		float[] xs = { outer.X, inner.X, inner.X + inner.Width, outer.X + outer.Width };
		float[] ys = { outer.Y, inner.Y, inner.Y + inner.Height, outer.Y + outer.Height };
		return new Rect(xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row]);
	}

	public void CopySettingsFrom(WidgetNineSlice source)
	{
		base.CopySettingsFrom(source);
		Flags = source.Flags;
		Borders = source.Borders;
		Bleed = source.Bleed;
		ProvidedRectPadding = source.ProvidedRectPadding;
		Color = source.Color;
		var mine = Sprites.ToArray();
		var theirs = source.Sprites.ToArray();
		for (int i = 0; i < mine.Length; i++)
			mine[i].CopySettingsFrom(theirs[i]);
	}

	public override void CopySettingsFrom(WidgetComponent source)
	{
		if (source is WidgetNineSlice ns)
			CopySettingsFrom(ns);
		else
			base.CopySettingsFrom(source);
	}
}

/// <summary>A nine-slice used as a clip mask for what is drawn inside it.</summary>
public class NineSlicedMask : WidgetNineSlice
{
	public NineSlicedMask(IRectProvider rectProvider) : base(rectProvider) { }
}

/// <summary>One sprite drawn in a rect, scaled by ScaleMode.</summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetSingleSprite : WidgetComponent, IRectProvider, IDesiredSizeProvider, ISprite
{
	public WidgetSingleSprite(IRectProvider rectProvider)
	{
		RectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
	}

	public WidgetSingleSprite(IRectProvider rectProvider, ISprite? sprite) : this(rectProvider)
	{
		if (sprite != null)
			CopySpriteFrom(sprite);
	}

	public IRectProvider RectProvider { get; set; }
	public Rect ScreenRect => RectProvider.ScreenRect;

	public ISprite? Sprite { get; private set; }
	[Serialize(Optional = true)] public Texture? Texture { get; set; }
	[Serialize(Optional = true)] public Shader? Shader { get; set; }
	[Serialize(Optional = true)] public Rect UVRect { get; set; } = new Rect(0, 0, 1, 1);
	[Serialize(Optional = true)] public Color Color { get; set; } = Color.White;
	[Serialize(Optional = true)] public SpriteScaleMode ScaleMode { get; set; }
	public ShaderConstantCollection? ShaderConstants { get; set; }

	/// <summary>The size of the sprite shown (its texture's when it has no sprite).</summary>
	public Vector2 Size => Sprite?.Size ?? Texture?.Size ?? Vector2.Zero;

	public Vector2 DesiredScreenSize => Size;

	/// <summary>Shows the sprite (nothing when null).</summary>
	public void CopySpriteFrom(ISprite? sprite)
	{
		if (sprite is WidgetSingleSprite other)
		{
			CopySpriteFrom(other);
			return;
		}
		Sprite = sprite;
		Texture = sprite?.Texture;
		Shader = sprite?.Shader;
	}

	/// <summary>Shows what the other sprite shows (nothing when null).</summary>
	public void CopySpriteFrom(WidgetSingleSprite? source)
	{
		if (source == null)
		{
			CopySpriteFrom((ISprite?)null);
			return;
		}
		Sprite = source.Sprite;
		Texture = source.Texture;
		Shader = source.Shader;
		UVRect = source.UVRect;
	}

	public void CopySettingsFrom(WidgetSingleSprite source)
	{
		base.CopySettingsFrom(source);
		CopySpriteFrom(source);
		Color = source.Color;
		ScaleMode = source.ScaleMode;
	}

	public override void CopySettingsFrom(WidgetComponent source)
	{
		if (source is WidgetSingleSprite s)
			CopySettingsFrom(s);
		else
			base.CopySettingsFrom(source);
	}
}

/// <summary>Text drawn in a rect: where it comes from (a text provider) and how it is laid out.</summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetTextRenderer : WidgetComponent, IRectProvider, IDesiredSizeProvider
{
	ITextProvider? _textProvider;

	public WidgetTextRenderer(IRectProvider rectProvider)
	{
		RectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
	}

	public IRectProvider RectProvider { get; set; }
	public Rect ScreenRect => RectProvider.ScreenRect;

	public ITextProvider? TextProvider
	{
		get => _textProvider;
		set
		{
			if (ReferenceEquals(_textProvider, value))
				return;
			var old = Text;
			_textProvider = value;
			if (old != Text)
				TextChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public string Text
	{
		get => _textProvider?.Text ?? "";
		set => TextProvider = new SimpleTextProvider(value ?? "");
	}

	public event EventHandler? TextChanged;

	[Serialize(Optional = true)] public Font? Font { get; set; }
	[Serialize(Optional = true)] public int FontSize { get; set; } = 16;
	[Serialize(Optional = true)] public FontStyle FontStyle { get; set; }
	[Serialize(Optional = true)] public Color Color { get; set; } = Color.White;
	[Serialize(Optional = true)] public Color BackgroundColor { get; set; } = Color.TransparentWhite;
	[Serialize(Optional = true)] public HAlignment HAlignment { get; set; }
	[Serialize(Optional = true)] public VAlignment VAlignment { get; set; }
	[Serialize(Optional = true)] public VAlignment InternalLineAlignment { get; set; }
	[Serialize(Optional = true)] public OversizeMode OversizeMode { get; set; }
	[Serialize(Optional = true)] public Borders Padding { get; set; }
	[Serialize(Optional = true)] public bool XmlFormatting { get; set; }
	[Serialize(Optional = true)] public bool Clip { get; set; } = true;

	/// <summary>The text with any XML markup taken out when XmlFormatting is on.</summary>
	public string PlainText => XmlFormatting ? System.Text.RegularExpressions.Regex.Replace(Text, "<[^>]*>", "") : Text;

	/// <summary>An estimate of the text's size: half the font size a character, 1.25 font sizes a line, plus padding.</summary>
	public Vector2 DesiredScreenSize
	{
		get
		{
			var lines = PlainText.Split('\n');
			int longest = lines.Max(l => l.Length);
			var p = Padding;
			return new Vector2(longest * FontSize * 0.5f + p.Left + p.Right, lines.Length * FontSize * 1.25f + p.Top + p.Bottom);
		}
	}

	public void CopySettingsFrom(WidgetTextRenderer source)
	{
		base.CopySettingsFrom(source);
		Font = source.Font;
		FontSize = source.FontSize;
		FontStyle = source.FontStyle;
		Color = source.Color;
		BackgroundColor = source.BackgroundColor;
		HAlignment = source.HAlignment;
		VAlignment = source.VAlignment;
		InternalLineAlignment = source.InternalLineAlignment;
		OversizeMode = source.OversizeMode;
		Padding = source.Padding;
		XmlFormatting = source.XmlFormatting;
		Clip = source.Clip;
	}

	public override void CopySettingsFrom(WidgetComponent source)
	{
		if (source is WidgetTextRenderer t)
			CopySettingsFrom(t);
		else
			base.CopySettingsFrom(source);
	}

	public override string ToString() => Text;
}

/// <summary>The game's draw callback: graphics, the rect in pixels, the rect in UI units and the colour scale.</summary>
public delegate void WidgetRenderCallback(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale);

/// <summary>A component that draws by calling back into the game each frame its widget is drawn.</summary>
public class WidgetDelegatedRenderer : WidgetComponent
{
	public WidgetDelegatedRenderer(WidgetRenderCallback render, IRectProvider rectProvider)
	{
		Render = render ?? throw new ArgumentNullException(nameof(render));
		RectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
	}

	public WidgetRenderCallback Render { get; set; }
	public IRectProvider RectProvider { get; set; }

	public override void Draw()
	{
		if (!IsActive)
			return;
		var widget = Widget!;
		var uiRect = RectProvider.ScreenRect;
		var root = widget.Root;
		var pixelRect = root != null ? root.TransformToPixels(uiRect) : uiRect;
		Render(App.Graphics, (IntRect)pixelRect, uiRect, widget.RenderSettings.ColorScale);
	}
}
