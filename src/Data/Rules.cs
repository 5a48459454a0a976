/*
 * Gathers the game's rule data as serialized fields, filled by a private constructor that the
 * generic serializer calls. Before any field is read, an Action<Rules> taken from the current
 * serial state is invoked with the still-empty instance. A new operation then carries five empty
 * id-keyed dictionaries as custom objects while every field is read reflectively. The Get and
 * TryGet methods only read those dictionaries; this class passes them to the read and never adds
 * to them itself. RulesHash is a portable hash of the instance, computed on first access and
 * cached.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Bullets;
using Garvetix.Codex;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Generators.Planets;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Modes.Pvp.Pointmatch.Arena;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Modes.Pvp.Domination;
using Garvetix.Modes.Pvp.Elimination;
using Garvetix.Modes.Creative;
using Garvetix.Music;
using Garvetix.Resources;
using Garvetix.Ships.Formations;
using Garvetix.Ships.Commands;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Buffs;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Graphics;

namespace Garvetix.Data;

/// <summary>
/// A collection of all rules from around the game.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class Rules {
	[Serialize] public MediaEffectBucketsRules EffectBuckets;

	[Serialize] public Shader LitSpriteShader;
	[Serialize] public Shader SpriteNormalsShader;
	[Serialize(Optional = true)] public Shader LightBufferShader;

	[Serialize] public WidgetRules Widgets;

	/// <summary>
	/// The key here is a string rather than an ID&lt;&gt; type, so IDDictionarySerializer does not
	/// handle this field.
	/// </summary>
	[Serialize, PortableHash] public Dictionary<string, BuffType> Buffs;

	[Serialize, ParallelDeserialize, PortableHash] public ResourceRules[] Resources;
	[Serialize, PortableHash] public ID<ResourceRules> FtlFuelResource;
	[Serialize, PortableHash] public NuggetRules Nuggets;
	[Serialize(ProgressWeight = 50), ParallelDeserialize, PortableHash] public ShipRules[] Ships;
	[Serialize, ParallelDeserialize, PortableHash] public DoodadRules[] Doodads;
	[Serialize, ParallelDeserialize, PortableHash] public FactionRules[] Factions;
	[Serialize] public AbsolutePath BuiltInShipsFolder;

	[Serialize, PortableHash] public CrewRules Crew;
	[Serialize, PortableHash] public RoleRules Roles;
	[Serialize, PortableHash] public CommandRules Commands;
	[Serialize, PortableHash] public BuiltInFormation[] Formations;
	[Serialize] public CustomFormationSlotRules[] CustomFormations;

	[Serialize, PortableHash] public GameRules Game;
	[Serialize, PortableHash] public SimRules Simulation;
	[Serialize] public MapRules GalaxyMap;

	[Serialize, PortableHash] public CareerModeRules CareerMode;
	[Serialize, PortableHash] public CreativeModeRules CreativeMode;
	[Serialize, PortableHash] public EliminationModeRules EliminationMode;
	[Serialize, PortableHash] public ArenaModeRules ArenaMode;
	[Serialize, PortableHash] public DominationModeRules DominationMode;
	[Serialize, PortableHash] public BuildBattleModeRules BuildBattleMode;

	[Serialize] public CodexRules Codex;

	/// <summary>
	/// An ID&lt;&gt; key means IDDictionarySerializer reads this field. Its ParallelDeserialize
	/// attribute moves that serializer onto the parallel path when the attribute applies to it.
	/// </summary>
	[Serialize, ParallelDeserialize, PortableHash] public Dictionary<ID<ShipAIRules>, ShipAIRules> ShipAIs;

	[Serialize, PortableHash] public BuiltinShipsDatabase BuiltinShips;
	[Serialize] public PlanetRules Planets;

	[Serialize] public MenuRules Menus;
	[Serialize] public Dictionary<string, TextSprite> TextSprites;
	[Serialize, ParallelDeserialize] public PostShaderRules[] PostShaders;

	[Serialize] public MusicRules Music;

	/// <summary>
	/// This stays null until RulesHash is first read and never resets, so changing fields
	/// afterwards does not change the reported hash.
	/// </summary>
	int? p_rulesHash;
	public int RulesHash {
		get {
			if (p_rulesHash == null) {
				var hasher = new PortableHasher();
				hasher.RegisterCustomHasher(Halfling.App.Scripts);
				p_rulesHash = hasher.GetPortableHash(this);
			}
			return p_rulesHash.Value;
		}
	}

	/// <summary>
	/// Each Get method throws KeyNotFoundException for an unknown id, while each TryGet returns
	/// false. Factions have only Get.
	/// </summary>
	readonly Dictionary<ID<ShipRules>, ShipRules> _shipRulesById = [];
	public ShipRules GetShipRules(ID<ShipRules> id) => _shipRulesById[id];
	public bool TryGetShipRules(ID<ShipRules> id, [MaybeNullWhen(false)] out ShipRules rules) => _shipRulesById.TryGetValue(id, out rules);
	readonly Dictionary<ID<BulletRules>, BulletRules> _bulletRulesById = [];
	public BulletRules GetBulletRules(ID<BulletRules> id) => _bulletRulesById[id];
	public bool TryGetBulletRules(ID<BulletRules> id, [MaybeNullWhen(false)] out BulletRules rules) => _bulletRulesById.TryGetValue(id, out rules);
	readonly Dictionary<ID<ResourceRules>, ResourceRules> _resourceRulesById = [];
	public ResourceRules GetResourceRules(ID<ResourceRules> id) => _resourceRulesById[id];
	public bool TryGetResourceRules(ID<ResourceRules> id, [MaybeNullWhen(false)] out ResourceRules rules) => _resourceRulesById.TryGetValue(id, out rules);
	readonly Dictionary<ID<DoodadRules>, DoodadRules> _doodadRulesById = [];
	public DoodadRules GetDoodadRules(ID<DoodadRules> id) => _doodadRulesById[id];
	public bool TryGetDoodadRules(ID<DoodadRules> id, [MaybeNullWhen(false)] out DoodadRules rules) => _doodadRulesById.TryGetValue(id, out rules);
	readonly Dictionary<ID<FactionRules>, FactionRules> _factionRulesByID = [];
	public FactionRules GetFactionRules(ID<FactionRules> id) => _factionRulesByID[id];

	// Initialize ---------------------------------------

	[GenericConstructor]
    private Rules(GenericSerialReader reader, ProgressTracker pt) {
		// The current state must hold an Action<Rules>, and it runs before any field is set.
		SerialState state = SerialState.CurrentOperation;
		state.GetCustomObject<Action<Rules>>().Invoke(this); // Inform app that rules will be built

		// The five dictionaries are registered without names on a fresh operation, which ends once
		// the reflective read finishes.
		using (SerialState newState = SerialState.BeginOperation(null)) {
			newState.SetCustomObject(_shipRulesById);
			newState.SetCustomObject(_bulletRulesById);
			newState.SetCustomObject(_resourceRulesById);
			newState.SetCustomObject(_doodadRulesById);
			newState.SetCustomObject(_factionRulesByID);
			reader.ReflectiveRead(this, false, pt, null);
		}

		// Runs after reading, so every text sprite is registered with TextAssetLibrary under its
		// dictionary key, along with its sprite and ProportionalSize flag.
		foreach (var (nameKey, textSprite) in TextSprites) {
			TextAssetLibrary.AddImage(nameKey, textSprite.Sprite, textSprite.ProportionalSize);
		}
    }
}

[ReflectiveSerialization(Explicit = true)]
class PostShaderRules {
	/// <summary>
	/// Each post shader pairs a name key with a material that may be absent.
	/// </summary>
	[Serialize] public KeyString NameKey;
	[Serialize(Optional = true)] public IMaterial Material;
}
