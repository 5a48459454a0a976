/*
 * Defines three fixed damage-type IDs from string keys; the private constructor stops DamageType
 * itself from being created.
 */
using Garvetix.Data;

namespace Garvetix;

internal class DamageType
{
	public static readonly ID<DamageType> Salvage = new ID<DamageType>("salvage");
	public static readonly ID<DamageType> Default = new ID<DamageType>("default");
	public static readonly ID<DamageType> Explosive = new ID<DamageType>("explosive");

	private DamageType()
	{
	}
}
