/*
 * Turns a numeric value from another component on the same part into a 0–1 fill fraction, and
 * keeps a per-part list of bars that are operational so other code can find them. Being added to a
 * part resolves the source component, and being removed clears it. Becoming operational registers
 * the bar in a shared static table, and becoming non-operational unregisters it, throwing if it
 * was never registered. The rules class supplies the source ID, the range, the inversion flag and
 * the display settings.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using Halfling.Gui.Quick;
using Halfling;

namespace Garvetix.Ships.Parts.UI
{
	class PartProgressBar : OperationalPartComponent
	{
		/// <summary>
		/// Weakly keyed by part, so the lists don't keep a part alive; a bar appears here only
		/// between OnOperational and OnNonOperational.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, List<PartProgressBar>> s_partProgressBars =
			new ConditionalWeakTable<Part, List<PartProgressBar>>();

		/// <summary>
		/// Only set while the bar is on a part; Value dereferences it, so reading Value off a part
		/// fails.
		/// </summary>
		private IPartComponentValue _showProgressFor;

		public PartProgressBarRules Rules { get; }
		public float Value
		{
			get
			{
				// With ValueRange 0..100 and a source value of 25 the result is 0.25, or 0.75 when
				// Invert is set.
				if (Rules.Invert)
					return 1f - Halfling.Mathx.InverseLerp(Rules.ValueRange, _showProgressFor.Value);
				else
					return Halfling.Mathx.InverseLerp(Rules.ValueRange, _showProgressFor.Value);
			}
		}

		public PartProgressBar(PartProgressBarRules rules) : base(rules)
		{
			Rules = rules;
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);

			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_showProgressFor, nameof(PartProgressBarRules.ShowProgressFor));
		}


		/// <summary>
		/// Appends to the caller's collection without clearing it, and adds nothing if the part
		/// never had an operational bar.
		/// </summary>
		public static void GetAllOnPart(Part part, ICollection<PartProgressBar> progressBars)
		{
			Argument.ThrowIfNull(nameof(part), part);
			Argument.ThrowIfNull(nameof(progressBars), progressBars);

			if (s_partProgressBars.TryGetValue(part, out var barsForPart))
				foreach (var bar in barsForPart)
					progressBars.Add(bar);
		}


		protected sealed override void OnAddedToPart2(Part part)
		{
			_showProgressFor = part.GetComponent<IPartComponentValue>(Rules.ShowProgressFor);
		}
		protected sealed override void OnRemovedFromPart2(Part part)
		{
			_showProgressFor = null;
		}

		protected sealed override void OnOperational()
		{
			// Creates the part's list on first use.
			var progressBars = s_partProgressBars.GetValue(Part, _ => new List<PartProgressBar>());
			progressBars.Add(this);
		}
		protected override void OnNonOperational()
		{
			// Unregistering a bar that isn't registered is treated as a lifecycle error; an
			// emptied list stays in the table.
			if (!s_partProgressBars.TryGetValue(Part, out var progressBars) || !progressBars.Remove(this))
				throw new InvalidOperationException("Wasn't associated with the part.");
		}
	}


	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ProgressBar"), ReflectivePortableHashing(Explicit = true)]
	class PartProgressBarRules : OperationalPartComponentRules
	{
		[Serialize]
		public ID<PartComponentRules> ShowProgressFor;
		[Serialize(Optional = true)]
		public bool Invert;

		[Serialize(Optional = true)]
		public Halfling.Graphics.Color LowColor = Halfling.Graphics.Color.Gray;
		[Serialize(Optional = true)]
		public Halfling.Graphics.Color HighColor = Halfling.Graphics.Color.Gray;
		[Serialize(Optional = true)]
		public Halfling.Graphics.Color FullColor = Halfling.Graphics.Color.White;
		[Serialize(Optional = true)]
		public float Height = 5f;
		[Serialize(Optional = true)]
		public Halfling.Range<float> ValueRange = new Halfling.Range<float>(0f, 1f);

		public override PartComponent CreateComponent() => new PartProgressBar(this);
	}
}
