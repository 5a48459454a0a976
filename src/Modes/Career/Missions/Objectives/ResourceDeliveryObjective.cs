/*
 * Tracks one delivery goal toward a station ship. Activate subscribes two handlers: each matching
 * trade delivery adds to Delivered and completes the objective once Delivered reaches Quantity,
 * while each simulation tick fails it if its time has run out unfinished. The station, an
 * ObjectiveTargetShip, supplies the map node and the XML-escaped ship name used in the display
 * line and the string arguments.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	/// <summary>
	/// Completed once crew have delivered Quantity of a resource sold to the station; only sales
	/// (TradeType.Sell) whose sink is the station count. Unfinished, it expires at EndTime.
	/// </summary>
	[
		ReflectiveSerialization(Explicit = true),
		SerialDerivedType(TypeName = "ResourceDelivery"),
	]
	internal class ResourceDeliveryObjective : Objective
	{
		#region Data

		[Serialize]
		public ID<ResourceRules> ResourceType { get; private set; }

		[Serialize]
		public int Quantity { get; private set; }

		/// <summary>
		/// Optional, so a save without this field loads with nothing delivered yet.
		/// </summary>
		[Serialize(Optional = true)]
		public int Delivered { get; private set; }

		[Serialize]
		public ObjectiveTargetShip Station { get; private set; }

		/// <summary>
		/// The simulation's logical time by which the resources must be delivered.
		/// </summary>
		[Serialize]
		public Time EndTime { get; private set; }

		#endregion

		#region Public Static Methods



		#endregion

		#region Properties

		public override string ScriptTypeName => "ResourceDelivery";

		#endregion

		#region Methods

		public ResourceDeliveryObjective(ID<ResourceRules> resourceType, int quantity, ObjectiveTargetShip station, Time endTime)
		{
			// Station is dereferenced in hashing, display and event filtering, so it is checked
			// here rather than failing later.
			if (station == null)
				throw new ArgumentNullException("station");

			ResourceType = resourceType;
			Quantity = quantity;
			Station = station;
			EndTime = endTime;
		}

		#region Serialization



		#endregion

		/// <summary>
		/// Delivered is hashed, so two games whose progress differs give different integrity
		/// hashes.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			ResourceType.GetIntegrityHash(iHash);
			Quantity.GetIntegrityHash(iHash);
			Delivered.GetIntegrityHash(iHash);
			Station.GetIntegrityHash(iHash);
			EndTime.GetIntegrityHash(iHash);
		}

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			lines.Add(new DisplayLine
			{
				Text = Strings.KeyStringFmt("Objectives/DeliverResourceFmt", GameApp.Rules.GetResourceRules(ResourceType).NameKey,
					Delivered, Quantity, Station.GetXmlTargetName(game.Sim)),
				State = Completion,
			});
		}

		public override Time? GetTimeRemaining(GameRoot game)
		{
			// Clamped at zero: with EndTime at 120 s and logical time at 130 s, the raw −10 s
			// becomes zero, so time_remaining shows 00:00.
			return Mathx.Max(EndTime - game.Sim.LogicalTime, Time.Zero);
		}

		/// <summary>
		/// The objective expires only while it is unfinished.
		/// </summary>
		public override bool CheckExpired(GameRoot game)
		{
			// Fail only guards against being failed twice, so this Completed check is what keeps
			// later ticks from failing an objective that is already completed.
			return Completion != CompletionState.Completed && game.Sim.LogicalTime >= EndTime;
		}

		public override MapNode GetFirstMapNode(GameRoot game)
		{
			return Station.MapNode;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);

			args["resource"] = GameApp.Rules.GetResourceRules(ResourceType).NameKey;
			args["quantity"] = Quantity;
			args["dest_ship"] = Station.GetXmlTargetName(game.Sim);
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			// Activate and Deactivate call these pairs once each, so the handlers are never added
			// twice.
			game.EventHub.ResourceTradeDelivery += OnResourceTradeDelivery;
			game.EventHub.Tick += OnSimTick;
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			game.EventHub.ResourceTradeDelivery -= OnResourceTradeDelivery;
			game.EventHub.Tick -= OnSimTick;
		}

		/// <summary>
		/// An accepted mission whose time runs out before the quantity is delivered fails.
		/// </summary>
		private void OnSimTick(object sender, SimRoot sim)
		{
			if (CheckExpired(Mission.Game))
				Fail();
		}

		private void OnResourceTradeDelivery(object sender, ResourceTradeEventArgs e)
		{
			// Counts only sales of this resource to this station, matched by the sink ship's ID.
			if (e.TradeType != TradeType.Sell || e.ResourceType != ResourceType || e.SinkShip.UniqueID != Station.ShipID)
				return;

			// Deliveries add up: with Quantity 50, sales of 30 then 25 give 55, which completes
			// the objective.
			Delivered += e.Amount;
			if (Delivered >= Quantity)
				Complete();
			else
				OnDisplayLinesChanged();
		}

		protected override int GetTypeIntegrityHash()
		{
			return 52398716;
		}

		#endregion

		#region Ops

		#endregion

		#region Nested Types

		#endregion
	}
}
