namespace Garvetix.Game.Multiplayer
{
	internal static class Extensions
	{
		//Add an amount to an MPValue<int>.
		public static MPValue<int> Add(this MPValue<int> mpValue, int amount)
		{
			// Both the displayed and confirmed values move together, so a known change does not
			// open a gap between them.
			mpValue.Displayed += amount;
			mpValue.Confirmed += amount;
			return mpValue;
		}

		//Subtract an amount from an MPValue<int>.
		public static MPValue<int> Subtract(this MPValue<int> mpValue, int amount)
		{
			mpValue.Displayed -= amount;
			mpValue.Confirmed -= amount;
			return mpValue;
		}

		//Add an amount to an MPValue<float>.
		public static MPValue<float> Add(this MPValue<float> mpValue, float amount)
		{
			// Both halves change by the same amount, keeping their difference as it was.
			mpValue.Displayed += amount;
			mpValue.Confirmed += amount;
			return mpValue;
		}

		//Subtract an amount from an MPValue<float>.
		public static MPValue<float> Subtract(this MPValue<float> mpValue, float amount)
		{
			mpValue.Displayed -= amount;
			mpValue.Confirmed -= amount;
			return mpValue;
		}
	}
}
