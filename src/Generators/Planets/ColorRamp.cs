/*
 * Maps a float to a color through an ordered list of color stops. Values outside the first or last
 * stop clamp to that stop's color. Values between two stops blend between their colors, or step in
 * equal bands when the lower stop sets Segments. The editor hook re-sorts the stops by position
 * once the mouse is released, which keeps the ascending order that GetColor relies on.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Logging;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
internal class ColorRamp : IEditable
{
	/// <summary>
	/// Assumes Colors is sorted ascending by Pos, and returns IntColor.Zero when there are no
	/// stops.
	/// </summary>
	public IntColor GetColor(float value)
	{
		if (Colors.Count == 0)
			return IntColor.Zero;
		ColorRampEntries entries1 = Colors[0];
		if (value <= entries1.Pos)
			return entries1.Color;
		ColorRampEntries entries2 = Colors[Colors.Count - 1];
		if (value >= entries2.Pos)
			return entries2.Color;
		// The first stop whose Pos is at or above value closes the segment. Because value is
		// already below the last stop, a number never gets past this loop; only NaN, which fails
		// every comparison, reaches the logging and throw below.
		for (int index = 0; index < Colors.Count - 1; ++index)
		{
			entries1 = Colors[index];
			entries2 = Colors[index + 1];
			if (value <= entries2.Pos)
			{
				float t = Mathx.InverseLerp(entries1.Pos, entries2.Pos, value);
				// With Segments = 4 and t = 0.6, (int)(2.4) = 2 gives t = 0.5, so the segment
				// shows four flat bands instead of a smooth blend; 0 keeps the blend.
				if (entries1.Segments != 0)
					t = (float) (int) (t * entries1.Segments) / entries1.Segments;
				return IntColor.Lerp(entries1.Color, entries2.Color, t);
			}
		}
		Logger.Log("Value: " + value);
		Logger.Log("Color Positions:");
		foreach (ColorRampEntries colorRampEntries in Colors)
			Logger.Log("\t" + colorRampEntries.Pos);
		throw new Exception("Internal error.");
	}

	EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags) => EditorFormFactor.Array;

	object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
	{
		Colors = (List<ColorRampEntries>)ef.OnEditorGui(gui, member, Colors, curPath, flags);
		// Sorting waits until the left button is up, so a stop whose Pos is being dragged does not
		// jump to another list slot mid-drag.
		if (!App.Mouse.LeftButton && gui.Phase == QuickGuiPhase.FrameInput)
			Colors.Sort();
		return this;
	}

	/// <summary>
	/// The default ramp runs from blue at -1 to green at +1, with no banding.
	/// </summary>
	[Serialize, Editable]
	public List<ColorRampEntries> Colors = new()
	{
		new(IntColor.Blue,  -1.0f, 0),
		new(IntColor.Green, +1.0f, 0),
	};

	[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
	public class ColorRampEntries : IEquatable<ColorRampEntries>, IComparable<ColorRampEntries>, IEditable
	{
		/// <summary>
		/// Number of flat bands toward the next stop; 0 means a smooth blend. It is optional in
		/// serialized data, so it reads as 0 when absent.
		/// </summary>
		[Serialize(Optional = true), Editable]
		public int Segments;

		[Serialize, Editable]
		public float Pos = 1;

		[Serialize, Editable]
		public IntColor Color = IntColor.White;

		public ColorRampEntries() { }
		public ColorRampEntries(IntColor color, float pos, int segments)
		{
			Color    = color;
			Pos      = pos;
			Segments = segments;
		}

		public bool Equals(ColorRampEntries other)
		{
			if (other is null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			return Pos.Equals(other.Pos) && Color.Equals(other.Color) && Segments == other.Segments;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			return obj is ColorRampEntries && Equals((ColorRampEntries) obj);
		}

		/// <summary>
		/// Combines the same three fields that Equals compares, multiplying by 397 between them,
		/// with overflow allowed to wrap.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int hashCode = Pos.GetHashCode();
				hashCode = (hashCode * 397) ^ Color.GetHashCode();
				hashCode = (hashCode * 397) ^ Segments;
				return hashCode;
			}
		}

		public static bool operator ==(ColorRampEntries left, ColorRampEntries right) => Equals(left, right);
		public static bool operator !=(ColorRampEntries left, ColorRampEntries right) => !Equals(left, right);

		/// <summary>
		/// Orders stops by Pos only, with null sorting first, so two stops can compare as 0 while
		/// Equals is false.
		/// </summary>
		public int CompareTo(ColorRampEntries other)
		{
			if (other is null)
				return 1;
			return Pos.CompareTo(other.Pos);
		}

		EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags) => EditorFormFactor.Default;
		object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member, string curPath, EditorFlags flags) =>
			ef.OnEditorGui(gui, member, this, curPath, flags, noFoldout: true);
	}
}
