/*
 * An immutable pair of a segment and a capped line for target line overlays; the constructor
 * rejects a null capped line, and Deconstruct allows tuple-style unpacking.
 */
using System;
using Halfling.Geometry;

namespace Garvetix.Simulation.Overlays;

internal readonly record struct TargetLineOverlayInfo
{
	public readonly Segment Segment;
	public readonly CappedLine CappedLine;

	public TargetLineOverlayInfo(Segment Segment, CappedLine CappedLine)
	{
		this.Segment = Segment;
		this.CappedLine = CappedLine ?? throw new ArgumentNullException(nameof(CappedLine));
	}

	public readonly void Deconstruct(out Segment Segment, out CappedLine CappedLine)
	{
		Segment = this.Segment;
		CappedLine = this.CappedLine;
	}
}
