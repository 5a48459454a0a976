/*
 * Holds one faction's rules data: its ID, name key, icon, border color and the two player indices
 * (military and civilian) that belong to it. Loading goes through the generic constructor, which
 * reads the fields, adds the faction to an ID dictionary taken from the current serial operation,
 * and registers the icon as a text image. The static lookups map a player index to a faction by
 * scanning GameApp.Rules.Factions, and the ship overloads go through the ship's player index.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Factions
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class FactionRules
	{
		/// <summary>
		/// Only ID and the two player indices carry PortableHash, so the name, icon and color can
		/// change without changing the portable hash.
		/// </summary>
		[Serialize]
		[PortableHash]
		public ID<FactionRules> ID;

		[Serialize]
		public KeyString NameKey;

		[Serialize]
		public ISprite Icon;

		[Serialize]
		public Color BorderColor;

		[Serialize]
		[PortableHash]
		public int MilitaryPlayerIndex;

		[Serialize]
		[PortableHash]
		public int CivilianPlayerIndex;

		/// <summary>
		/// TextIconXml builds its tag from this same name, and the constructor registers the icon
		/// under it, so both must keep using this property.
		/// </summary>
		public string TextIconName => $"faction_{ID}";

		public string TextIconXml => $"<image name='{TextIconName}'/>";

		/// <summary>
		/// Registers the faction by ID with the rules being read (Rules.Factions is read in
		/// parallel, hence the lock) and its icon as a text image.
		/// </summary>
		[GenericConstructor]
		FactionRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			// The caller must set this dictionary on the current serial operation before any
			// faction is read. Dictionary.Add throws if two factions share an ID.
			var factionsByID = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<FactionRules>, FactionRules>>();
			lock (factionsByID)
				factionsByID.Add(ID, this);

			// The faction's icon shows in texts through TextIconXml.
			if (Icon != null)
				TextAssetLibrary.AddImage(TextIconName, Icon, false);
		}

		public bool MatchesPlayer(int playerIndex)
		{
			// This is the same test that GetFaction applies to each faction.
			return playerIndex == MilitaryPlayerIndex || playerIndex == CivilianPlayerIndex;
		}

		public static FactionRules? GetFaction(int playerIndex)
		{
			// The first faction in list order wins, so if two factions claim the same index, the
			// earlier one is returned. Null means no faction owns the index.
			foreach (var faction in GameApp.Rules.Factions)
			{
				if (playerIndex == faction.MilitaryPlayerIndex || playerIndex == faction.CivilianPlayerIndex)
					return faction;
			}

			return null;
		}

		public static FactionRules? GetShipFaction(Ship ship)
		{
			return GetFaction(ship.Metadata.PlayerIndex);
		}

		public static FactionRules? GetShipFaction(MetaShip ship)
		{
			return GetFaction(ship.PlayerIndex);
		}
	}
}
