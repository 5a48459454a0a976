// Stands in for the Steam API (Steamworks): start-up, callbacks, call results and the ids they carry.
// It answers as a machine without the Steam client does: Init fails, and no callback ever fires.

namespace Steamworks;

public static class SteamAPI
{
	/// <summary>
	/// Without the Steam client, Steam asks to relaunch the game through the client, so the answer
	/// is always true: the game's own `--nosteam` switch is how it runs here.
	/// </summary>
	public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => true;

	/// <summary>No Steam client runs here, so the API never starts.</summary>
	public static bool Init() => false;

	/// <summary>
	/// Dispatches what Steam queued since the last call; with no client nothing is ever queued,
	/// so no callback runs.
	/// </summary>
	public static void RunCallbacks()
	{
		// No Steam client: nothing is queued, so there is nothing to dispatch.
	}

	/// <summary>Init never succeeds, so there is no connection to the client to close.</summary>
	public static void Shutdown()
	{
		// No Steam client: Init never opened anything.
	}
}

/// <summary>
/// A registration for the Steam callback T. Steam never sends one here, so the handler is only
/// held until Dispose.
/// </summary>
public sealed class Callback<T> : IDisposable
{
	public delegate void DispatchDelegate(T param);

	private DispatchDelegate? _func;

	private Callback(DispatchDelegate func) => _func = func ?? throw new ArgumentNullException(nameof(func));

	public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

	public void Dispose() => _func = null;
}

/// <summary>
/// Waits for the result T of one asynchronous Steam call. Every call here returns
/// SteamAPICall_t.Invalid, for which Steam never answers, so the handler never runs.
/// </summary>
public sealed class CallResult<T> : IDisposable
{
	public delegate void APIDispatchDelegate(T param, bool bIOFailure);

	private APIDispatchDelegate? _func;
	private SteamAPICall_t _call = SteamAPICall_t.Invalid;

	private CallResult(APIDispatchDelegate? func) => _func = func;

	public static CallResult<T> Create(APIDispatchDelegate? func = null) => new CallResult<T>(func);

	public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate? func = null)
	{
		if (func != null)
			_func = func;
		_call = hAPICall;
	}

	public void Dispose()
	{
		_func = null;
		_call = SteamAPICall_t.Invalid;
	}
}

/// <summary>The handle of an asynchronous Steam call.</summary>
public readonly struct SteamAPICall_t : IEquatable<SteamAPICall_t>
{
	public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0ul);

	public readonly ulong m_SteamAPICall;

	public SteamAPICall_t(ulong value) => m_SteamAPICall = value;

	public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
	public override bool Equals(object? obj) => obj is SteamAPICall_t other && Equals(other);
	public override int GetHashCode() => m_SteamAPICall.GetHashCode();
	public override string ToString() => m_SteamAPICall.ToString();
	public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.Equals(b);
	public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => !a.Equals(b);
}

/// <summary>A Steam application id; ToString gives the number (store links use it).</summary>
public readonly struct AppId_t : IEquatable<AppId_t>
{
	public readonly uint m_AppId;

	public AppId_t(uint value) => m_AppId = value;

	public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
	public override bool Equals(object? obj) => obj is AppId_t other && Equals(other);
	public override int GetHashCode() => m_AppId.GetHashCode();
	public override string ToString() => m_AppId.ToString();
}

/// <summary>A 64-bit Steam id of a user or a lobby; ToString gives the number.</summary>
public struct CSteamID : IEquatable<CSteamID>
{
	public static readonly CSteamID Nil = new CSteamID(0ul);

	public ulong m_SteamID;

	public CSteamID(ulong ulSteamID) => m_SteamID = ulSteamID;

	public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
	public override bool Equals(object? obj) => obj is CSteamID other && Equals(other);
	public override int GetHashCode() => m_SteamID.GetHashCode();
	public override string ToString() => m_SteamID.ToString();
	public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
	public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
}

/// <summary>Result codes of Steam calls (only those the game and this stand-in use).</summary>
public enum EResult
{
	k_EResultOK = 1,
	k_EResultNoConnection = 3,
}
