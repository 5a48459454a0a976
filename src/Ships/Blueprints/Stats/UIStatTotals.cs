/*
 * Four float totals for a UI stat readout, combined field by field so that per-part contributions
 * can be summed into a running total or removed from it.
 */
namespace Garvetix.Ships.Blueprints.Stats;

internal struct UIStatTotals
{
	public float Ideal;
	public float Provided;
	public float Minimum;
	public float Capacity;

	/// <summary>
	/// Minimum and capacity default to 0 when they are left out.
	/// </summary>
	public UIStatTotals(float ideal, float provided, float minimum = 0, float capacity = 0)
	{
		Ideal = ideal;
		Provided = provided;
		Minimum = minimum;
		Capacity = capacity;
	}

	public static UIStatTotals operator +(UIStatTotals stats1, UIStatTotals stats2)
	{
		var result = new UIStatTotals();
		result.Ideal = stats1.Ideal + stats2.Ideal;
		result.Provided = stats1.Provided + stats2.Provided;
		result.Minimum = stats1.Minimum + stats2.Minimum;
		result.Capacity = stats1.Capacity + stats2.Capacity;
		return result;
	}

	public static UIStatTotals operator -(UIStatTotals stats1, UIStatTotals stats2)
	{
		var result = new UIStatTotals();
		result.Ideal = stats1.Ideal - stats2.Ideal;
		result.Provided = stats1.Provided - stats2.Provided;
		result.Minimum = stats1.Minimum - stats2.Minimum;
		result.Capacity = stats1.Capacity - stats2.Capacity;
		return result;
	}

	/// <summary>
	/// Minimum and Capacity are ignored here: a total whose only nonzero field is a capacity of 5
	/// still reports false.
	/// </summary>
	public bool IsNonZero => Ideal != 0 || Provided != 0;
}
