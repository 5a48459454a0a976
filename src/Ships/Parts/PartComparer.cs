/*
 * Wraps CommonBasePartsManager's part ordering in one shared IComparer instance, for sorting parts
 * of any CommonBasePart type.
 */
using System.Collections.Generic;

namespace Garvetix.Ships.Parts
{
	internal class PartComparer<TPart> : IComparer<TPart> where TPart : CommonBasePart
	{
		public static readonly PartComparer<TPart> Instance = new PartComparer<TPart>();

		private PartComparer()
		{
		}

		public int Compare(TPart x, TPart y)
		{
			return CommonBasePartsManager<TPart>.CompareParts(x, y);
		}
	}
}
