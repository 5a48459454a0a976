/*
 * Builds the single-player mode catalogue once, when the type is first used. It takes the type and
 * attribute pairs that Util.GetTypesWithAttribute returns for SPModeConfigGui and exposes them
 * twice, as a list sorted by SortOrder and as a lookup by ID.
 */
using Halfling;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garvetix.Modes {
  internal static class SPModes {
    public struct ModeInfo {
      public SPGameModeConfigAttribute Metadata;
      public Type ConfigGuiType;
    }

    public static ReadOnlyCollection<ModeInfo> ModesInOrder { get; }
    public static ReadOnlyDictionary<string, ModeInfo> ModesByID { get; }

    static SPModes() {
      var modesInOrderList = new List<ModeInfo>();
      var modesByIDDict = new Dictionary<string, ModeInfo>();
      // OrderBy is a stable sort, so modes with equal SortOrder keep the order in which they were
      // returned.
      foreach (var gameModeConfigTypesForSorting in Util.GetTypesWithAttribute<SPGameModeConfigAttribute>(typeof(SPModeConfigGui))
                                                        .OrderBy(a => a.Item2.SortOrder)) {
        var (gameModeConfigType, gameModeConfigAttribute) = gameModeConfigTypesForSorting;
        ModeInfo info;
        info.Metadata = gameModeConfigAttribute;
        info.ConfigGuiType = gameModeConfigType;
        modesInOrderList.Add(info);
        // Dictionary.Add throws on a repeated ID, and a throw here fails the static constructor,
        // so SPModes cannot be used at all.
        modesByIDDict.Add(gameModeConfigAttribute.ID, info);
      }

      // The read-only wrappers give callers no way to change the catalogue.
      ModesInOrder = modesInOrderList.AsReadOnly();
      ModesByID = new ReadOnlyDictionary<string, ModeInfo>(modesByIDDict);
    }
  }
}
