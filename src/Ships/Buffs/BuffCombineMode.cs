namespace Garvetix.Ships.Buffs;

/// <summary>
/// How the values of several buffs of one type combine into the value a receiver gets
/// (BuffManager.CombineBuffValues). Add is the default of a buff type.
/// </summary>
internal enum BuffCombineMode
{
	Add,
	Multiply,
	Max,
	Min,
}
