/*
 * Saves a ship's design, either as a gzip-compressed node tree written to a stream or as a PNG
 * image written to a file picked through a save dialog. It also answers sight, radar and diplomacy
 * questions: sight and radar ask an optional special provider first, and diplomacy falls back to
 * the simulation mode's rules keyed by player index. It writes the ship's full state for generic
 * serialization and moves physical parts and doors toward blueprints, or blueprints toward them,
 * through a pooled ShipUpdateInfo. It caches whether pending construction is only a rebuild, with
 * change events clearing that cache. It also fills resources and crew to maximum and resets
 * transient state before stasis.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Ships.AI;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fires;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Ftl;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Roles;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Garvetix.Ships;

internal partial class Ship : SimObject, ITarget, IFocusTarget, IFrameOfReference, IFrameOfRotation, IDeletableSimObject, ITransformableSimObject, ISelectableSimObject, IGenericSerializable
{
	/// <summary>
	/// Only the header goes to the raw stream. The node tree goes through a GZipStream opened with
	/// leaveOpen true, so disposing the compressor flushes the compressed data without closing the
	/// caller's stream.
	/// </summary>
	public void SaveDesign(Stream stream)
	{
		Extensions.WriteHeader(stream, SAVE_FILE_HEADER);

		OBNode node = new OBNode();
		this.SaveDesign(node);

		using (GZipStream stream2 = new GZipStream(stream, CompressionLevel.Optimal, true))
		{
			node.WriteTo(stream2);
		}
	}

	/// <summary>
	/// The output file is a PNG rendered from the design, not the node format used by SaveDesign.
	/// Exceptions are caught only when dialogOnError is true. Otherwise they propagate to the
	/// caller. A null path throws before error is assigned.
	/// </summary>
	public void SaveDesignAs(string filepath, bool dialogOnError, out bool error)
	{
		// Retries opening only for an IOException with that exact HResult, and any other exception
		// escapes at once. The counter starts at 10 and drops before each attempt, so the tenth
		// failure sees 0 and rethrows, after nine 250 ms sleeps.
		FileStream _OpenFileStream()
		{
			int failures = 10;
			while (true)
			{
				failures--;
				try
				{
					return new FileStream(filepath, FileMode.Create, FileAccess.Write);
				}
				catch (IOException e) when (e.HResult == -2147024864)
				{
					if (failures <= 0)
					{
						throw;
					}
					Thread.Sleep(250);
				}
			}
		}

		if (filepath == null)
		{
			throw new ArgumentNullException("filepath");
		}
		error = false;
		try
		{
			// GetDirectoryName gives null for a root path, and in that case no directory is
			// created.
			string directoryName = Path.GetDirectoryName(filepath);
			if (directoryName != null)
			{
				Directory.CreateDirectory(directoryName);
			}
			// The texture is disposed after the file stream closes, because the using blocks are
			// nested.
			using (Halfling.Graphics.TextureData? textureData = this.SaveDesignToTextureData())
			{
				using (Stream stream = _OpenFileStream())
				{
					textureData.SaveTo(stream, Halfling.Graphics.ImageFileFormat.Png, 0);
					// The unsaved-changes flag is cleared only if SaveTo returned without
					// throwing.
					this.Metadata.HasUnsavedChanges = false;
				}
			}
		}
		catch (Exception ex) when (dialogOnError)
		{
			Logger.Log(ex.ToString());
			ErrorReporter.OnException(ex);
			// An access-denied failure gets its own message. Both messages escape the path and the
			// exception text for XML before they go into the dialog text.
			if (ex is UnauthorizedAccessException)
			{
				OneButtonDialog.Show(Strings.FormatText("Misc/SaveShipUnauthorizedAccess", new object[]
				{
					StringTools.EscapeForXml(filepath),
					StringTools.EscapeForXml(ex.Message)
				}), null);
			}
			else
			{
				OneButtonDialog.Show(Strings.FormatText("Misc/SaveShipError", new object[]
				{
					StringTools.EscapeForXml(filepath),
					StringTools.EscapeForXml(ex.Message)
				}), null);
			}
			error = true;
		}
	}

	/// <summary>
	/// Because it is async void, callers cannot await it, and it returns to them at the first
	/// await. A null path from the dialog means nothing is saved. A rename happens only after a
	/// save with no error.
	/// </summary>
	public async void ShowSaveDialog(bool renameShip)
	{
		string filepath = await ShipLibraryDialog.Show(ShipDialogMode.Save, this.Metadata.PlainShipName, 0, int.MaxValue, false);
		if (filepath != null)
		{
			bool error;
			this.SaveDesignAs(filepath, true, out error);
			if (renameShip && !error)
			{
				string nameFromFilename = Ship.GetNameFromFilename(filepath);
				if (this.Game != null)
				{
					// Inside a game, the rename is sent as a multiplayer input rather than set
					// directly. Outside a game, the metadata is changed in place.
					this.Game.NetManager.EnqueueInput(new MPSetShipInfoInput(this, nameFromFilename, this.Metadata.Author, this.Metadata.Description));
				}
				else
				{
					this.Metadata.PlainShipName = nameFromFilename;
				}
			}
		}
	}

	/// <summary>
	/// When a special sight provider exists, its answer wins outright. Otherwise sight is given to
	/// teams -4 and -5 and to the ship's own team.
	/// </summary>
	public bool GivesSightFor(int team)
	{
		return this.SpecialSightProvider?.GivesSightFor(team) ?? (team == -4 || team == -5 || team == this.Metadata.Team);
	}

	/// <summary>
	/// Team -5 returns true before the special provider is even asked. Otherwise a non-null
	/// provider answer is final. Failing both, the ship is visible if it gives its own sight to
	/// that team and the mode lets it see, or if any of that team's sight circles overlap its
	/// bounding circle.
	/// </summary>
	public bool IsWithinSightOfTeam(int team)
	{
		if (team == -5)
		{
			return true;
		}
		bool? specialSight = this.SpecialSightProvider?.IsWithinSightOf(team);
		if (specialSight != null)
		{
			return specialSight.GetValueOrDefault();
		}
		return (this.GivesSightFor(team) && this.Sim.Mode.DoesShipHaveSight(this)) || this.Sim.Ships.TeamSightCirclesIntersectWith<Circle>(team, this.DetWorldBoundingCircle, true);
	}

	/// <summary>
	/// Game is used without a null check, so this needs the ship to be in a game.
	/// </summary>
	public bool IsWithinSightOfPlayer(int playerIndex)
	{
		int team = this.Game.GetPlayerState(playerIndex, false).Team;
		return this.IsWithinSightOfTeam(team);
	}

	/// <summary>
	/// True if either the faction's military player or its civilian player can see the ship.
	/// </summary>
	public bool IsWithinSightOfFaction(FactionRules faction)
	{
		return this.IsWithinSightOfPlayer(faction.MilitaryPlayerIndex) || this.IsWithinSightOfPlayer(faction.CivilianPlayerIndex);
	}

	/// <summary>
	/// Works like IsWithinSightOfTeam, except it tests radar circles and has no -5 shortcut.
	/// </summary>
	public bool IsWithinRadarOfTeam(int team)
	{
		bool? specialRadar = this.SpecialSightProvider?.IsWithinRadarOf(team);
		if (specialRadar != null)
		{
			return specialRadar.GetValueOrDefault();
		}
		return (this.GivesSightFor(team) && this.Sim.Mode.DoesShipHaveSight(this)) || this.Sim.Ships.TeamRadarCirclesIntersectWith<Circle>(team, this.DetWorldBoundingCircle, true);
	}

	public bool IsWithinRadarOfPlayer(int playerIndex)
	{
		int team = this.Game.GetPlayerState(playerIndex, false).Team;
		return this.IsWithinRadarOfTeam(team);
	}

	/// <summary>
	/// Setting the cached local-player sight value to null makes the next query compute it again.
	/// </summary>
	public void ResetSightCache()
	{
		this._inSightOfLocalPlayer = null;
	}

	/// <summary>
	/// A ship is never its own enemy. With no simulation, the answer is false.
	/// </summary>
	public bool IsEnemiesWith(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		return ship != this && this.Sim != null && this.Sim.Mode.AreEnemies(this.Metadata.PlayerIndex, ship.Metadata.PlayerIndex);
	}

	public bool IsEnemiesWith(int playerIndex)
	{
		return this.Sim?.Mode.AreEnemies(this.Metadata.PlayerIndex, playerIndex) ?? false;
	}

	/// <summary>
	/// A ship is always allied with itself, even outside a simulation. For any other ship, the mode
	/// decides, and with no simulation the answer is false.
	/// </summary>
	public bool IsAlliesWith(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		return ship == this || (this.Sim != null && this.Sim.Mode.AreAllies(this.Metadata.PlayerIndex, ship.Metadata.PlayerIndex));
	}

	public bool IsAlliesWith(int playerIndex)
	{
		return this.Sim?.Mode.AreAllies(this.Metadata.PlayerIndex, playerIndex) ?? false;
	}

	/// <summary>
	/// Matches IsAlliesWith: true for this ship itself, otherwise the mode decides.
	/// </summary>
	public bool IsSamePlayerAs(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		return ship == this || (this.Sim != null && this.Sim.Mode.AreSamePlayer(this.Metadata.PlayerIndex, ship.Metadata.PlayerIndex));
	}

	public bool IsSamePlayerAs(int playerIndex)
	{
		return this.Sim?.Mode.AreSamePlayer(this.Metadata.PlayerIndex, playerIndex) ?? false;
	}

	/// <summary>
	/// The mode receives the attacker's index, this ship's index, the health type, whether this
	/// ship is the intended target, and whether the attacker is this ship. With no simulation, the
	/// answer is false.
	/// </summary>
	public bool CanBeDamagedBy(Ship ship, Ship target, HealthType? healthType = null)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		return this.Sim != null && this.Sim.Mode.CanDamage(ship.Metadata.PlayerIndex, this.Metadata.PlayerIndex, healthType, target == this, ship == this);
	}

	/// <summary>
	/// The attacker here is only a player index, so the flag for the attacker being this ship is
	/// always false.
	/// </summary>
	public bool CanBeDamagedBy(int playerIndex, Ship target, HealthType? healthType = null)
	{
		return this.Sim != null && this.Sim.Mode.CanDamage(playerIndex, this.Metadata.PlayerIndex, healthType, target == this, false);
	}

	/// <summary>
	/// Self-targeting is refused unless allowSelfTarget is set. The mode then decides by player
	/// index.
	/// </summary>
	public bool CanBeAttackedBy(Ship ship, bool allowSelfTarget = false)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		return (allowSelfTarget || ship != this) && (this.Sim?.Mode.CanAttack(ship.Metadata.PlayerIndex, this.Metadata.PlayerIndex) ?? false);
	}

	public bool CanBeAttackedBy(int playerIndex)
	{
		return this.Sim?.Mode.CanAttack(playerIndex, this.Metadata.PlayerIndex) ?? false;
	}

	/// <summary>
	/// Needs all three: the attacker can run commands, it may attack this ship, and the two are
	/// enemies.
	/// </summary>
	public bool DefaultToAttackFrom(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		return ship.Commands.CanExecuteCommands && this.CanBeAttackedBy(ship, false) && this.IsEnemiesWith(ship);
	}

	/// <summary>
	/// Usable when the player is allied and the ship carries an FTL beacon, or when the special
	/// indicator allows it. A missing indicator counts as false.
	/// </summary>
	public bool IsUsableFtlPointFor(int playerIndex)
	{
		return (this.IsAlliesWith(playerIndex) && FtlBeacon.HasOnShip(this)) || (this.SpecialShipIndicator?.IsUsableFtlPointFor(playerIndex) ?? false);
	}

	/// <summary>
	/// Each subsystem writes under its own named path. The construction manager and the AI subtree
	/// are written only when they exist. With no AI, AIType is written as an explicit null of type
	/// ID&lt;ShipAIRules&gt;?.
	/// </summary>
	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
	{
		writer.WriteToPath("RulesID", this.Rules.ID, WriteFlags.None, null, null);
		writer.WriteToPath("UniqueID", this.UniqueID, WriteFlags.None, null, null);
		this.Roles.WriteTo(writer.GetWriterAtPath("Roles"));
		this.Metadata.WriteTo(writer.GetWriterAtPath("Metadata"));
		this.Parts.WriteTo(writer.GetWriterAtPath("Parts"));
		this.Doors.WriteTo(writer.GetWriterAtPath("Doors"));
		this.Crew.WriteTo(writer.GetWriterAtPath("Crew"));
		this.Resources.WriteTo(writer.GetWriterAtPath("Resources"));
		this.Jobs.WriteTo(writer.GetWriterAtPath("Jobs"));
		this.Physics.WriteTo(writer.GetWriterAtPath("Physics"));
		this.Commands.WriteTo(writer.GetWriterAtPath("Commands"));
		this.Weapons.WriteTo(writer.GetWriterAtPath("Weapons"));
		this.BlueprintParts.WriteTo(writer.GetWriterAtPath("BlueprintParts"));
		this.BlueprintDoors.WriteTo(writer.GetWriterAtPath("BlueprintDoors"));
		this.DestroyedParts.WriteTo(writer.GetWriterAtPath("DestroyedParts"));
		this.DestroyedDoors.WriteTo(writer.GetWriterAtPath("DestroyedDoors"));
		var constructionManager = this.OptionalConstructionManager;
		if (constructionManager != null)
		{
			constructionManager.WriteTo(writer.GetWriterAtPath("ConstructionManager"));
		}
		// Decal paths count from 1, so layer 0 is written to "Decals1" and layer 2 to "Decals3".
		for (int i = 0; i < this.DecalLayers.Length; i++)
		{
			this.DecalLayers[i].WriteTo(writer.GetWriterAtPath(string.Format("Decals{0}", i + 1)));
		}
		this.Fires.WriteTo(writer.GetWriterAtPath("Fires"));
		writer.WriteToPath("Rand", this.Rand, WriteFlags.None, null, null);
		if (this.AI != null)
		{
			writer.WriteToPath("AIType", this.AI.Rules.ID, WriteFlags.None, null, null);
			this.AI.WriteTo(writer.GetWriterAtPath("AI"));
		}
		else
		{
			writer.WriteToPath("AIType", null, typeof(ID<ShipAIRules>?), WriteFlags.None, null, null);
		}
		writer.WriteToPath("SpecialComponents", this._specialComponents, WriteFlags.None, null, null);
		writer.WriteToPath("IsInvulnerable", this.SelfInvulnerable, WriteFlags.None, null, null);
	}

	/// <summary>
	/// Destroyed records are cleared first, so the diff rebuilds everything to match the
	/// blueprints. The change is applied instantly and at no cost. Crew population is adjusted only
	/// after Apply, while the update info is still held.
	/// </summary>
	public void MatchPhysicalToBlueprints(bool adjustCrew = false, bool builtByPlayer = false)
	{
		this.ClearDestroyed();
		using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(this))
		{
			shipUpdateInfo.MatchPhysicalToBlueprints();
			shipUpdateInfo.Apply(ConstructionMode.InstantFree, false, builtByPlayer, true, false, false, null, null);
			if (adjustCrew)
			{
				this.Crew.AdjustCrewPopulation();
			}
		}
	}

	/// <summary>
	/// Works in the reverse direction: blueprints are rewritten from the physical layout and
	/// applied instantly and at no cost. Destroyed records are passed through as matchDestroyed
	/// says.
	/// </summary>
	public void MatchBlueprintsToPhysical(bool matchDestroyed)
	{
		using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(this))
		{
			shipUpdateInfo.MatchBlueprintsToPhysical(matchDestroyed);
			shipUpdateInfo.Apply(ConstructionMode.InstantFree, false, false, false, false, false, null, null);
		}
	}

	public void ClearBlueprints()
	{
		this.BlueprintDoors.Clear();
		this.BlueprintParts.Clear();
	}

	public void ClearDestroyed()
	{
		this.DestroyedDoors.Clear();
		this.DestroyedParts.Clear();
	}

	/// <summary>
	/// Subscribes once to every door, part and construction-queue change event, and each handler
	/// sets the cache to null. The result is then computed on demand and reused until the next
	/// change.
	/// </summary>
	public bool ConstructionEqualsRebuild()
	{
		if (!this._constructionEqualsRebuildHandlersRegistered)
		{
			this.Doors.DoorsChanged += delegate(object? a, EventArgs b)
			{
				this._constructionEqualsRebuild = null;
			};
			this.BlueprintDoors.DoorsChanged += delegate(object? a, EventArgs b)
			{
				this._constructionEqualsRebuild = null;
			};
			this.DestroyedDoors.DoorsChanged += delegate(object? a, EventArgs b)
			{
				this._constructionEqualsRebuild = null;
			};
			this.Parts.PartsChanged += delegate(object? a, EventArgs b)
			{
				this._constructionEqualsRebuild = null;
			};
			this.BlueprintParts.PartsChanged += delegate(object? a, EventArgs b)
			{
				this._constructionEqualsRebuild = null;
			};
			this.DestroyedParts.PartsChanged += delegate(object? a, EventArgs b)
			{
				this._constructionEqualsRebuild = null;
			};
			var constructionManager = this.OptionalConstructionManager;
			if (constructionManager != null)
			{
				constructionManager.PartConstructionQueued += delegate(QueuedPartConstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.PartConstructionUnqueued += delegate(QueuedPartConstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.PartDeconstructionQueued += delegate(QueuedPartDeconstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.PartDeconstructionUnqueued += delegate(QueuedPartDeconstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.DoorConstructionQueued += delegate(QueuedDoorConstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.DoorConstructionUnqueued += delegate(QueuedDoorConstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.DoorDeconstructionQueued += delegate(QueuedDoorDeconstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
				constructionManager.DoorDeconstructionUnqueued += delegate(QueuedDoorDeconstruction a)
				{
					this._constructionEqualsRebuild = null;
				};
			}
			this._constructionEqualsRebuildHandlersRegistered = true;
		}
		bool? constructionEqualsRebuild = this._constructionEqualsRebuild;
		bool result;
		if (constructionEqualsRebuild == null)
		{
			bool equalsRebuild = _ConstructionEqualsRebuild();
			this._constructionEqualsRebuild = new bool?(equalsRebuild);
			result = equalsRebuild;
		}
		else
		{
			result = constructionEqualsRebuild.GetValueOrDefault();
		}
		return result;
		// True only when the outstanding work is exactly rebuilding what was destroyed. For
		// example, one destroyed door with one unmatched blueprint door at the same place passes
		// the door check. A second unmatched blueprint door makes the counts 2 and 1, so the
		// result is false.
		bool _ConstructionEqualsRebuild()
		{
			if (this.Doors.UnmatchedDoors.Count > 0)
			{
				return false;
			}
			if (this.DestroyedDoors.Count != this.BlueprintDoors.UnmatchedDoors.Count || this.BlueprintDoors.UnmatchedDoors.Any((BlueprintDoor e) => this.DestroyedDoors.GetExactDoor(e) == null))
			{
				return false;
			}
			// Unmatched physical parts are allowed only when each one lies underneath a destroyed
			// part.
			if (this.Parts.UnmatchedParts.Any((Part p) => !p.IsUnderlyingOfDestroyed))
			{
				return false;
			}
			if (this.DestroyedParts.Count != this.BlueprintParts.UnmatchedParts.Count || this.BlueprintParts.UnmatchedParts.Any((BlueprintPart p) => this.DestroyedParts.GetExactPart(p, PartRectType.Normal) == null))
			{
				return false;
			}
			var constructionManager = this.OptionalConstructionManager;
			if (constructionManager != null)
			{
				if (constructionManager.QueuedDoorConstructions.Any((QueuedDoorConstruction qdc) => this.BlueprintDoors.GetExactDoor(qdc.Door) == null))
				{
					return false;
				}
				// Queued part constructions marked underlying are exempt from needing an exact
				// blueprint match.
				if (constructionManager.QueuedPartConstructions.Any((QueuedPartConstruction qpc) => !qpc.IsUnderlying && this.BlueprintParts.GetExactPart(qpc.Part, PartRectType.Normal) == null))
				{
					return false;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// The flag makes repeated calls do nothing. The parts are copied first, so the loop does not
	/// walk the live collection while parts self-destruct.
	/// </summary>
	public void SelfDestruct(Time duration, bool forceAllParts)
	{
		if (this.IsSelfDestructing)
		{
			return;
		}
		this.IsSelfDestructing = true;
		using (TempList<Part> partsCopy = TempList<Part>.Alloc(this.Parts))
		{
			foreach (Part part in partsCopy)
			{
				if (forceAllParts || part.Rules.IsSelfDestructible)
				{
					part.SelfDestruct(0f, duration);
				}
			}
		}
	}

	public void InitializeToMax(bool fillResources = true, bool teleportCrew = true)
	{
		// Contiguity is refreshed before any component is gathered or crew is assigned.
		this.PathContiguity.UpdateContiguity();
		using (TempList<ResourceStorage> storages = TempList<ResourceStorage>.Alloc())
		{
			using (TempList<TypedResourceGrid> typedGrids = TempList<TypedResourceGrid>.Alloc())
			{
				using (TempList<FlexResourceGrid> flexGrids = TempList<FlexResourceGrid>.Alloc())
				{
					using (TempList<PartCrew> partCrews = TempList<PartCrew>.Alloc())
					{
						// One pass sorts each component into at most one list, taking the first
						// type it matches in the order storage, typed grid, flex grid, crew.
						foreach (Part part in this.Parts)
						{
							foreach (PartComponent partComponent in part.Components)
							{
								ResourceStorage? resourceStorage = partComponent as ResourceStorage;
								if (resourceStorage != null)
								{
									storages.Add(resourceStorage);
								}
								else
								{
									TypedResourceGrid? typedResourceGrid = partComponent as TypedResourceGrid;
									if (typedResourceGrid != null)
									{
										typedGrids.Add(typedResourceGrid);
									}
									else
									{
										FlexResourceGrid? flexResourceGrid = partComponent as FlexResourceGrid;
										if (flexResourceGrid != null)
										{
											flexGrids.Add(flexResourceGrid);
										}
										else
										{
											PartCrew? partCrew = partComponent as PartCrew;
											if (partCrew != null)
											{
												partCrews.Add(partCrew);
											}
										}
									}
								}
							}
						}
						if (fillResources)
						{
							// Only components whose Ship is this ship are filled.
							foreach (ResourceStorage storage in storages)
							{
								if (storage.Ship == this)
								{
									storage.InitializeToMax();
								}
							}
							foreach (TypedResourceGrid typedGrid in typedGrids)
							{
								if (typedGrid.Ship == this)
								{
									typedGrid.InitializeToMax();
								}
							}
							foreach (FlexResourceGrid flexGrid in flexGrids)
							{
								if (flexGrid.Ship == this)
								{
									flexGrid.InitializeToMax();
								}
							}
						}
						if (teleportCrew)
						{
							// Drops crew components that belong to another ship or whose
							// prerequisite for crewing is not yet met.
							partCrews.RemoveAll((PartCrew pc) => pc.Ship != this || !pc.IsPrerequisiteBeforeCrewingMet);
							bool assignedAny;
							// Assignment repeats until a whole pass assigns nothing. Teleporting
							// starts only after every assignment has settled.
							do
							{
								assignedAny = false;
								foreach (PartCrew partCrew in partCrews)
								{
									// AssignInitialCrew is on the left of ||, so it still runs for
									// every component after an earlier one has returned true.
									assignedAny = (partCrew.AssignInitialCrew() || assignedAny);
								}
							}
							while (assignedAny);
							foreach (PartCrew partCrew in partCrews)
							{
								partCrew.TeleportAssignedCrew();
							}
						}
					}
				}
			}
		}
	}

	public bool UpdateBlueprintValidity()
	{
		this.BlueprintParts.UpdateValidity();
		this.BlueprintDoors.UpdateValidity();
		return this.AreBlueprintsValid;
	}

	/// <summary>
	/// Sums the parts' value, the stored resource value, the doors' value, and crew capacity times
	/// cost per crew. For example, 1000 + 200 + 50 + 4 × 25 gives 1350.
	/// </summary>
	public int GetTotalBlueprintCost()
	{
		return this.BlueprintParts.TotalMoneyValue + this.BlueprintParts.GetTotalStoredResourceValue() + this.BlueprintDoors.TotalMoneyValue + this.BlueprintParts.TotalCrewCapacity * GameApp.Rules.Crew.CostPerCrew;
	}

	public bool OnEnteringStasis()
	{
		// With no stasis handler, the null result falls to false, so the pre-stasis actions run.
		// Only a handler that returns false blocks them.
		if (!this.SpecialStasisHandler?.OnEnteringStasis() ?? false)
		{
			return false;
		}
		this.DoPreStasisActions();
		return true;
	}

	public void DoPreStasisActions()
	{
		this.Resources.InstantlyFinishInProgressTrades();
		if (this.Crew.OffShipAssigned.Count > 0)
		{
			// Iterates over copies, so the live crew lists can change while souls reset.
			foreach (CrewSoul crewSoul in new List<CrewSoul>(this.Crew.OffShipAssigned))
			{
				crewSoul.ResetToSource();
			}
		}
		foreach (ShipCrew shipCrew in new List<ShipCrew>(this.Crew.OnShipUnassigned))
		{
			shipCrew.Soul.ResetToSource();
		}
		this.Commands.Clear();
		foreach (Weapon weapon in this.Weapons)
		{
			weapon.ExplicitTargets.Clear(false);
		}
		this.Resources.ClearAllManualExternalTransferJobs();
		this.Resources.ClearAllSalvageJobs();
		this.AI?.OnEnteringStasis();
	}

	public void OnBeforeFtlJump()
	{
		this.BeforeFtlJump?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Resync copies only commands, weapons and jobs from the other ship.
	/// </summary>
	public void OnResyncedFrom(Ship fromShip)
	{
		this.Commands.OnResyncedFrom(fromShip.Commands);
		this.Weapons.OnResyncedFrom(fromShip.Weapons);
		this.Jobs.OnResyncedFrom(fromShip.Jobs);
	}
}
