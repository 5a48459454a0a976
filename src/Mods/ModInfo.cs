/*
 * Holds one installed mod as read from its mod.rules file, and finds, loads, checks and applies
 * the mods. LoadMods walks the built-in, user and Steam Workshop folders yielded lazily by
 * GetAllModFolders, parses each one through TryLoadMod, optionally drops incompatible mods, and
 * sorts the rest by ID. Each loaded mod is then applied in two phases. ApplyPreLoadMods registers
 * its strings folder and runs its actions against the rules file. ApplyPostLoadMods registers its
 * ship libraries, and any error in either phase is rethrown wrapped with the mod's name.
 */
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Steamworks;
using Halfling;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Steamworks;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Garvetix.Mods
{
    [ReflectiveSerialization(Explicit = true)]
    class ModInfo
    {
        /// <summary>
        /// Folder, InstallSource and SteamID come from the caller, not from mod.rules; only the
        /// members marked Serialize are read from the file.
        /// </summary>
        public readonly AbsolutePath Folder;

        public readonly ModInstallSource InstallSource;

        public readonly string? SteamID;

        [Serialize]
        public string ID;

        [Serialize]
        public string Name;

        [Serialize(Optional = true)]
        public string? Version;

        [Serialize(Optional = true)]
        public string[]? CompatibleGameVersions;

        [Serialize(Optional = true)]
        public string? Author;

        [Serialize(Optional = true)]
        public string? Description;

        /// <summary>
        /// Defaults to true when absent; the alias lets a file use the key ModifiesMultiplayer
        /// instead.
        /// </summary>
        [Serialize(Optional = true, AlternateAliases = new[] { "ModifiesMultiplayer" })]
        public bool ModifiesGameplay = true;

        [Serialize(Optional = true)]
        public AbsolutePath? Logo;

        [Serialize(Optional = true)]
        public AbsolutePath? StringsFolder;

        /// <summary>
        /// Starts as an empty list, so a file without Actions yields no actions to apply.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        public readonly List<ModAction> Actions = new List<ModAction>();

        [Serialize(Optional = true)]
        public ModShipLibrary[]? ShipLibraries;

        private ModInfo(AbsolutePath folder, ModInstallSource installSource,
            string? steamID, GenericSerialReader reader)
        {
            this.Folder = folder;
            this.InstallSource = installSource;
            this.SteamID = steamID;

            // Fills the Serialize fields from mod.rules; the name cleanup and ID check below run
            // on the values read.
            reader.ReflectiveRead(this);

            Name = TextUtils.SanitizeModName(Name);

            // validate the ID
            int idPeriod = ID.IndexOf('.');
            // The first period must have at least one character on each side. "a.b" passes (period
            // at 1, length 3), while ".b", "ab." and "ab" throw. Only the first period is checked,
            // so "a.b.c" also passes.
            if (idPeriod < 1 || idPeriod >= ID.Length - 1)
            {
                throw new Exception($"Mod ID '{ID}' must be in the form of 'author_name.mod_name'.");
            }
        }

        public void ApplyPreLoadMods(OTFile rulesFile)
        {
            try
            {
                // The strings folder is registered before any action runs against the rules file.
                if (StringsFolder is not null)
                {
                    Strings.AddStringsFolder(StringsFolder);
                }
                if (Actions is not null)
                {
                    // Actions run in list order, each changing the same rules file, so a later
                    // action sees the edits of earlier ones.
                    foreach (var action in Actions)
                    {
                        action.ApplyAction(rulesFile);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is wrapped so the failing mod's name is in the message, with the
                // original kept as the inner exception.
                throw new Exception("Error loading mod: " + Name, ex);
            }
        }

        public void ApplyPostLoadMods()
        {
            try
            {
                if (ShipLibraries is not null)
                {
                    foreach (var modLib in ShipLibraries)
                    {
                        // Name and tooltip keys are converted to string keys; a missing tooltip
                        // key stays null.
                        var nameKey = Strings.KeyString(modLib.NameKey);
                        var tooltipKey = modLib.TooltipKey is null ? null : Strings.KeyString(modLib.TooltipKey);
                        ShipLibrary.Libraries.Add(new ShipLibrary.Params(nameKey, tooltipKey, modLib.Folder, true, false, ShipLibrary.WorkshopUpload.Disallow, false));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error loading mod: " + Name, ex);
            }
        }

        public bool IsCompatibleWithGameVersion()
        {
            // A mod that lists no compatible versions counts as incompatible.
            if (CompatibleGameVersions is null)
            {
                return false;
            }

            // A version written directly here is accepted before the shared list of compatible
            // game versions is checked.
            if (CompatibleGameVersions.Contains("0.25.2"))
            {
                return true;
            }

            foreach (var gameVersion in Versions.ModCompatibleGameVersions)
            {
                if (CompatibleGameVersions.Contains(gameVersion))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With enabledOnly, folders not in Settings.EnabledMods are skipped. With autoDisable, an
        /// incompatible mod is removed from the enabled set, left out of the result, and
        /// autoDisabled is set. Without autoDisable, incompatible mods are still returned. Folders
        /// that fail to load are left out through TryLoadMod.
        /// </summary>
        public static List<ModInfo> LoadMods(bool enabledOnly, bool autoDisable, out bool autoDisabled, IList<(string filename, string error)>? errorList = null)
        {
            autoDisabled = false;
            var modInfos = new List<ModInfo>();
            foreach (var (modFolder, installSource, steamID) in GetAllModFolders())
            {
                if (enabledOnly && !Settings.EnabledMods.Contains(modFolder))
                    continue;

                if (TryLoadMod(modFolder, installSource, steamID, out var modInfo, errorList))
                {
                    if (autoDisable && !modInfo.IsCompatibleWithGameVersion())
                    {
                        Settings.EnabledMods.Remove(modInfo.Folder);
                        autoDisabled = true;
                    }
                    else
                    {
                        modInfos.Add(modInfo);
                    }
                }
            }
            // An ordinal sort by ID gives the result a fixed order that does not depend on the
            // order in which folders are enumerated.
            modInfos.Sort((ModInfo mi1, ModInfo mi2) => string.Compare(mi1.ID, mi2.ID, StringComparison.Ordinal));
            return modInfos;
        }

        /// <summary>
        /// Returns false without any error when the folder has no mod.rules. On a read or
        /// validation error it logs the error. It then either records the folder name and error
        /// text in errorList and returns false or, when there is no errorList, rethrows.
        /// </summary>
        public static bool TryLoadMod(string modFolder, ModInstallSource installSource,
            string? steamID, [NotNullWhen(true)] out ModInfo? modInfo, IList<(string filename, string error)>? errorList = null)
        {
            var modPath = new AbsolutePath(modFolder);
            AbsolutePath? modInfoPath = GetModInfoPath(modPath);

            if (modInfoPath is null)
            {
                modInfo = null;
                return false;
            }

            try
            {
                var reader = App.ObjectTextSerializer.CreateGenericSerialReader(new OTFile(modInfoPath));
                modInfo = new ModInfo(modPath, installSource, steamID, reader);
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
                if (errorList is not null)
                {
                    errorList.Add((modPath.Filename, e.ToString()));
                }
                else
                {
                    throw;
                }
                modInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Yields folders lazily, in order: built-in mods, then user mods, then installed Workshop
        /// items when Steam is initialized.
        /// </summary>
        static IEnumerable<(AbsolutePath, ModInstallSource, string?)> GetAllModFolders()
        {
            // The built-in folder is skipped when it is the same path as the user folder, so those
            // mods are not yielded twice.
            if (Directory.Exists(Paths.BuiltInModsFolder) && Paths.BuiltInModsFolder != Paths.UserModsFolder)
            {
                foreach (var modFolder in Directory.GetDirectories(Paths.BuiltInModsFolder))
                {
                    yield return (new AbsolutePath(modFolder), ModInstallSource.BuiltIn, null);
                }
            }

            try
            {
                // Creating the user folder makes sure it exists; a failure is only logged, and the
                // Exists check below decides whether to scan.
                Directory.CreateDirectory(Paths.UserModsFolder);
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
            if (Directory.Exists(Paths.UserModsFolder))
            {
                foreach (var modFolder in Directory.GetDirectories(Paths.UserModsFolder))
                {
                    yield return (new AbsolutePath(modFolder), ModInstallSource.User, null);
                }
            }

            if (Steam.IsInitialized)
            {
                // Get subscribed items from Steam Workshop
                uint subscribedCount = SteamUGC.GetNumSubscribedItems();
                if (subscribedCount > 0)
                {
                    var fileIDs = new PublishedFileId_t[subscribedCount];
                    // The count returned here can be smaller than the first one, so the loop uses
                    // this second count.
                    subscribedCount = SteamUGC.GetSubscribedItems(fileIDs, (uint)fileIDs.Length);

                    for (int i = 0; i < subscribedCount; i++)
                    {
                        var fileID = fileIDs[i];
                        var state = (EItemState)SteamUGC.GetItemState(fileID);
                        // Only items flagged as installed, whose install folder can be read and
                        // contains a mod.rules, are yielded, with the Workshop file ID as SteamID.
                        if (state.HasFlag(EItemState.k_EItemStateInstalled)
                            && SteamUGC.GetItemInstallInfo(fileID, out var discard, out var folder, 10240, out var discard2))
                        {
                            var modFolder = new AbsolutePath(folder);
                            if (GetModInfoPath(modFolder) is not null)
                            {
                                yield return (modFolder, ModInstallSource.Workshop, fileID.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for mod.rules in the folder itself, and otherwise inside its only subfolder.
        /// Returns null if neither has one, if there are zero or several subfolders, or if listing
        /// fails, which is logged.
        /// </summary>
        static AbsolutePath? GetModInfoPath(AbsolutePath modFolder)
        {
            var modInfoPath = modFolder / "mod.rules";
            if (File.Exists(modInfoPath))
            {
                return modInfoPath;
            }

            // Sometimes the mod doesn't download in the top-level directory
            // So look deeper if necessary
            try
            {
                var subFolders = Directory.GetDirectories(modFolder);
                if (subFolders.Length == 1)
                {
                    var modInfoPath2 = new AbsolutePath(subFolders[0]) / "mod.rules";
                    if (File.Exists(modInfoPath2))
                    {
                        return modInfoPath2;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }

            return null;
        }

        /// <summary>
        /// A ship library entry from mod.rules, which ApplyPostLoadMods turns into a ShipLibrary
        /// registration.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class ModShipLibrary
        {
            [Serialize]
            public AbsolutePath Folder;

            [Serialize]
            public string NameKey;

            [Serialize(Optional = true)]
            public string? TooltipKey;
        }
    }
}
