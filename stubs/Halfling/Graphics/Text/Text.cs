// Stand-in for the missing Halfling engine: text drawing (Font, TextRenderer, TextBuilder, TextAssetLibrary) and its alignment and sizing enums. Text is measured with plain fixed metrics and drawn nowhere.
using System.Text;
using System.Xml;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Serialization.Generic;

namespace Halfling.Graphics.Text;

public enum HAlignment
{
	Left = 0,
	LEFT = Left,
	Center,
	Middle = Center,
	Right,
}

public enum VAlignment
{
	Top = 0,
	Center,
	Middle = Center,
	Bottom,
}

public enum OversizeMode
{
	None = 0,
	Clip,
	Clamp = Clip,
	Flow,
	Wrap,
	SCROLL,
	Linear = SCROLL,
	Shrink,
	ShrinkToFit = Shrink,
	AutoFit,
	MustFit = AutoFit,
	FitExactlyToHeight,
	Grow,
	EnlargeBoth = Grow,
	ExpandToFitText = Grow,
	GrowFont,
	FontSize,
	ConstrainedFontSize,
	PreferWidth,
}

[Flags]
public enum FontStyle
{
	Regular = 0,
	Bold = 1,
	Italic = 2,
	Strikethrough = 4,
	Shadow = 8,
}

/// <summary>
/// A font, named by its file. Glyphs are not read: every character is
/// <see cref="AdvanceFactor"/> times the font size wide and lines are <see cref="LineHeightFactor"/>
/// times the size apart, so text still has a size to lay out by.
/// </summary>
public sealed class Font
{
	public const float AdvanceFactor = 0.5f;
	public const float LineHeightFactor = 1.25f;

	public Font(string? filePath = null) => FilePath = filePath;

	[GenericConstructor]
	public Font(GenericSerialReader reader)
		: this((string)reader.Read<AbsolutePath>())
	{
	}

	public static Font Default { get; set; } = new Font();

	public string? FilePath { get; }
	/// <summary>The number of texts drawn with this font.</summary>
	public long TextsDrawn { get; private set; }

	/// <summary>The size of plain text (no markup) at <paramref name="fontSize"/>.</summary>
	public Vector2 MeasureText(string text, float fontSize)
	{
		if (string.IsNullOrEmpty(text))
			return Vector2.Zero;
		string[] lines = text.Replace("\r\n", "\n").Split('\n');
		int longest = 0;
		foreach (string line in lines)
			longest = Math.Max(longest, line.Length);
		return new Vector2(longest * fontSize * AdvanceFactor, lines.Length * fontSize * LineHeightFactor);
	}

	/// <summary>Draws text with its top-left at <paramref name="location"/>; returns its rectangle.</summary>
	public Rect DrawText(GraphicsManager gfx, string text, Vector2 location, Color color, FontStyle style = FontStyle.Regular, int fontSize = 16)
	{
		if (gfx == null)
			throw new ArgumentNullException(nameof(gfx));
		Vector2 size = MeasureText(text ?? "", fontSize);
		TextsDrawn++;
		gfx.Count((text ?? "").Length);
		return new Rect(location, size);
	}

	public override string ToString() => FilePath ?? "(default font)";
}

/// <summary>
/// Expands the game's text markup: a handler registered in <see cref="CustomXmlHandlers"/>
/// replaces its element with the text it returns (which may hold markup itself); other elements
/// are dropped and their content kept.
/// </summary>
public static class TextBuilder
{
	public static Dictionary<string, Func<XmlReader, string>> CustomXmlHandlers { get; } = new();

	/// <summary>The text a reader sees once markup is gone.</summary>
	public static string ToPlainText(string markup) => ToPlainText(markup, 0);

