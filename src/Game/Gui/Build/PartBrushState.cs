using System;
using System.Collections.Generic;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Build tool that lays one kind of part under the cursor, in the shape of the chosen brush (one
/// part when there is no brush). The rotate keys turn the part and the flip keys mirror it.
/// Holding the tool and dragging lays parts all along the way.
/// </summary>
internal class PartBrushState : BaseAddPartsState
{
	private int _rotation;
	private bool _flipX;
	private IntVector2? _prevCell;

	/// <summary>
	/// The part laid.
	/// </summary>
	public PartRules Part { get; }

	/// <summary>
	/// The shape parts are laid in; null lays one part.
	/// </summary>
	public TileBrush? Brush { get; set; }

	public PartBrushState(GameRoot game, IBuildModeProvider buildModeProvider, PartRules part, TileBrush? brush)
		: base(game, buildModeProvider)
	{
		Part = part ?? throw new ArgumentNullException(nameof(part));
		Brush = brush;
	}

	protected override bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo PartInfo, PartMetadata PartMetadata)> parts,
		HashSet<DoorInfo> doors, bool force, out string? cursorText)
	{
		cursorText = null;
		bool turned = false;
		if (Inputs.Design.RotateLeft.WasPressed)
		{
			_rotation = (_rotation + 3) % 4;
			turned = true;
		}
		if (Inputs.Design.RotateRight.WasPressed)
		{
			_rotation = (_rotation + 1) % 4;
			turned = true;
		}
		if (Inputs.Design.FlipX.WasPressed)
		{
			_flipX = !_flipX;
			turned = true;
		}
		if (Inputs.Design.FlipY.WasPressed)
		{
			// Turned as a part mirrored across a horizontal line is.
			PartInfo flipped = new PartInfo(Part, IntVector2.Zero, _rotation, _flipX).MirrorY(default);
			_rotation = flipped.Rotation;
			_flipX = flipped.FlipX;
			turned = true;
		}

		IntVector2 size = Part.GetRect(IntVector2.Zero, _rotation).Size;
		IntVector2 cell = GetPartLoc(shipMouseLoc, size);
		if (!force && !turned && _prevCell == cell && parts.Count > 0)
			return false;
		_prevCell = cell;

		parts.Clear();
		doors.Clear();
		using (TempList<IntVector2> locations = TempList<IntVector2>.Alloc())
		{
			if (Brush != null)
				Brush.GetPartLocations(cell, size, locations);
			else
				locations.Add(cell);
			foreach (IntVector2 loc in locations)
				parts.Add((new PartInfo(Part, loc, _rotation, _flipX), null!));
		}
		return true;
	}
}
