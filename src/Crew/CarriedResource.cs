using Garvetix.Data;
using Garvetix.Resources;
using Halfling.Serialization;

namespace Garvetix.Crew
{
	/// <summary>
	/// The resources a crew member carries: one type, some amount. An empty load has a quantity of
	/// zero and no type.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal readonly struct CarriedResource
	{
		public static readonly CarriedResource None = default;

		[Serialize]
		public readonly int Quantity;

		[Serialize]
		public readonly ID<ResourceRules> Type;

		public ResourceRules TypeRules => Type.GetResourceRules();

		public CarriedResource(int quantity, ID<ResourceRules> type)
		{
			if (quantity < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(quantity));
			}
			// An empty load keeps no type, so every empty load equals None.
			Quantity = quantity;
			Type = quantity > 0 ? type : default;
		}

		/// <summary>
		/// How much of the given type is carried: the quantity, or 0 for any other type.
		/// </summary>
		public int QuantityOfType(ID<ResourceRules> type) => Quantity > 0 && Type == type ? Quantity : 0;

		/// <summary>
		/// The same type with a new quantity; a quantity of zero gives None.
		/// </summary>
		public CarriedResource UpdateQuantity(int quantity) => new CarriedResource(quantity, Type);

		/// <summary>
		/// The same type with amount fewer; taking more than is carried throws.
		/// </summary>
		public CarriedResource SubtractQuantity(int amount) => new CarriedResource(Quantity - amount, Type);

		public override string ToString() => Quantity > 0 ? $"{Quantity} {Type}" : "nothing";
	}
}
