using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    /// <summary>
    /// Rules of the build-battle mode, read from data.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BuildBattleModeRules
    {
        /// <summary>
        /// How long each round lasts; the game moves to the next round when it runs out.
        /// </summary>
        [Serialize, PortableHash]
        public Time RoundDuration;
    }
}
