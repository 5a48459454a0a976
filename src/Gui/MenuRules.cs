/*
 * Holds menu configuration that is filled in through reflective serialization: background setups,
 * sounds, icon sprites, spinner settings, latency tiers and a lobby name generator.
 * MenuBackgroundRules, MenuBackgroundPlanetRules and LatencyLevel are data records that MenuRules
 * refers to. GetLatencyLevel is the only logic, mapping a measured latency to one of the
 * configured tiers.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Simulation.Doodads;
using Garvetix.Backgrounds;
using Halfling.Serialization;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;
using Halfling.Audio;
using Garvetix.Generators.Names;

namespace Garvetix.Gui
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MenuRules
	{
		[Serialize]
		public MenuBackgroundRules[] MainMenuBackgrounds;
		[Serialize]
		public MenuBackgroundRules CreditsBackground;
		[Serialize]
		public ShipFile LogoShip;

		[Serialize]
		public Sound MasterVolumeAdjustSound;
		[Serialize]
		public Sound EffectsVolumeAdjustSound;
		[Serialize]
		public Sound InterfaceVolumeAdjustSound;

		[Serialize]
		public ISoundEffect CountdownBeepSound;
		[Serialize]
		public ISoundEffect ChatMessageSound;

		[Serialize]
		public ISprite ShipColorSprite;
		[Serialize]
		public ISprite PlayerInGameSprite;
		[Serialize]
		public ISprite ContinueGameIcon;
		[Serialize]
		public ISprite NewGameIcon;
		[Serialize]
		public ISprite LoadGameIcon;
		[Serialize]
		public ISprite MultiplayerIcon;
		[Serialize]
		public ISprite ExitIcon;
		[Serialize]
		public ISprite NewsIcon;
		[Serialize]
		public ISprite SettingsIcon;
		[Serialize]
		public ISprite ModsIcon;
		[Serialize]
		public ISprite ShipLibraryIcon;
		[Serialize]
		public ISprite CodexIcon;
		[Serialize]
		public ISprite CommunityIcon;
		[Serialize]
		public ISprite FeedbackIcon;
		[Serialize]
		public ISprite CreditsIcon;
		[Serialize]
		public ISprite DiscordIcon;
		[Serialize]
		public ISprite SteamIcon;
		[Serialize]
		public ISprite RedditIcon;

		[Serialize]
		public ISprite BackIcon;

		[Serialize]
		public ISprite OnlineIcon;
		[Serialize]
		public ISprite LanIcon;
		[Serialize]
		public ISprite DirectConnectIcon;
		[Serialize]
		public ISprite SearchIcon;
		[Serialize]
		public ISprite LockIcon;
		[Serialize]
		public ISprite HostIcon;
		[Serialize]
		public ISprite AiIcon;
		[Serialize]
		public ISprite ObserverIcon;
		[Serialize]
		public ISprite DisconnectedIcon;
		[Serialize]
		public ISprite WaitingIcon;
		[Serialize]
		public ISprite RefreshIcon;

		[Serialize]
		public ISprite Spinner;
		[Serialize]
		public Angle SpinnerSpeed;

		[Serialize]
		public LatencyLevel[] LatencyLevels;

		[Serialize]
		public NameGenerator LobbyNameGenerator;

		/// <summary>
		/// Scans LatencyLevels in array order and returns the first entry whose MaxLatency is at
		/// least the given latency, so entries must be sorted by ascending MaxLatency. For example,
		/// with limits of 50 ms, 150 ms and infinity, a latency of 100 ms yields the second entry.
		/// Throws when no entry matches, which includes an empty array.
		/// </summary>
		public LatencyLevel GetLatencyLevel(Time latency)
		{
			foreach (LatencyLevel lv in LatencyLevels)
			{
				if (latency <= lv.MaxLatency)
					return lv;
			}
			throw new Exception("Unable to determine latency level.");
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	internal class MenuBackgroundRules
	{
		[Serialize]
		public ID<BackgroundStyleRules> BackgroundStyle;
		/// <summary>
		/// Used when the data omits a light source.
		/// </summary>
		[Serialize(Optional = true)]
		public Vector3 LightSource = new Vector3(-1, -1, -1);
		/// <summary>
		/// Optional, so this stays null when no planet is configured.
		/// </summary>
		[Serialize(Optional = true)]
		public MenuBackgroundPlanetRules Planet;
	}

	[ReflectiveSerialization(Explicit = true)]
	internal class MenuBackgroundPlanetRules
	{
		[Serialize]
		public ID<DoodadRules> DoodadID;
		/// <summary>
		/// Left at 0 when omitted.
		/// </summary>
		[Serialize(Optional = true)]
		public uint Seed;
		[Serialize(Optional = true)]
		public Vector2 Location;
		[Serialize(Optional = true)]
		public Direction Rotation;
		/// <summary>
		/// Defaults to 1, meaning no scaling, when omitted.
		/// </summary>
		[Serialize(Optional = true)]
		public float Scale = 1;
	}

	[ReflectiveSerialization(Explicit = true)]
	internal class LatencyLevel
	{
		/// <summary>
		/// Omitting MaxLatency makes the level match every latency, so a final level without it
		/// keeps GetLatencyLevel from throwing.
		/// </summary>
		[Serialize(Optional = true)]
		public Time MaxLatency = Time.PositiveInfinity;
		[Serialize]
		public ISprite Sprite;
	}
}
