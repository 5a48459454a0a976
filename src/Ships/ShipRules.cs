/*
 * Holds the tuning values for one ship type and builds lookup tables from them when the serializer
 * constructs it. The constructor first reads the fields and checks the shape of the ID. It then
 * registers itself in a dictionary shared by the current serialization operation and indexes parts
 * and doors by each of their IDs. Next it builds texture atlases (in parallel when that is
 * enabled), sorts render layers by stage, adds job priority entries to chosen parts, and works out
 * resource supplier chains and lookups. The order matters: parts are indexed before job
 * associations are resolved, and those associations add priority entries before DefaultPriorities
 * is gathered. The public query methods read only these derived tables.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fires;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Localization;
using Garvetix.Data;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Graphics;
using Halfling.PortableHashing;
using System.Collections.ObjectModel;

namespace Garvetix.Ships {
	/// <summary>
	/// Each field is marked on its own. Fields with Serialize but no PortableHash, such as NameKey,
	/// RenderLayers and Blueprints, are read from data but are not part of the portable hash.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true)]
	class ShipRules {
		/// <summary>
		/// The constructor requires this to contain a dot with text on both sides, and registers it
		/// in the operation's shared ship-rules dictionary.
		/// </summary>
		[Serialize, PortableHash]
		public ID<ShipRules> ID;
		/// <summary>
		/// Each extra ID is registered to this same instance, so a lookup by any of them finds it.
		/// Reusing an ID already registered by any ship makes Dictionary.Add throw.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public ID<ShipRules>[] OtherIDs;

		/// <summary>
		/// Stays 1 when the data omits it.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public float ShipScale = 1f;

		[Serialize]
		public KeyString NameKey;

		/// <summary>
		/// Must not be empty, because the crew speed factors are computed with Max and Min, which
		/// throw on an empty sequence.
		/// </summary>
		[Serialize(ProgressWeight = 100), ParallelDeserialize, PortableHash]
		public PartRules[] Parts;
		[Serialize, PortableHash]
		public DoorRules[] Doors;
		/// <summary>
		/// DefaultDoor resolves this through DoorsByID on each access, so it can match any of a
		/// door's IDs.
		/// </summary>
		[Serialize, PortableHash]
		public ID<DoorRules> DefaultDoorID;

		[Serialize]
		public ExternalWallRules ExternalWalls;
		[Serialize]
		public ExternalWallRules ExternalRoofWalls;

		/// <summary>
		/// Each entry is split into CategoryMinimums and CategoryMaximums. Listing the same
		/// category twice throws on the dictionary Add.
		/// </summary>
		[Serialize(Alias = "CategoryLimits"), PortableHash]
		CategoryLimit[] _categoryLimits;

		/// <summary>
		/// Searched linearly by the noun getters, and the first entry for a category wins.
		/// </summary>
		[Serialize(Alias = "CategoryNouns")]
		CategoryNounData[] _categoryNouns;

		[Serialize(Optional = true)]
		public VitalCategoryInfo[] VitalCategories;

		/// <summary>
		/// Also the input to MaxDiagonalBorders.
		/// </summary>
		[Serialize, PortableHash]
		public IntRect MaxBorders;
		[Serialize(Optional = true), PortableHash]
		public float RotationalInertiaFactor = 1.0f;
		[Serialize, PortableHash]
		public float MaxAbsLinearVelocity;
		[Serialize, PortableHash]
		public float MaxAbsAngularVelocity;

		/// <summary>
		/// Each layer gets its own atlas-building step and is then placed into one of the four
		/// stage-ordered lists below.
		/// </summary>
		[Serialize]
		public Dictionary<ID<ShipRenderLayerRules>, ShipRenderLayerRules> RenderLayers;

		[Serialize]
		public ShipBlueprintRules Blueprints;
		[Serialize]
		public ShipRedprintRules Redprints;

		[Serialize, PortableHash]
		public float BaseLinearDamping;
		[Serialize, PortableHash]
		public float LinearDampingFactorPerSpeed;
		[Serialize, PortableHash]
		public float LinearDampingFactorPerSpeedExponent;
		[Serialize, PortableHash]
		public float MinLinearDamping;

		[Serialize, PortableHash]
		public float BaseAngularDamping;
		[Serialize, PortableHash]
		public float AngularDampingFactorPerSpeed;
		[Serialize, PortableHash]
		public float AngularDampingFactorPerSpeedExponent;
		[Serialize, PortableHash]
		public float MinAngularDamping;

		// How "bouncy" a collision is, accounting for both ships
		[Serialize, PortableHash]
		public float Restitution;

		[Serialize, PortableHash]
		public int ThrusterSolverIterations;
		[Serialize, PortableHash]
		public Vector3 ThrusterSRFFactors;

		[Serialize, PortableHash]
		public Time UncommandedThrusterShutdownDelay;

		[Serialize, PortableHash]
		public float TargetReachedDistanceSizeRatio;
		[Serialize, PortableHash]
		public float TargetResetDistanceSizeRatio;
		[Serialize, PortableHash]
		public float AdjustRotationVelocity;
		[Serialize, PortableHash]
		public float VelocityCalculateFactor;
		[Serialize, PortableHash]
		public float AngularVelocityCalculateFactor;
		[Serialize, PortableHash]
		public float RetroVelocityCalculateFactor;
		[Serialize, PortableHash]
		public float RetroAngularVelocityCalculateFactor;
		[Serialize, PortableHash]
		public Range<Angle> AngleSatisfiedThreshold;
		[Serialize, PortableHash]
		public Range<float> HorizontalSatisfiedThreshold;
		[Serialize, PortableHash]
		public int ForwardThrustRatioHistoryCount;
		[Serialize, PortableHash]
		public float ArrivalTimeOptimisticBuffer;
		[Serialize, PortableHash]
		public float ArrivalTimeRampDown;
		[Serialize, PortableHash]
		public float OrbitModeRadiusFactor;

		[Serialize, PortableHash]
		public int MaxPartSearchIterations;
		[Serialize, PortableHash]
		public Time SupplierSearchInterval;

		[Serialize, PortableHash]
		public float SelfDestructForce;

		[Serialize, PortableHash]
		public float BaseSightRadius;
		[Serialize, PortableHash]
		public float BaseRadarRadius;
		[Serialize, PortableHash]
		public float MinCommsRadius;
		[Serialize, PortableHash]
		public float DefaultTargetingRangeFactor;

		[Serialize, PortableHash]
		public float MapJumpFuelCostPerMass;
		[Serialize, PortableHash]
		public float MapJumpFuelCostPerMassDistance;
		[Serialize, PortableHash]
		public float MapJumpDistanceExponent;

		[Serialize, PortableHash]
		public float LocalJumpFuelCostPerMass;
		[Serialize, PortableHash]
		public float LocalJumpFuelCostPerMassDistance;
		[Serialize, PortableHash]
		public float LocalJumpDistanceExponent;
		[Serialize, PortableHash]
		public float LocalJumpMinDistance;

		[Serialize(Optional = true), PortableHash]
		public bool ImmuneToEnvDamage;

		[Serialize, PortableHash]
		public bool JunkBlocksWeaponLOS;

		[Serialize, PortableHash]
		public ShipRoofRules Roofs;

		[Serialize]
		public ShipFtlEffectRules FtlEffects;

		[Serialize, PortableHash]
		public FireRules Fire;

		[Serialize, PortableHash]
		public int DefaultCollectNuggetPriority;

		/// <summary>
		/// When set, the constructor adds a collect-nuggets priority entry to this part and
		/// replaces the value with the part's primary ID. The other Associate…WithPart fields
		/// follow the same pattern.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateCollectNuggetJobWithPart;

		[Serialize, PortableHash]
		public int DefaultEjectNuggetPriority;

		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateEjectNuggetJobWithPart;

		[Serialize, PortableHash]
		public int DefaultSalvagePriority;

		[Serialize, PortableHash]
		public int DefaultConstructPriority;

		[Serialize, PortableHash]
		public int DefaultDeconstructPriority;

		[Serialize, PortableHash]
		public int DefaultRepairPriority;

		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateSalvageJobWithPart;

		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateConstructJobWithPart;

		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateDeconstructJobWithPart;

		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateRepairJobWithPart;

		[Serialize, PortableHash]
		public Time DefaultConstructionDurationPerHealth;

		[Serialize, PortableHash]
		public Time DefaultRepairDurationPerHealth;

		[Serialize, PortableHash]
		public int ConstructionResourceSearchesPerTick;

		[Serialize, PortableHash]
		public int ConstructionNuggetSinkSearchesPerTick;

		[Serialize, PortableHash]
		public float MaxConstructionShipSpeed;

		[Serialize(Optional = true), PortableHash]
		public ConstructionMode? OverrideConstructionMode;

		[Serialize(Optional = true), PortableHash]
		public bool SalvagingDisabledSuppressesResourceDrops;


		/// <summary>
		/// Categories with no limit entry are absent from both dictionaries; GetCategoryMin and
		/// GetCategoryMax supply 0 and int.MaxValue for them.
		/// </summary>
		public Dictionary<ID<PartCategory>, int> CategoryMinimums { get; }
		public Dictionary<ID<PartCategory>, int> CategoryMaximums { get; }

		/// <summary>
		/// One list per ShipRenderStage. Each list is kept sorted by ShipRenderLayerRules' default
		/// comparison through binary-search insertion.
		/// </summary>
		public readonly List<ShipRenderLayerRules> LowestRenderLayers = new List<ShipRenderLayerRules>();
		public readonly List<ShipRenderLayerRules> LowRenderLayers = new List<ShipRenderLayerRules>();
		public readonly List<ShipRenderLayerRules> HighRenderLayers = new List<ShipRenderLayerRules>();
		public readonly List<ShipRenderLayerRules> HighestRenderLayers = new List<ShipRenderLayerRules>();

		/// <summary>
		/// Maps each priority key to its default. When two parts declare the same key, the first
		/// part in Parts order wins, because entries are added with TryAdd.
		/// </summary>
		public readonly Dictionary<PriorityKey, int> DefaultPriorities = new Dictionary<PriorityKey, int>();

		/// <summary>
		/// Resource type to the parts listed as able to supply it, in Parts order.
		/// ConsumerPartsByType is built the same way from each part's accepted (target) types.
		/// </summary>
		public readonly Dictionary<ID<ResourceRules>, List<PartRules>> SupplierPartsByType = new Dictionary<ID<ResourceRules>, List<PartRules>>();
		public readonly Dictionary<ID<ResourceRules>, List<PartRules>> ConsumerPartsByType = new Dictionary<ID<ResourceRules>, List<PartRules>>();

		/// <summary>
		/// One part can appear under several keys, one for each ID returned by GetAllIDs.
		/// </summary>
		public ReadOnlyDictionary<ID<PartRules>, PartRules> PartsByID { get; }
		public ReadOnlyDictionary<ID<DoorRules>, DoorRules> DoorsByID { get; }
		/// <summary>
		/// Gives the default value instead of throwing when DefaultDoorID matches no door.
		/// </summary>
		public DoorRules DefaultDoor => DoorsByID.GetValueOrDefault(DefaultDoorID);

		/// <summary>
		/// FastestCrewSpeedFactor is the largest of the parts' maximum factors.
		/// SlowestCrewSpeedFactor is the smallest of their minimum factors, with zero factors
		/// excluded.
		/// </summary>
		public float FastestCrewSpeedFactor { get; }
		public float SlowestCrewSpeedFactor { get; }

		/// <summary>
		/// The union of the resource types named in every part's Resources list.
		/// </summary>
		public readonly HashSet<ID<ResourceRules>> ConstructionResources = new HashSet<ID<ResourceRules>>();

		/// <summary>
		/// Expresses MaxBorders in x+y and y−x coordinates. The edges are the minimum of x+y, the
		/// minimum of y−x, the maximum of x+y and the maximum of y−x. For example, Left −2, Top −3,
		/// Right 4 and Bottom 5 give edges −5, −7, 9 and 7.
		/// </summary>
		public IntRect MaxDiagonalBorders => IntRect.FromEdges(
			MaxBorders.Left + MaxBorders.Top, MaxBorders.Top - MaxBorders.Right,
			MaxBorders.Right + MaxBorders.Bottom, MaxBorders.Bottom - MaxBorders.Left
		);

		/// <summary>
		/// Called by the generic serializer. The progress tracker pt may be null, which is why
		/// every use of it is null-conditional or guarded.
		/// </summary>
		[GenericConstructor]
		ShipRules(GenericSerialReader reader, ProgressTracker pt) {
			// Reading the fields counts as one unit of progress. Every derived table below depends
			// on these values, so they must be read first.
			using (pt?.BeginSubOperation(1f)) {
				reader.ReflectiveRead(this, track: false, pt);
			}

			// Only the first dot is checked. "a.b" passes; ".b" (index 0), "a." (index equal to
			// length−1) and "ab" (−1) all throw; "a.b.c" also passes.
			int delimIndex = ID.ToString().IndexOf('.');
			if(delimIndex < 1 || delimIndex >= ID.ToString().Length - 1) {
				throw new Exception($"Ship ID '{ID}' must be in the form of 'author_name.ship_name'.");
			}

			// Register by ID
			var otherShipRules = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<ShipRules>, ShipRules>>();
			// The lock guards the dictionary shared by the whole operation against constructors
			// running at the same time.
			lock(otherShipRules) {
				otherShipRules.Add(ID, this);
				if(OtherIDs != null) {
					foreach(var id in OtherIDs) {
						otherShipRules.Add(id, this);
					}
				}
			}

			// Cache Parts by ID
			var partsByID = new Dictionary<ID<PartRules>, PartRules>();
			// Throws on an ID repeated within one part's IDs or across parts, so every key in
			// PartsByID maps to exactly one part.
			foreach(var part in Parts) {
				foreach(var id in part.GetAllIDs()) {
					if(partsByID.ContainsKey(id)) {
						throw new InvalidOperationException("Duplicate part ID: " + id);
					}
					partsByID.Add(id, part);
				}
				// Collected here so construction resources cover all parts before any later step
				// runs.
				foreach(var resource in part.Resources) {
					ConstructionResources.Add(resource.type);
				}
			}
			PartsByID = new ReadOnlyDictionary<ID<PartRules>, PartRules>(partsByID);

			// Cache Doors by ID
			var doorsByID = new Dictionary<ID<DoorRules>, DoorRules>();
			foreach(var door in Doors) {
				foreach(var id in door.GetAllIDs()) {
					if(doorsByID.ContainsKey(id)) {
						throw new InvalidOperationException("Duplicate door ID: " + id);
					}
					doorsByID.Add(id, door);
				}
			}
			DoorsByID = new ReadOnlyDictionary<ID<DoorRules>, DoorRules>(doorsByID);

			// Store Category Maximums in a dictionary
			CategoryMinimums = new Dictionary<ID<PartCategory>, int>();
			CategoryMaximums = new Dictionary<ID<PartCategory>, int>();
			// Min and Max come from CategoryLimit, whose defaults are 0 and int.MaxValue when
			// omitted.
			foreach(var limit in _categoryLimits) {
				CategoryMinimums.Add(limit.Category, limit.Min);
				CategoryMaximums.Add(limit.Category, limit.Max);
			}

			FastestCrewSpeedFactor = Parts.Max(p => p.GetMaxCrewSpeedFactor());
			SlowestCrewSpeedFactor = Parts.Min(p => p.GetMinCrewSpeedFactor(includeZero: false));

			// XRefs
			foreach(var part in Parts) {
				part.ShipRules = this;
			}
			foreach(var door in Doors) {
				door.ShipRules = this;
			}
			// Holds one action per render layer plus one for blueprints and one for redprints, so
			// it contains RenderLayers.Count + 2 actions. Each lambda captures that iteration's
			// own layerID and layer.
			var tasks = new List<Action>();
			foreach(var (layerID, layer) in RenderLayers) {
				tasks.Add(() => {
					AtlasTools.BuildAtlases(
						GetAtlasSprites(layerID), layer.AtlasTextureParams, hasNormals: layer.HasNormals,
						out Texture[] atlasTextures,
						out Texture[] atlasNormalTextures01, out Texture[] atlasNormalTextures23
					);
					// When BuildAtlases returns no textures, the layer's AtlasTextures is left
					// unset. When normals are absent, the null-conditional indexing stores null in
					// the second and third slots of each tuple.
					if(atlasTextures != null) {
						layer.AtlasTextures = new (Texture, Texture, Texture)[atlasTextures.Length];
						for(int i = 0; i < layer.AtlasTextures.Length; i++) {
							layer.AtlasTextures[i] = (
								atlasTextures[i],
								atlasNormalTextures01?[i],
								atlasNormalTextures23?[i]
							);
							// Debug names follow the form "{layerID}#{index} (RGB)", and the
							// normal pages get "(XY normals)" and "(ZA normals)".
							atlasTextures[i].DebugName = $"{layerID}#{i} (RGB)";
							if(atlasNormalTextures01 != null) {
								atlasNormalTextures01[i].DebugName = $"{layerID}#{i} (XY normals)";
							}
							if(atlasNormalTextures23 != null) {
								atlasNormalTextures23[i].DebugName = $"{layerID}#{i} (ZA normals)";
							}
						}
					}
				});
			}

			// blueprints
			tasks.Add(() => {
				// A single atlas is built from part, door and external-wall blueprint sprites and
				// shared by Blueprints and Redprints. The normal outputs are ignored because
				// hasNormals is false.
				AtlasTools.BuildAtlases(
					GetBlueprintsAtlasSprites(), Blueprints.AtlasTextureParams, hasNormals: false,
					out Texture[] atlasTextures,
					out Texture[] atlasNormalTextures01, out Texture[] atlasNormalTextures23
				);
				if(atlasTextures != null) {
					Blueprints.AtlasTextures = atlasTextures;
					Redprints.AtlasTextures = atlasTextures;
					for(int i = 0; i < atlasTextures.Length; i++) {
						atlasTextures[i].DebugName = $"blueprints#{i}";
					}
				}
			});

			// redprints
			tasks.Add(() => {
				// The repair-indicator sprites go into their own atlas, kept in
				// IndicatorsAtlasTextures and separate from the shared blueprint pages.
				AtlasTools.BuildAtlases(
					Redprints.GetIndicatorsAtlasSprites(), Redprints.RepairIndicatorAtlasTextureParams, hasNormals: false,
					out Texture[] atlasTextures,
					out Texture[] atlasNormalTextures01, out Texture[] atlasNormalTextures23
				);
				if(atlasTextures != null) {
					Redprints.IndicatorsAtlasTextures = atlasTextures;
					for(int i = 0; i < atlasTextures.Length; i++) {
						atlasTextures[i].DebugName = $"indicators#{i}";
					}
				}
			});

			// One progress unit for each action, whichever path runs them.
			using(pt?.BeginSubOperation(tasks.Count, "Atlases")) {
				// With a tracker, WaitAny returns the index of a finished task. Wait then rethrows
				// any failure from that task as an AggregateException, and removing the task keeps
				// the list in step with the next ToArray. Progress rises once per finished atlas.
				if(ParallelDeserializeAttribute.EnableParallelDeserialization) {
					var list = new List<Task>();
					for(int i = 0; i < tasks.Count; i++) {
						list.Add(Task.Run(tasks[i]));
					}
					if(pt != null) {
						using(pt.BeginSubOperation(list.Count)) {
							while(list.Count > 0) {
								int finishedTaskIndex = Task.WaitAny(list.ToArray());
								list[finishedTaskIndex].Wait();
								list.RemoveAt(finishedTaskIndex);
								pt.IncreaseProgress();
							}
						}
					} else {
						// Without a tracker it simply blocks until every atlas is built, and any
						// failure surfaces here.
						Task.WaitAll(list.ToArray());
					}
				} else {
					// On the sequential path each action gets its own sub-operation, named by its
					// index.
					for(int i = 0; i < tasks.Count; i++) {
						using(pt?.BeginSubOperation(1, i.ToString())) {
							tasks[i]();
						}
					}
				}
			}

			// Order render layers
			foreach(var r in RenderLayers.Values) {
				int pos;
				switch(r.RenderStage) {
					case ShipRenderStage.Lowest:
						pos = LowestRenderLayers.BinarySearch(r);
						if(pos < 0) {
							pos = ~pos;
						}
						LowestRenderLayers.Insert(pos, r);
					break;
					case ShipRenderStage.Low:
						pos = LowRenderLayers.BinarySearch(r);
						if(pos < 0) {
							pos = ~pos;
						}
						LowRenderLayers.Insert(pos, r);
					break;
					case ShipRenderStage.High:
						pos = HighRenderLayers.BinarySearch(r);
						if(pos < 0) {
							pos = ~pos;
						}
						HighRenderLayers.Insert(pos, r);
					break;
					case ShipRenderStage.Highest:
						pos = HighestRenderLayers.BinarySearch(r);
						if(pos < 0) {
							pos = ~pos;
						}
						HighestRenderLayers.Insert(pos, r);
					break;
					default:
						// Any stage outside the four known values stops construction.
						throw new NotSupportedException($"Unknown ShipRenderStage '{r.RenderStage}'.");
				}
			}

			// The PartsByID indexer throws KeyNotFoundException when the configured ID matches no
			// part. Storing part.ID afterwards turns an alternate ID into the part's primary ID.
			// The added PriorityInfo uses the fake extinguish component ID as its key, with the
			// fire rules' default priority.
			if(Fire.AssociateFireExtinguishJobWithPart.HasValue) {
				var part = PartsByID[Fire.AssociateFireExtinguishJobWithPart.Value];
				Fire.AssociateFireExtinguishJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, FireExtinguishJob.FakeComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/ExtinguishFire"), Fire.DefaultFireExtinguishPriority, -1));
			}
			// Same pattern for collecting nuggets, keyed by the collect job's fake component ID.
			if(AssociateCollectNuggetJobWithPart.HasValue) {
				var part = PartsByID[AssociateCollectNuggetJobWithPart.Value];
				AssociateCollectNuggetJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, ResourceTransferJob.FakeCollectJobComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/CollectNuggets"), DefaultCollectNuggetPriority, -1));
			}
			// Same pattern for ejecting nuggets, with its own fake component ID.
			if(AssociateEjectNuggetJobWithPart.HasValue) {
				var part = PartsByID[AssociateEjectNuggetJobWithPart.Value];
				AssociateEjectNuggetJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, ResourceTransferJob.FakeEjectJobComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/EjectNuggets"), DefaultEjectNuggetPriority, -1));
			}
			// Salvage and deconstruct share SalvageJob but use different fake component IDs, so
			// their priority keys stay distinct.
			if(AssociateSalvageJobWithPart.HasValue) {
				var part = PartsByID[AssociateSalvageJobWithPart.Value];
				AssociateSalvageJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, SalvageJob.FakeSalvageComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/Salvage"), DefaultSalvagePriority, -1));
			}
			if(AssociateConstructJobWithPart.HasValue) {
				var part = PartsByID[AssociateConstructJobWithPart.Value];
				AssociateConstructJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, ConstructPartJob.FakeComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/Construct"), DefaultConstructPriority, -1));
			}
			if(AssociateDeconstructJobWithPart.HasValue) {
				// The local dictionary holds the same entries as PartsByID, so the lookup result
				// is the same.
				var part = partsByID[AssociateDeconstructJobWithPart.Value];
				AssociateDeconstructJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, SalvageJob.FakeDeconstructComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/Deconstruct"), DefaultDeconstructPriority, -1));
			}
			if(AssociateRepairJobWithPart.HasValue) {
				var part = PartsByID[AssociateRepairJobWithPart.Value];
				AssociateRepairJobWithPart = part.ID;
				var prioKey = new PriorityKey(part.ID, RepairPartJob.FakeComponentID);
				part.PriorityInfos.Add(new PriorityInfo(prioKey, Strings.KeyString("JobNames/Repair"), DefaultRepairPriority, -1));
			}

			// default priorities
			foreach(var part in Parts) {
				foreach(var info in part.PriorityInfos) {
					DefaultPriorities.TryAdd(info.Key, info.DefaultPriority);
				}
			}

			// Starts one chain walk for each part and each type that part can supply.
			foreach(var part in Parts) {
				if(part.CanBeResourceSupplierForTypes != null) {
					foreach(var resourceType in part.CanBeResourceSupplierForTypes) {
						RecursivelyComputeResourceSupplierChain(
							part, resourceType, resourceType);
					}
				}
			}

			// Parts with no supplier or target list are left out of the corresponding dictionary.
			// A type first seen creates its list on demand.
			foreach(var part in Parts) {
				if(part.CanBeResourceSupplierForTypes != null) {
					foreach(var type in part.CanBeResourceSupplierForTypes) {
						if(!SupplierPartsByType.TryGetValue(type, out var supplierParts)) {
							SupplierPartsByType.Add(type, supplierParts = new List<PartRules>());
						}
						supplierParts.Add(part);
					}
				}
				if(part.CanBeResourceSupplierTargetForTypes != null) {
					foreach(var type in part.CanBeResourceSupplierTargetForTypes) {
						if(!ConsumerPartsByType.TryGetValue(type, out var supplierParts)) {
							ConsumerPartsByType.Add(type, supplierParts = new List<PartRules>());
						}
						supplierParts.Add(part);
					}
				}
			}
		}

		/// <summary>
		/// A category with no configured limit is treated as unlimited.
		/// </summary>
		public int GetCategoryMax(ID<PartCategory> category) {
			if(CategoryMaximums.TryGetValue(category, out var max)) {
				return max;
			}
			return int.MaxValue;
		}

		/// <summary>
		/// A category with no configured limit has no required minimum.
		/// </summary>
		public int GetCategoryMin(ID<PartCategory> category) {
			if(CategoryMinimums.TryGetValue(category, out var min)) {
				return min;
			}

			return 0;
		}

		/// <summary>
		/// Falls back to plain text of the category ID when there is no noun entry or its key is
		/// null. GetCategoryPluralNoun does the same with PluralKey.
		/// </summary>
		public ITextProvider GetCategorySingularNoun(ID<PartCategory> category) {
			var cnd = _categoryNouns.FirstOrDefault(cnd => cnd.Category == category);
			var prov = cnd?.SingularKey;

			if(prov != null) {
				return prov;
			}

			return new SimpleTextProvider(category.ToString());
		}

		public ITextProvider GetCategoryPluralNoun(ID<PartCategory> category) {
			var cnd = _categoryNouns.FirstOrDefault(cnd => cnd.Category == category);
			var prov = cnd?.PluralKey;

			if(prov != null) {
				return prov;
			}

			return new SimpleTextProvider(category.ToString());
		}

		/// <summary>
		/// Lazily yields one layer's sprites in this order: parts, doors, external walls, roof
		/// walls, then fire. It runs inside that layer's atlas action.
		/// </summary>
		public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID) {
			foreach(var sprite in Parts.SelectMany(p => p.GetAtlasSprites(layerID))) {
				yield return sprite;
			}
			foreach(var sprite in Doors.SelectMany(d => d.GetAtlasSprites(layerID))) {
				yield return sprite;
			}
			foreach(var sprite in ExternalWalls.GetAtlasSprites(layerID)) {
				yield return sprite;
			}
			foreach(var sprite in ExternalRoofWalls.GetAtlasSprites(layerID)) {
				yield return sprite;
			}
			foreach(var sprite in Fire.GetAtlasSprites(layerID)) {
				yield return sprite;
			}
		}

		/// <summary>
		/// Lazily yields the blueprint sprites of parts and doors, then the blueprint external
		/// walls, for the shared blueprint atlas.
		/// </summary>
		public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites() {
			foreach(var sprite in Parts.SelectMany(p => p.GetBlueprintsAtlasSprites())) {
				yield return sprite;
			}
			foreach(var sprite in Doors.SelectMany(d => d.GetBlueprintsAtlasSprites())) {
				yield return sprite;
			}
			foreach(var sprite in Blueprints.ExternalWalls.GetAtlasSprites()) {
				yield return sprite;
			}
		}

		/// <summary>
		/// Returns false and leaves psd untouched when its ID matches no part. Otherwise it
		/// rewrites psd to the part's primary ID, reporting idChanged. Flipping is requested before
		/// the flippable check, so a part that cannot be flipped ends with FlipX false. For
		/// example, an alternate ID listed in FlipWhenLoadingIDs on a flippable, non-rotatable part
		/// ends with the primary ID, FlipX true and Rotation 0.
		/// </summary>
		public bool TryUpgradePartSaveData(
			ref PartSaveData psd, out bool idChanged
		) {
			idChanged = false;
			if(PartsByID.TryGetValue(psd.ID, out var part)) {
				if(part.FlipWhenLoadingIDs?.Contains(psd.ID) ?? false) {
					psd.FlipX = true;
				}
				if(psd.ID != part.ID) {
					psd.ID = part.ID;
					idChanged = true;
				}
				if(!part.IsRotateable) {
					psd.Rotation = 0;
				}
				if(!part.IsFlippable) {
					psd.FlipX = false;
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false when the ID was renamed and the upgraded data already appears in
		/// checkCollection, so a caller can drop duplicates. psd is still modified through ref in
		/// that case. A null collection skips the check.
		/// </summary>
		public bool TryUpgradePartSaveData(
			ref PartSaveData psd, ICollection<PartSaveData> checkCollection
		) {
			if(TryUpgradePartSaveData(ref psd, out var idChanged)) {
				return !idChanged || checkCollection == null || !checkCollection.Contains(psd);
			}

			return false;
		}

		/// <summary>
		/// The same duplicate check, done against pairs of the upgraded data and tupleValue.
		/// </summary>
		public bool TryUpgradePartSaveData<TId>(
			ref PartSaveData psd, TId tupleValue, ICollection<(PartSaveData psd, TId id)> checkCollection
		) {
			if(TryUpgradePartSaveData(ref psd, out var idChanged)) {
				return !idChanged || checkCollection == null || !checkCollection.Contains((psd, tupleValue));
			}

			return false;
		}

		/// <summary>
		/// Marks every part that, directly or through intermediate parts, feeds the upstream type.
		/// For a part that does not itself accept neededType, upstreamType is added to its set. The
		/// first time that happens, the walk goes on to each type the part accepts and to every
		/// part that can supply that type. Because Add returns false for a pair already recorded,
		/// each part expands at most once per upstream type, which ends cycles. For example, take
		/// part A, which supplies type P and accepts F, and part B, which supplies F. A is marked
		/// for P, then B is visited with needed type F, and B is marked for P unless B accepts F.
		/// </summary>
		private void RecursivelyComputeResourceSupplierChain(
			PartRules part, ID<ResourceRules> upstreamType,
			ID<ResourceRules> neededType
		) {
			// Supplier can directly satisfy the needed type, so stop checking further.
			if(part.CanBeResourceSupplierTargetForType(neededType)) {
				return;
			}
			part.IsDownstreamResourceSupplierForTypes ??= new HashSet<ID<ResourceRules>>();
			if(part.IsDownstreamResourceSupplierForTypes.Add(upstreamType) && part.CanBeResourceSupplierTargetForTypes != null) {
				// did not report it already, so recurse to other supplier types
				foreach(var supplierType in part.CanBeResourceSupplierTargetForTypes) {
					foreach(var nextSupplier in Parts) {
						if(!nextSupplier.CanBeResourceSupplierForType(supplierType)) {
							continue;
						}
						RecursivelyComputeResourceSupplierChain(
							nextSupplier, upstreamType, supplierType);
					}
				}
			}
		}

		/// <summary>
		/// When omitted, Min defaults to 0 and Max to int.MaxValue, the same values GetCategoryMin
		/// and GetCategoryMax return for unlisted categories.
		/// </summary>
		[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
		class CategoryLimit {
			[Serialize, PortableHash]
			public readonly ID<PartCategory> Category;
			[Serialize(Optional = true, DefaultValue = 0), PortableHash]
			public readonly int Min;
			[Serialize(Optional = true, DefaultValue = int.MaxValue), PortableHash]
			public readonly int Max;
		}

		/// <summary>
		/// Read only by the category noun getters. A missing entry falls back to the category ID
		/// text.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		class CategoryNounData {
			[Serialize]
			public readonly ID<PartCategory> Category;
			[Serialize]
			public readonly KeyString SingularKey;
			[Serialize]
			public readonly KeyString PluralKey;
		}
	}
}
