/*
 * Tunable arena settings read by serialization. Every field marked PortableHash also feeds a
 * portable hash. Icon and EnemyDefeatedSound are presentation assets and are left out of that
 * hash.
 */
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Geometry;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class ArenaModeRules : PointmatchModeRules
{
	/// <summary>
	/// Also returned as the config page's icon.
	/// </summary>
	[Serialize]
	public ISprite Icon = null!;
	[Serialize, PortableHash]
	public float ValuePerPoint;
	[Serialize, PortableHash]
	public Time RollingDamageTime;
	[Serialize, PortableHash]
	public Time RespawnDelay;
	[Serialize, PortableHash]
	public Time ManualRespawnCooldown;
	[Serialize, PortableHash]
	public float NotRespawningPenaltyFractionPerSecond;
	[Serialize, PortableHash]
	public float NotRespawningPenaltyDelay;
	[Serialize, PortableHash]
	public Time RespawnSelfDestructDuration;
	[Serialize, PortableHash]
	public float MinRespawnDistanceFromCenter;
	[Serialize, PortableHash]
	public float MinRespawnDistanceFromOthers;
	[Serialize, PortableHash]
	public Angle RespawnCheckAngleIncrement;
	[Serialize, PortableHash]
	public float RespawnCheckDistanceIncrement;
	[Serialize, PortableHash]
	public float JunkDamageFractionPerTick;
	[Serialize, PortableHash]
	public float JunkDamageChancePerTick;
	/// <summary>
	/// Played on the interface audio group when AnimateEnemyDefeated starts its notice.
	/// </summary>
	[Serialize]
	public ISoundEffect EnemyDefeatedSound = null!;
}
