namespace Garvetix.Ships.Crew.Jobs;

/// <summary>
/// The kind of trade a resource transfer job carries out, which decides who pays whom and when
/// (ResourceTransferJob, ResourceManager) and what the career mode's event hub records.
/// </summary>
internal enum TradeType
{
	/// <summary>A plain transfer between the player's own sources and sinks.</summary>
	None,
	/// <summary>The player buys: paid up front when requested, refunded when the request shrinks.</summary>
	Buy,
	/// <summary>The player sells: paid on delivery.</summary>
	Sell,
	/// <summary>Resources of a cancelled sell taken back.</summary>
	BuyBack,
	/// <summary>Resources of a cancelled buy handed back for their price.</summary>
	SellBack,
	/// <summary>Resources already paid for, delivered without charging again.</summary>
	PrePurchased,
	/// <summary>Pre-purchased resources returned.</summary>
	PrePurchasedReturn,
	/// <summary>A trade between ships the player doesn't control.</summary>
	NpcTrade,
	/// <summary>Resources sent off to be sold.</summary>
	SellResources,
	/// <summary>Resources sent to fill another ship's request.</summary>
	SendRequestedResources,
}
