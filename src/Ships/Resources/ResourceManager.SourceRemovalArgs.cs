using System.Collections.Generic;
using Garvetix.Ships.Crew.Pathing;
using Halfling.Geometry;

namespace Garvetix.Ships.Resources;

partial class ResourceManager
{
	/// <summary>
	/// A source being taken out of the tile and path-set indexes: its info, the tiles it covered
	/// and the path sets it was in.
	/// </summary>
	private struct SourceRemovalArgs
	{
		public SourceInfo info;
		public IntRect rect;
		public IEnumerable<ContiguousPathSet> sets;

		public SourceRemovalArgs(SourceInfo info, IntRect rect, IEnumerable<ContiguousPathSet> sets)
		{
			this.info = info;
			this.rect = rect;
			this.sets = sets;
		}
	}
}
