// Stands in for the missing Halfling engine: a mouse cursor image, read from the game's data as its file path.
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Serialization.Generic;

namespace Halfling.Windows;

/// <summary>
/// A mouse cursor: an image file and the pixel of it that points. Nothing is loaded or shown.
/// In data it is either the image's path (relative to the data file), or a group with File and
/// an optional HotSpot.
/// </summary>
public class Cursor
{
	public Cursor(string filePath, IntVector2 hotSpot = default)
	{
		FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
		HotSpot = hotSpot;
	}

	[GenericConstructor]
	public Cursor(GenericSerialReader reader)
	{
		if (reader.HasValueAt("File"))
		{
			FilePath = reader.ReadFromPath<AbsolutePath>("File");
			if (reader.HasValueAt("HotSpot"))
				HotSpot = reader.ReadFromPath<IntVector2>("HotSpot");
		}
		else
		{
			FilePath = reader.Read<AbsolutePath>();
		}
	}

	public string FilePath { get; }
	public IntVector2 HotSpot { get; }

	public override string ToString() => FilePath;
}
