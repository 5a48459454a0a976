using System.Collections;
using System.Collections.Generic;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew.Pathing;

/// <summary>
/// The contiguous path sets a resource source lies in, each with the segments of the source that
/// lie in it. A source whose ContiguousPathSets are kept in one is indexed by path set in its
/// ship's resource manager, so crew in the same set find it.
/// </summary>
internal class ContiguousPathSetSegmentDict : Dictionary<ContiguousPathSet, List<IntRect>>, IEnumerable<ContiguousPathSet>
{
    IEnumerator<ContiguousPathSet> IEnumerable<ContiguousPathSet>.GetEnumerator() => Keys.GetEnumerator();
}