	private static string ToPlainText(string markup, int depth)
	{
		if (string.IsNullOrEmpty(markup) || markup.IndexOf('<') < 0 && markup.IndexOf('&') < 0)
			return markup ?? "";
		if (depth > 16)
			throw new InvalidOperationException("Text markup expands into itself.");
		var sb = new StringBuilder();
		var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, IgnoreComments = true };
		using (var reader = XmlReader.Create(new StringReader(markup), settings))
		{
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.NodeType == XmlNodeType.Element && CustomXmlHandlers.TryGetValue(reader.Name, out var handler))
				{
					using (var sub = reader.ReadSubtree())
					{
						sub.Read();
						sb.Append(ToPlainText(handler(sub), depth + 1));
					}
					reader.Read();
					continue;
				}
				if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace || reader.NodeType == XmlNodeType.CDATA)
					sb.Append(reader.Value);
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "br")
					sb.Append('\n');
				reader.Read();
			}
		}
		return sb.ToString();
	}
}

/// <summary>Images that text markup can show inline (&lt;img name='...'/&gt;).</summary>
public static class TextAssetLibrary
{
	// Rules read on several threads (developer mode) add their icons at once.
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (ISprite Sprite, bool ProportionalSize)> s_images = new();

	public static void AddImage(string name, ISprite sprite, bool proportionalSize)
	{
		if (name == null)
			throw new ArgumentNullException(nameof(name));
		s_images[name] = (sprite ?? throw new ArgumentNullException(nameof(sprite)), proportionalSize);
	}

	public static bool TryGetImage(string name, out ISprite? sprite, out bool proportionalSize)
	{
		if (s_images.TryGetValue(name, out var entry))
		{
			sprite = entry.Sprite;
			proportionalSize = entry.ProportionalSize;
			return true;
		}
		sprite = null;
		proportionalSize = false;
		return false;
	}
}

/// <summary>
/// Text in a rectangle (or from a point when the rectangle is empty), aligned, with a font, size
/// and color. <see cref="BoundingRect"/> is where the text lands, measured with the font's metrics.
/// </summary>
public sealed class TextRenderer
{
	public TextRenderer(string text, IntRect rect, PerformanceMode performanceMode = default)
	{
		Text = text ?? "";
		Rect = rect;
		PerformanceMode = performanceMode;
	}

	public TextRenderer(string text, IntVector2 location, PerformanceMode performanceMode = default)
		: this(text, new IntRect(location, IntVector2.Zero), performanceMode)
	{
	}

	public string Text { get; set; }
	public IntRect Rect { get; set; }
	public PerformanceMode PerformanceMode { get; }
	public Font Font { get; set; } = Font.Default;
	public int FontSize { get; set; } = 16;
	public float FontScale { get; set; } = 1f;
	public FontStyle FontStyle { get; set; }
	public Color Color { get; set; } = Color.White;
	public Color? BackgroundColor { get; set; }
	public HAlignment HAlignment { get; set; }
	public VAlignment VAlignment { get; set; }
	public VAlignment InternalLineAlignment { get; set; }
	public OversizeMode OversizeMode { get; set; } = OversizeMode.Flow;
	public bool Clip { get; set; } = true;
	public bool UseOrthographicTransforms { get; set; }
	public bool XmlFormatting { get; set; }

	/// <summary>The text as shown: markup expanded when <see cref="XmlFormatting"/> is on.</summary>
	public string DisplayedText => XmlFormatting ? TextBuilder.ToPlainText(Text) : Text;

	public Vector2 TextSize => (Font ?? Font.Default).MeasureText(DisplayedText, FontSize * FontScale);

	public Rect BoundingRect
	{
		get
		{
			Vector2 size = TextSize;
			IntRect r = Rect;
			float x = HAlignment switch
			{
				HAlignment.Center => r.X + (r.Width - size.X) / 2f,
				HAlignment.Right => r.X + r.Width - size.X,
				_ => r.X,
			};
			float y = VAlignment switch
			{
				VAlignment.Center => r.Y + (r.Height - size.Y) / 2f,
				VAlignment.Bottom => r.Y + r.Height - size.Y,
				_ => r.Y,
			};
			return new Rect(x, y, size.X, size.Y);
		}
	}

	public void Draw()
	{
		Rect bounds = BoundingRect;
		GraphicsManager? gfx = App.Graphics;
		if (gfx == null)
			return;
		if (BackgroundColor is Color bg)
			gfx.Draw(new Quad(bounds, bg));
		(Font ?? Font.Default).DrawText(gfx, DisplayedText, bounds.Location, Color, FontStyle, (int)Math.Round(FontSize * FontScale));
	}
}
