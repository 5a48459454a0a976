// Stands in for the missing Halfling engine: desired-size providers (Halfling.Gui.Components.AutoSizing) that
// auto-size reads to learn how big contents want to be.
using Halfling.Geometry;

namespace Halfling.Gui.Components.AutoSizing;

public interface IDesiredSizeProvider
{
	/// <summary>The size, in screen units, the contents want.</summary>
	Vector2 DesiredScreenSize { get; }
}

public enum DesiredSizeMultiOperation
{
	Max,
	Sum,
}

/// <summary>A desired size set by hand.</summary>
public class SimpleDesiredSizeProvider : IDesiredSizeProvider
{
	public SimpleDesiredSizeProvider(float width, float height)
	{
		DesiredScreenWidth = width;
		DesiredScreenHeight = height;
	}

	public float DesiredScreenWidth { get; set; }
	public float DesiredScreenHeight { get; set; }

	public Vector2 DesiredScreenSize => new Vector2(DesiredScreenWidth, DesiredScreenHeight);
}

/// <summary>Combines other providers' sizes, per axis, by max or by sum.</summary>
public class DesiredSizeMultiProvider : IDesiredSizeProvider
{
	public DesiredSizeMultiProvider(DesiredSizeMultiOperation operation, params IDesiredSizeProvider[] providers)
	{
		Operation = operation;
		Providers = providers.Where(p => p != null).ToList();
	}

	public DesiredSizeMultiOperation Operation { get; set; }
	public List<IDesiredSizeProvider> Providers { get; }

	public Vector2 DesiredScreenSize
	{
		get
		{
			float w = 0, h = 0;
			foreach (var p in Providers)
			{
				var s = p.DesiredScreenSize;
				if (Operation == DesiredSizeMultiOperation.Sum)
				{
					w += s.X;
					h += s.Y;
				}
				else
				{
					w = Math.Max(w, s.X);
					h = Math.Max(h, s.Y);
				}
			}
			return new Vector2(w, h);
		}
	}
}
