using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Resources;
using Garvetix.Resources;
using Garvetix.Data;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Crew
{
	/// <summary>
	/// One crew member, whatever body it has at the moment: its name, looks, player and role, the
	/// ship it belongs to (HomeShip), its job, what it carries and where it is heading. Its body,
	/// Form, is a ShipCrew while it walks inside a ship and a SpaceCrew while it floats in space;
	/// the body moves it towards Destination and calls Update each crew tick, and OnArrived when it
	/// is there.
	/// </summary>
	/// <remarks>
	/// Saves and the network keep one soul for all references: saves track it, and the network
	/// sends its UniqueID (CrewSoulReferenceSerializer).
	/// </remarks>
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences(ExcludeSerializers = new[] { typeof(BinarySerializer) })]
	internal class CrewSoul : Job.ICrewSoulMembers, CrewSource.ICrewSoulMembers, ShipCrewManager.ICrewSoulMembers, IMediaSoulEffectApplier, IResourceSource
	{
		/// <summary>
		/// Crew without a home ship share one homeless job per simulation.
		/// </summary>
		private static readonly ConditionalWeakTable<SimRoot, HomelessJob> s_homelessJobs = new ConditionalWeakTable<SimRoot, HomelessJob>();

		/// <summary>
		/// Crew in space short of oxygen share one refill job per simulation, which comes before any
		/// other job until they are aboard again.
		/// </summary>
		private static readonly ConditionalWeakTable<SimRoot, RefillO2Job> s_refillO2Jobs = new ConditionalWeakTable<SimRoot, RefillO2Job>();

		[Serialize(Alias = "UniqueID", Optional = true)]
		private ObjectID p_uniqueID;

		private ICrewForm? p_form;
		private MediaEffectManager? _mediaEffects;

		/// <summary>
		/// Given when the crew member first comes into a simulation; default until then.
		/// </summary>
		public ObjectID UniqueID => p_uniqueID;

		/// <summary>
		/// The name a player gave; null for none.
		/// </summary>
		[Serialize(Optional = true)]
		public string? Name { get; set; }

		/// <summary>
		/// Seeds the head, body and hair the crew member is drawn with (CreateAppearanceSeed).
		/// </summary>
		[Serialize]
		public uint AppearanceSeed { get; set; }

		[Serialize(Optional = true)]
		public uint BodyTypeIndex { get; set; }

		[Serialize(Optional = true)]
		public uint SkinColorIndex { get; set; }

		[Serialize(Optional = true)]
		public uint HairColorIndex { get; set; }

		[Serialize(Optional = true)]
		public bool IsFavorite { get; set; }

		/// <summary>
		/// The player the crew member works for; negative for none.
		/// </summary>
		[Serialize]
		public int PlayerIndex { get; set; }

		/// <summary>
		/// The role on the home ship; its crew source sets it.
		/// </summary>
		[Serialize(Optional = true)]
		public int RoleID { get; set; }

		[Serialize(Optional = true)]
		public CarriedResource CarriedResource { get; set; }

		/// <summary>
		/// The ship whose crew this is; null for homeless crew.
		/// </summary>
		public Ship? HomeShip { get; private set; }

		public Job? Job { get; private set; }

		public Destination Destination { get; set; }

		private bool _isDestinationPending;

		/// <summary>
		/// The crew member's body: a ShipCrew or a SpaceCrew, or null while it has none.
		/// </summary>
		public ICrewForm? Form
		{
			get => p_form;
			set
			{
				if (value != null && value.Soul != this)
				{
					throw new InvalidOperationException("The form belongs to another crew member.");
				}
				if (value != p_form)
				{
					p_form = value;
					// Effects played on the crew member follow its new body.
					_mediaEffects = null;
					if (value?.Sim is { } sim)
					{
						EnsureUniqueID(sim);
					}
				}
			}
		}

		public ShipCrew? ShipCrew => p_form as ShipCrew;

		public SpaceCrew? SpaceCrew => p_form as SpaceCrew;

		public bool IsOnShip => p_form is ShipCrew;

		/// <summary>
		/// The ship the crew member is aboard, which need not be its home ship.
		/// </summary>
		public Ship? CurrentShip => ShipCrew?.Ship;

		public SimRoot? Sim => p_form?.Sim ?? HomeShip?.Sim;

		public CrewRules Rules => GameApp.Rules.Crew;

		public CrewSource? CrewSource { get; private set; }

		/// <summary>
		/// Where the crew source was when it took this crew member; kept after the source is gone.
		/// </summary>
		public IntVector2? CrewSourceLoc { get; private set; }

		/// <summary>
		/// The role on the home ship, or its default role when RoleID names none; null without a home
		/// ship.
		/// </summary>
		public Role? Role => HomeShip is { } ship ? ship.Roles.GetRoleByID(RoleID) ?? (ship.Roles.Count > 0 ? ship.Roles.DefaultRole : null) : null;

		public bool IsLocalPlayerCrew => Sim?.Game is { } game && game.LocalPlayerIndex == PlayerIndex;

		/// <summary>
		/// True while the crew member is off its home ship and far enough from it to be in danger of
		/// losing it.
		/// </summary>
		public bool HasDistanceWarning
		{
			get
			{
				if (HomeShip is not { } ship || CurrentShip == ship || p_form is null)
				{
					return false;
				}
				Circle homeCircle = ship.DetWorldBoundingCircle;
				Vector2 location = p_form.DetWorldLocation;
				return homeCircle.DistanceTo(ref location) > Rules.LoseHomeShipWarningDistance;
			}
		}

		/// <summary>
		/// Plays effects on the crew member's body; made anew when the body changes.
		/// </summary>
		public MediaEffectManager MediaEffects
		{
			get
			{
				if (_mediaEffects == null)
				{
					SceneNode owner = (SceneNode?)SpaceCrew ?? ShipCrew?.Ship ?? throw new InvalidOperationException("The crew member has no body.");
					_mediaEffects = new MediaEffectManager(owner);
				}
				return _mediaEffects;
			}
		}

		public CrewSoul(string? name, uint appearanceSeed, int roleID, int playerIndex)
		{
			Name = name;
			AppearanceSeed = appearanceSeed;
			RoleID = roleID;
			PlayerIndex = playerIndex;
		}

		[GenericConstructor]
		private CrewSoul(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
		}

		/// <summary>
		/// Packs the three appearance seeds into one: 10 bits of the head seed, then 11 of the body
		/// seed and 11 of the hair seed.
		/// </summary>
		public static uint CreateAppearanceSeed(uint headSeed, uint bodySeed, uint hairSeed)
		{
			return (headSeed & 0x3FFu) | ((bodySeed & 0x7FFu) << 10) | ((hairSeed & 0x7FFu) << 21);
		}

		/// <summary>
		/// Runs once per crew tick, before the body moves: gives a crew member without a job its
		/// fallback job, and lets the job move the destination.
		/// </summary>
		public void Update()
		{
			// Only crew in space, or still holding the refill job, can need or let go of it.
			if (Sim is { } sim && (SpaceCrew != null || Job is RefillO2Job))
			{
				var refillO2 = s_refillO2Jobs.GetValue(sim, s => new RefillO2Job(s));
				bool needsO2 = refillO2.IsValidFor(this);
				if (needsO2 != (Job == refillO2))
				{
					Job?.UnassignCrew(this);
					if (needsO2)
						refillO2.AssignCrew(this);
				}
			}
			if (Job == null)
			{
				AssignFallbackJob();
			}
			if (Job != null)
			{
				if (_isDestinationPending)
				{
					_isDestinationPending = false;
					Destination = Job.GetDestination(this);
				}
				var dest = Destination;
				Job.UpdateDestinationOf(this, ref dest);
				Destination = dest;
			}
		}

		/// <summary>
		/// Called by the body each crew tick that it stands at the destination; the job does its
		/// work there and gives the next destination.
		/// </summary>
		public void OnArrived(Time dt)
		{
			var job = Job;
			if (job == null)
			{
				return;
			}
			job.OnCrewArrived(this, dt, out var newDest);
			// A job that let the crew member go already gave it a new destination, or none.
			if (Job == job || newDest.HasDestination)
			{
				Destination = newDest;
			}
		}

		/// <summary>
		/// Whether the crew member can get to the crew source: by walking there, or through an
		/// airlock of the source's part.
		/// </summary>
		public bool HasPathTo(CrewSource source)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (ShipCrew is { CurrentPart: { } part } shipCrew && shipCrew.Ship == source.Ship)
			{
				return part.HasPathTo(shipCrew.CurrentCell, source.Part, allowAirlockTraversal: true);
			}
			return Airlock.HasContiguousWith(source.Part);
		}

		/// <summary>
		/// Puts the crew member back at its crew source on its home ship, carrying nothing and with
		/// no job. Returns false, changing nothing, when it has no source there.
		/// </summary>
		public bool ResetToSource()
		{
			if (CrewSource is not { } source || source.Ship is not { } ship || ship != HomeShip)
			{
				return false;
			}
			Job?.UnassignCrew(this);
			CarriedResource = CarriedResource.None;
			var loc = source.GetIdleLocation();
			if (ShipCrew is { } shipCrew && shipCrew.Ship == ship)
			{
				shipCrew.SetLocation(loc, setVelocity: false, keepStatus: false, debugThrow: false);
			}
			else
			{
				RemoveForm();
				ship.Crew.AddCrew(new ShipCrew(this, loc));
			}
			Destination = default;
			return true;
		}

		/// <summary>
		/// Removes the crew member: it loses its body, job, source and home ship. A deleted soul can
		/// be given a new body again (a ship's crew manager does so for souls it is handed).
		/// </summary>
		/// <param name="dropCarried">Whether what it carries is lost too.</param>
		public void Delete(bool dropCarried = true)
		{
			Job?.UnassignCrew(this);
			CrewSource?.UnassignCrew(this);
			HomeShip?.Crew.UnassignCrew(this, moveHome: false);
			RemoveForm();
			Destination = default;
			if (dropCarried)
			{
				CarriedResource = CarriedResource.None;
			}
		}

		/// <summary>
		/// The crew member dies: its home ship counts one more killed crew, it is deleted, and the
		/// game mode is told where and on which ships it happened.
		/// </summary>
		public void Kill(DeathCause cause)
		{
			var sim = Sim;
			var home = HomeShip;
			var onShip = CurrentShip;
			var worldLoc = p_form?.DetWorldLocation ?? Vector2.Zero;
			if (home != null)
			{
				home.Crew.KilledCrew++;
			}
			Delete();
			// A home ship already gone from the simulation (deleted while its crew were outside) is not the mode's to judge.
			sim?.Mode.OnCrewKilled(this, worldLoc, onShip, home?.Sim == sim ? home : null);
		}

		public override string ToString() => Name ?? $"Crew {UniqueID}";

		/// <summary>
		/// Takes the crew member's body out of its ship or out of space.
		/// </summary>
		private void RemoveForm()
		{
			switch (p_form)
			{
				case ShipCrew shipCrew:
					shipCrew.Ship?.Crew.RemoveCrew(shipCrew, true);
					break;
				case SpaceCrew spaceCrew:
					spaceCrew.Parent = null;
					break;
			}
			Form = null;
		}

		private void AssignFallbackJob()
		{
			if (HomeShip is { } ship)
			{
				ship.Jobs.IdleJob.AssignCrew(this);
			}
			else if (Sim is { } sim)
			{
				s_homelessJobs.GetValue(sim, s => new HomelessJob(s)).AssignCrew(this);
			}
		}

		private void EnsureUniqueID(SimRoot sim)
		{
			// A random ID no other crew member of the simulation has; drawn from the simulation's
			// generator so every player gets the same one.
			if (p_uniqueID == default)
			{
				ObjectID id;
				do
				{
					id = ObjectID.NewRandom(sim.Rand);
				} while (id == default || sim.Crew[id] != null || !sim.IsObjectIDAvailable(id));
				p_uniqueID = id;
			}
		}

		void Job.ICrewSoulMembers.OnAssignedToJob(Job job)
		{
			// The job sets the crew member up in its OnCrewAssigned hook, which runs after this:
			// its destination is asked for on the next update.
			Job = job;
			_isDestinationPending = true;
		}

		void Job.ICrewSoulMembers.OnUnassignedFromJob()
		{
			Job = null;
		}

		CrewSource? CrewSource.ICrewSoulMembers.CrewSource
		{
			set => CrewSource = value;
		}

		IntVector2? CrewSource.ICrewSoulMembers.CrewSourceLoc
		{
			set => CrewSourceLoc = value;
		}

		Ship? ShipCrewManager.ICrewSoulMembers.HomeShip
		{
			set
			{
				HomeShip = value;
				if (value?.Sim is { } sim)
				{
					EnsureUniqueID(sim);
				}
			}
		}

		#region IResourceSource

		// A crew member is the source of what it carries, for a transfer that takes its load
		// somewhere (ResourceManager.CarriedResourceTransfer).

		ID<ResourceRules> IResourceSource.ResourceType => CarriedResource.Type;

		int IResourceSource.Resources => CarriedResource.Quantity;

		int IResourceSource.SortPriority => ResourceManager.SORT_PRIORITY_WRONG_TYPE;

		SimRoot IResourceSource.Sim => Sim!;

		Ship? IResourceSource.Ship => CurrentShip;

		Part? IResourceSource.Part => ShipCrew?.CurrentPart;

		Vector2 IResourceSource.Center => ShipCrew?.Location ?? throw new NotSupportedException("The crew member is not on a ship.");

		Vector2 IResourceSource.WorldCenter => p_form?.DetWorldLocation ?? throw new NotSupportedException("The crew member has no body.");

		bool IResourceSource.AllowExternalPickup => SpaceCrew != null;

		Destination IResourceSource.GetPickUpDestination()
		{
			return p_form switch
			{
				ShipCrew { CurrentPart: { } part } shipCrew => new Destination(part, shipCrew.Location),
				SpaceCrew spaceCrew => new Destination(spaceCrew.DetWorldLocation),
				_ => default,
			};
		}

		Destination IResourceSource.GetCrewSearchOrigin() => ((IResourceSource)this).GetPickUpDestination();

		/// <summary>
		/// To itself a crew member gives what it already holds; another crew member takes part of
		/// its load.
		/// </summary>
		int IResourceSource.GiveResources(CrewSoul crew, float dt, int maxToGive)
		{
			if (crew == null)
			{
				throw new ArgumentNullException(nameof(crew));
			}
			int amount = Math.Min(maxToGive, CarriedResource.Quantity);
			if (amount <= 0 || crew == this)
			{
				return Math.Max(amount, 0);
			}
			var type = CarriedResource.Type;
			crew.CarriedResource = new CarriedResource(crew.CarriedResource.QuantityOfType(type) + amount, type);
			return ((IResourceSource)this).SubtractResources(amount);
		}

		int IResourceSource.SubtractResources(int amount)
		{
			int taken = Math.Min(Math.Max(amount, 0), CarriedResource.Quantity);
			CarriedResource = CarriedResource.SubtractQuantity(taken);
			return taken;
		}

		bool IResourceSource.IsWithinSightOfTeam(int team)
		{
			return p_form switch
			{
				ShipCrew { Ship: { } ship } => ship.IsWithinSightOfTeam(team),
				SpaceCrew spaceCrew => spaceCrew.IsWithinSightOfTeam(team),
				_ => false,
			};
		}

		#endregion

		float? IEffectAnchor.RoofOpacity => ShipCrew?.Ship?.Renderer.RoofOpacity;

		float IEffectAnchor.IntensityDampenFactor => ShipCrew?.Ship?.Renderer.IntensityDampenFactor ?? 1f;

		bool IEffectAnchor.ExistsInScene(SceneRoot root)
		{
			return p_form switch
			{
				ShipCrew shipCrew => shipCrew.Ship?.Root == root,
				SpaceCrew spaceCrew => spaceCrew.Root == root,
				_ => false,
			};
		}

		Direction IEffectAnchor.GetWorldRotation(Angle rotOffset)
		{
			return p_form switch
			{
				ShipCrew shipCrew => shipCrew.Ship!.TransformRotationToWorld(shipCrew.Rotation + (float)rotOffset),
				SpaceCrew spaceCrew => spaceCrew.WorldRotation + (float)rotOffset,
				_ => Direction.Zero + (float)rotOffset,
			};
		}

		Vector2 IEffectAnchor.GetLinearVelocityFromWorldPoint(Vector2 worldPoint)
		{
			return p_form switch
			{
				ShipCrew { Ship: { } ship } => (Vector2)ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldPoint),
				SpaceCrew spaceCrew => spaceCrew.Physics.LinearVelocity,
				_ => Vector2.Zero,
			};
		}
	}
}
