namespace Garvetix.Ships.Buffs;

/// <summary>
/// How a buffable value (BuffableFloat, BuffableInt, BuffableAngle, BuffableTime) combines its base
/// value with the buff value it receives. Replace is the default when the data names none.
/// </summary>
internal enum BuffValueMode
{
	/// <summary>The buff value is used in place of the base value.</summary>
	Replace,
	/// <summary>Base value plus the buff value.</summary>
	Add,
	/// <summary>Base value minus the buff value.</summary>
	Subtract,
	/// <summary>Base value times the buff value.</summary>
	Multiply,
	/// <summary>Base value divided by the buff value.</summary>
	Divide,
	/// <summary>The buff value picks a point between MinValue (0) and MaxValue (1).</summary>
	Lerp,
}
