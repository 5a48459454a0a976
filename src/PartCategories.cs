/*
 * Holds one shared part-category ID, keyed by the string "ftl".
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;

namespace Garvetix;

internal static class PartCategories
{
	public static readonly ID<PartCategory> Ftl = new ID<PartCategory>("ftl");
}
