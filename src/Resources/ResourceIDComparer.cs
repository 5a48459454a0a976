using System.Collections.Generic;
using Garvetix.Data;

namespace Garvetix.Resources
{
	/// <summary>
	/// Orders resource types as the rules list them (Rules.Resources), which is the order the game
	/// shows them in. Types missing from the rules come after those, by name.
	/// </summary>
	internal sealed class ResourceIDComparer : IComparer<ID<ResourceRules>>
	{
		public static ResourceIDComparer Instance { get; } = new ResourceIDComparer();

		private ResourceRules[]? _indexedResources;
		private Dictionary<ID<ResourceRules>, int> _indices = new Dictionary<ID<ResourceRules>, int>();

		private ResourceIDComparer()
		{
		}

		public int Compare(ID<ResourceRules> x, ID<ResourceRules> y)
		{
			if (x.Equals(y))
				return 0;

			Dictionary<ID<ResourceRules>, int> indices = GetIndices();
			bool hasX = indices.TryGetValue(x, out int indexX);
			bool hasY = indices.TryGetValue(y, out int indexY);
			if (hasX && hasY)
				return indexX.CompareTo(indexY);
			if (hasX != hasY)
				return hasX ? -1 : 1;
			return x.CompareTo(y);
		}

		/// <summary>
		/// Built again when the rules are loaded again.
		/// </summary>
		private Dictionary<ID<ResourceRules>, int> GetIndices()
		{
			ResourceRules[] resources = GameApp.Rules.Resources;
			lock (this)
			{
				if (!ReferenceEquals(resources, _indexedResources))
				{
					var indices = new Dictionary<ID<ResourceRules>, int>(resources.Length);
					for (int i = 0; i < resources.Length; i++)
						indices[resources[i].ID] = i;
					_indices = indices;
					_indexedResources = resources;
				}
				return _indices;
			}
		}
	}
}
