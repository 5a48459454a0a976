/*
 * Gathers career-mode notifications in one place: callers report game changes through the On
 * methods, and subscribers listen on the matching events. Most methods raise their event at once
 * on the caller's thread, and with no subscribers they do nothing. The two resource trade methods
 * instead queue the raise on the crew's simulation deterministic queue, keyed by the crew form's
 * ID, so those handlers run later, in that queue's order.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using System;

namespace Garvetix.Modes.Career.Missions;

internal class EventHub
{
	public event EventHandler<EventArgs> DebugEvent;

	public event EventHandler<Halfling.Events.ValueChangedEventArgs<int>> PlayerFameChanged;

	public event EventHandler<FactionReputationChangedEventArgs> FactionReputationChanged;

	public event EventHandler<SimRoot> Tick;

	public event EventHandler<ResourceTradeEventArgs> ResourceTradePickup;

	public event EventHandler<ResourceTradeEventArgs> ResourceTradeDelivery;

	public event EventHandler<Landmark> LandmarkDiscovered;

	public event EventHandler<Landmark> LandmarkDetected;

	public event EventHandler<POIDoodad> POIDiscovered;

	public event EventHandler<PlayerState> PlayerMoneyChanged;

	public void OnDebugEvent()
	{
		this.DebugEvent?.Invoke(this, EventArgs.Empty);
	}

	public void OnTick(SimRoot sim)
	{
		this.Tick?.Invoke(this, sim);
	}

	public void OnResourceTradePickup(TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship sourceShip, Ship sinkShip)
	{
		// Skips queuing when nobody is subscribed; the delegate checks for subscribers again
		// because handlers may unsubscribe before it runs.
		if (this.ResourceTradePickup != null)
		{
			// Needs a non-null crew, since its Sim and Form are read now, while the arguments are
			// captured and the event args are built only when the delegate runs.
			crew.Sim.EnqueueDeterministic(crew.Form.EnqueueDeterministicID, delegate
			{
				this.ResourceTradePickup?.Invoke(this, new ResourceTradeEventArgs(tradeType, resourceType, amount, crew, sourceShip, sinkShip));
			});
		}
	}

	public void OnResourceTradeDelivery(TradeType tradeType, ID<ResourceRules> resourceType, int amount, CrewSoul crew, Ship sourceShip, Ship sinkShip)
	{
		if (this.ResourceTradeDelivery != null)
		{
			crew.Sim.EnqueueDeterministic(crew.Form.EnqueueDeterministicID, delegate
			{
				this.ResourceTradeDelivery?.Invoke(this, new ResourceTradeEventArgs(tradeType, resourceType, amount, crew, sourceShip, sinkShip));
			});
		}
	}

	public void OnLandmarkDiscovered(Landmark landmark)
	{
		this.LandmarkDiscovered?.Invoke(this, landmark);
	}

	public void OnLandmarkDetected(Landmark landmark)
	{
		this.LandmarkDetected?.Invoke(this, landmark);
	}

	public void OnPOIDiscovered(POIDoodad poi)
	{
		this.POIDiscovered?.Invoke(this, poi);
	}

	public void OnPlayerMoneyChanged(PlayerState playerState)
	{
		this.PlayerMoneyChanged?.Invoke(this, playerState);
	}

	public void OnPlayerFameChanged(int oldFame, int newFame)
	{
		// Old and new fame are passed through without comparison, so equal values still raise the
		// event.
		this.PlayerFameChanged?.Invoke(this, new Halfling.Events.ValueChangedEventArgs<int>(oldFame, newFame));
	}

	public void OnFactionReputationChanged(ID<FactionRules> faction, int oldReputation, int newReputation)
	{
		this.FactionReputationChanged?.Invoke(this, new FactionReputationChangedEventArgs(faction, oldReputation, newReputation));
	}
}
