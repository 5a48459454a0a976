namespace Garvetix.Game.Multiplayer;

/// <summary>
/// Creates the net manager of a game while the game is being built or loaded.
/// </summary>
delegate NetManager NetManagerFactory(GameRoot game);
