/*
 * Acts as the game's NetManager while a multiplayer game is being set up. It reports a multiplayer
 * game with networked inputs, a player board, and no auto-pause or tutorials. Network time is
 * fixed at zero and the local ID is taken from the app messenger. Every timing, input, sync and
 * game-flow member throws NotSupportedException, so only these constant properties and IsHost can
 * be used without an exception.
 */
using Garvetix.Multiplayer;
using Halfling.Application;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Threading.Tasks;
using Garvetix.Gui;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer;

class MPTempSetupManager : NetManager
{
	public override Time NetworkTime => Time.Zero;

	/// <summary>
	/// Input timing has no meaning here; reading either property throws.
	/// </summary>
	public override Time TimeSinceInputTick => throw new NotSupportedException();

	public override Time InputTickInterval => throw new NotSupportedException();

	public override MessengerID LocalPlayerID => GameApp.Messenger.UniqueID;

	public override bool AlwaysUpdate => true;

	public override bool AllowNewGame => throw new NotSupportedException();
	public override bool AllowLoadGame => throw new NotSupportedException();
	public override bool AllowAbortGame => throw new NotSupportedException();
	public override bool AllowQuitToDesktop => throw new NotSupportedException();
	public override string QuitGameText => throw new NotSupportedException();
	public override bool AllowAutoPause => false;
	public override bool RequiresNetworkedInputs => true;
	public override bool ShowPlayerBoard => true;

	/// <summary>
	/// Fixed by the constructor; it is the only value that differs between instances.
	/// </summary>
	public override bool IsHost { get; }

	public override bool IsMultiplayer => true;

	public override bool ShowTutorials => false;

	public override int LastIntegrityHash => throw new NotSupportedException();

	public override bool IsViewingReplay => false;

	public MPTempSetupManager(GameRoot game, bool isHost)
		: base(game, false)
	{
		IsHost = isHost;
	}

	public override void Update()
	{
		throw new NotSupportedException();
	}

	public override bool AdvanceNetworkTime(out bool isInputTick)
	{
		throw new NotSupportedException();
	}

	public override void EnqueueInput(MPInput input)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// These awaiting helpers throw synchronously instead of returning a faulted task.
	/// </summary>
	public override ValueTask UntilSignalled(MPSignals signal)
	{
		throw new NotSupportedException();
	}

	public override Task UntilTick(int count = 1)
	{
		throw new NotSupportedException();
	}

	public override Task UntilAfterTick(int count = 1)
	{
		throw new NotSupportedException();
	}

	public override Task UntilNetworkTimeElapsed(Time time)
	{
		throw new NotSupportedException();
	}

	public override bool IsPlayerHost(MessengerID playerID)
	{
		throw new NotSupportedException();
	}

	public override void LoadGame(string filepath)
	{
		throw new NotSupportedException();
	}

	protected override void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket,bool isDebug)
	{
		throw new NotSupportedException();
	}
}
