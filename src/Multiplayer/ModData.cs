/*
 * Describes a mod so peers can compare mod lists; two instances are equal when ID and Version
 * match, so a HashSet holds one entry per ID and version pair.
 */
using System.Linq;
using Garvetix.Localization;
using Garvetix.Mods;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class ModData
{
	[Serialize]
	public readonly string Name;
	[Serialize]
	public readonly string ID;
	[Serialize]
	public readonly ModInstallSource InstallSource;
	[Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
	public readonly string Version;
	[Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
	public readonly string SteamID;

	/// <summary>
	/// Matches on ID only, so a loaded mod with a different version still counts as loaded.
	/// </summary>
	public bool IsLoaded => GameApp.Assets.LoadedMods.Any( m => m.ID == ID );

	public ModData(ModInfo modInfo)
	{
		Name = modInfo.Name;
		ID = modInfo.ID;
		InstallSource = modInfo.InstallSource;
		// A missing local version is stored as an empty string; a received null Version does not
		// equal it.
		Version = modInfo.Version ?? "";
		SteamID = modInfo.SteamID;
	}

	[GenericConstructor]
	public ModData(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);

		Name = TextUtils.SanitizeModName(Name);
	}

	public bool Equals(ModData other) => ID == other.ID
		&& Version == other.Version;

	public override bool Equals(object obj) => obj is ModData m && Equals(m);
	/// <summary>
	/// The hash uses the same two fields as Equals, which keeps set lookups consistent with
	/// equality.
	/// </summary>
	public override int GetHashCode() => System.HashCode.Combine(ID, Version);
}
