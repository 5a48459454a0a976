/*
 * Holds the helper types that Ship uses for screenshots, damage, timed invulnerability and tech
 * lookups. A screenshot routine renders either the built ship or its blueprint into a texture of
 * bmpSize, then sets ret before raising finished. A damage closure collects the parts tied at the
 * highest health ratio and hits each with a share of its max health. An async state machine makes
 * the ship invulnerable for a logical duration while holding a game-saving block, and the
 * invulnerability also spreads to ships that split off. Two small closures collect required techs
 * with their prerequisites and read stored part toggle states.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Modes.Creative;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Ships;

internal partial class Ship : SimObject, IGenericSerializable, ITarget, IFocusTarget, IFrameOfReference, IFrameOfRotation, IDeletableSimObject, ITransformableSimObject, ISelectableSimObject
{
	private sealed partial class fu
	{
		/// <summary>
		/// A disposed ship gets a blank black texture instead of a render; in both cases ret is
		/// assigned before finished becomes true.
		/// </summary>
		internal void dpe()
		{
			if (!dpd.IsDisposed)
			{
				using (RenderTarget val = App.Graphics.CreateRenderTarget(bmpSize, false, 1))
				{
					// A missing construction manager counts as having nothing queued, because the
					// check compares against true rather than false.
					if (dpd.PhysicalMatchesBlueprints && dpd.OptionalConstructionManager?.HasAnyNonRepairsQueued != true)
					{
						dpd.Renderer.CaptureScreenShot(val, true);
					}
					else
					{
						dpd.BlueprintRenderer.CaptureScreenShot(val);
					}
					// The render target is read back inside a BeginDraw scope.
					using (App.Graphics.BeginDraw())
					{
						ret = val.ToData();
					}
				}
			}
			else
			{
				ret = new TextureData(bmpSize, 1, TextureFormat.R8_G8_B8_A8);
				ret.Clear(IntColor.Black);
			}
			finished = true;
		}
	}

	/// <summary>
	/// Shared state for damaging parts: damageFractionPerPart is the share of each part's max
	/// health to remove.
	/// </summary>
	private sealed class DamageClosure
	{
		public Predicate<Part>? partFilter;

		public TempList<Part> partsToDamage;

		public MultiMediaEffectRules? mediaEffects;

		public Ship owner;

		public float damageFractionPerPart;

		internal bool MatchesFilter(Part p)
		{
			return partFilter!.Invoke(p);
		}

		internal void DamageParts()
		{
			// The list is cleared afterwards, so the same closure can be filled and used again.
			for (int i = 0; i < ((List<Part>)partsToDamage).Count; i++)
			{
				Part part = ((List<Part>)partsToDamage)[i];
				if (mediaEffects != null)
				{
					IntRect rect = part.Rect;
					Halfling.Geometry.Vector2 val = owner.TransformPointToWorld(((Rect)rect).Center);
					Direction dir = owner.TransformRotationToWorld(part.Direction);
					MultiMediaEffectNode val2 = MultiMediaEffectNode.Alloc(mediaEffects, owner.Sim, val, dir, owner.WorldUniformScale, false);
					// The effect takes the body's velocity at the part's world centre as its frame
					// of reference and velocity, so a spinning ship gives each part its own
					// velocity.
					System.Numerics.Vector2 velocity = owner.Physics.Body.GetLinearVelocityFromWorldPoint((System.Numerics.Vector2)val);
					val2.Parameters.FrameOfReference = (Halfling.Geometry.Vector2)velocity;
					val2.Parameters.WorldVelocity = val2.Parameters.FrameOfReference;
					val2.Parameters.Intensity = damageFractionPerPart;
					val2.Parameters.HitPart = part;
					val2.PlayOneShot();
				}
				// Damage is rounded up, so 0.25 of a max health of 10 gives 3, not 2.5.
				part.OnHit((int)Mathx.Ceiling(damageFractionPerPart * part.Rules.MaxHealth), null, null, true);
			}
			((List<Part>)partsToDamage).Clear();
		}

		/// <summary>
		/// Keeps every matching part tied at the highest health/max ratio: with ratios 0.5, 1 and
		/// 1, the list ends with the two full-health parts. Because the best ratio starts at 0,
		/// parts with no health still qualify when nothing healthier matches.
		/// </summary>
		internal void FindHealthiestParts(IList<Part> parts)
		{
			float num = 0f;
			foreach (Part part in owner.Parts)
			{
				if (partFilter == null || partFilter.Invoke(part))
				{
					float num2 = (float)part.Health / (float)part.Rules.MaxHealth;
					if (num2 >= num)
					{
						if (num2 > num)
						{
							num = num2;
							parts.Clear();
						}
						parts.Add(part);
					}
				}
			}
		}
	}

	/// <summary>
	/// Records every ship made invulnerable, including ships produced later by splits, so that all
	/// of them can be restored afterwards.
	/// </summary>
	private sealed class InvulnerabilityClosure
	{
		public TempList<Ship> ships;

		internal void MakeInvulnerable(Ship ship)
		{
			ship.SelfInvulnerable = true;
			((List<Ship>)ships).Add(ship);
			ship.StructureContiguity.ShipSplit += new Action<Ship, Ship>(OnShipSplit);
		}

		internal void OnShipSplit(Ship oldShip, Ship newShip)
		{
			MakeInvulnerable(newShip);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct InvulnerabilityStateMachine : IAsyncStateMachine
	{
		public int state;

		public AsyncVoidMethodBuilder builder;

		public Time duration;

		public Ship ship;

		private InvulnerabilityClosure? closure;

		private GameRoot.GameSavingUnblocker? savingBlocker;

		private TaskAwaiter awaiter;

		/// <summary>
		/// On the first entry, state is not 0; state 0 means the method is resuming after the
		/// await. A duration of zero or less skips everything and completes at once.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			int num = state;
			Ship owner = ship;
			try
			{
				if (num == 0 || duration > Time.Zero)
				{
					if (num != 0)
					{
						savingBlocker = owner.Game?.BlockGameSaving();
					}
					try
					{
						if (num != 0)
						{
							closure = new InvulnerabilityClosure();
							closure.ships = TempList<Ship>.Alloc();
						}
						try
						{
							TaskAwaiter waiter;
							if (num != 0)
							{
								closure!.MakeInvulnerable(owner);
								waiter = owner.Sim.UntilLogicalTimeElapsed(duration).GetAwaiter();
								if (!waiter.IsCompleted)
								{
									num = (state = 0);
									awaiter = waiter;
									builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
									return;
								}
							}
							else
							{
								waiter = awaiter;
								awaiter = default(TaskAwaiter);
								num = (state = -1);
							}
							waiter.GetResult();
							// Restores vulnerability and unsubscribes the split handler on the
							// original ship and on every ship that split off during the wait.
							foreach (Ship current in (List<Ship>)closure!.ships)
							{
								current.SelfInvulnerable = false;
								current.StructureContiguity.ShipSplit -= new Action<Ship, Ship>(closure.OnShipSplit);
							}
						}
						finally
						{
							// These disposals run only when num is negative, so a suspended await
							// (state 0) keeps the list and the saving block alive until it
							// resumes.
							if (num < 0 && closure!.ships != null)
							{
								((IDisposable)closure.ships).Dispose();
							}
						}
						closure = null;
					}
					finally
					{
						if (num < 0 && savingBlocker.HasValue)
						{
							savingBlocker.GetValueOrDefault().Dispose();
						}
					}
					savingBlocker = null;
				}
			}
			catch (Exception exception)
			{
				// State -2 marks the machine as finished, whether it failed or succeeded.
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}

	private sealed class TechRequirementsClosure
	{
		public Dictionary<ValueTuple<PartSaveData, ID<PartToggleGuiRules>>, int> partUIToggleStates;

		public TempHashSet<TechRules> techsRequired;

		/// <summary>
		/// Recursion stops at any tech already in the set, which avoids repeated work and loops
		/// through shared or cyclic prerequisites. Prerequisite IDs that are not found in TechsByID
		/// are skipped.
		/// </summary>
		internal void AddTechWithPrerequisites(TechRules tech)
		{
			if (((HashSet<TechRules>)techsRequired).Add(tech) && tech.Prerequisites != null)
			{
				foreach (ID<TechRules> prerequisite in tech.Prerequisites)
				{
					TechRules val;
					if (GameApp.Rules.CareerMode.TechsByID.TryGetValue(prerequisite, out val))
					{
						AddTechWithPrerequisites(val);
					}
				}
			}
		}
	}

	private sealed class PartToggleClosure
	{
		public PartSaveData psd;

		public TechRequirementsClosure outer;

		/// <summary>
		/// Returns null when no state has been stored for this part and toggle pair.
		/// </summary>
		internal int? GetToggleState(ID<PartToggleGuiRules> toggleID)
		{
			int num;
			if (outer.partUIToggleStates.TryGetValue(new ValueTuple<PartSaveData, ID<PartToggleGuiRules>>(psd, toggleID), out num))
			{
				return new int?(num);
			}
			return null;
		}
	}
}
