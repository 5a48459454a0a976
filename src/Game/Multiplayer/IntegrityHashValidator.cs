namespace Garvetix.Game.Multiplayer;

/// <summary>
/// Checks one value added to an integrity hash against the value a recording expects at the same
/// point; true when they match.
/// </summary>
delegate bool IntegrityHashValidator(int hash, out int expectedHash);
