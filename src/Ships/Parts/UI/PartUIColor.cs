/*
 * Holds a color for a part under a color ID and indexes instances per part (one per ID) and per
 * ship (a list per ID) in weakly keyed static tables. Adding to a part registers the per-part
 * entry; attaching to a ship adds it to the ship list and, when RememberValue is set, restores a
 * color saved in the ship metadata. The Color setter writes non-default colors into that metadata
 * and raises ColorChanged. Detaching removes the instance from the ship list, and an emptied list
 * is dropped.
 */
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Simulation;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Game;
using Halfling;

namespace Garvetix.Ships.Parts.UI
{
	class PartUIColor : OperationalPartComponent, IPartComponentColor
	{
		/// <summary>
		/// Dictionary.Add in OnAddedToPart2 throws on a repeated key, so a part can hold at most
		/// one of these per color ID.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartColorGuiRules>, PartUIColor>> s_partUIColors =
			new ConditionalWeakTable<Part, Dictionary<ID<PartColorGuiRules>, PartUIColor>>();
		/// <summary>
		/// Many parts on one ship can share a color ID, hence a list per ID.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartColorGuiRules>, List<PartUIColor>>> s_shipUIColors =
			new ConditionalWeakTable<Ship, Dictionary<ID<PartColorGuiRules>, List<PartUIColor>>>();


		private Color p_color;


		public PartUIColorRules Rules { get; }

		[Serialize(Optional = true)]
		public Color Color
		{
			get => p_color;
			set
			{
				// Assigning an equal color does nothing: no metadata write and no event.
				if (!value.Equals(ref p_color))
				{
					p_color = value;
					// Without a ship, or with RememberValue off, only the field changes and the
					// event fires.
					if (Ship != null && Rules.RememberValue)
					{
						// The key pairs the part's save data with the color ID, so one part can
						// remember several colors.
						var key = (new PartSaveData(Part), Rules.ColorID);
						// Default colors are removed rather than stored, so the metadata keeps
						// only non-default colors.
						if (value.Equals(ref Rules.Default))
							Ship.Metadata.PartUIColorValues.Remove(key);
						else
							Ship.Metadata.PartUIColorValues[key] = value;
					}
					ColorChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public override bool HasSaveState => true;


		public event EventHandler<EventArgs> ColorChanged;


		public PartUIColor(PartUIColorRules rules) : base(rules)
		{
			Rules = rules;
			// Goes through the setter, so the equality check and metadata logic apply to the
			// initial value too.
			Color = rules.Default;
		}


		/// <summary>
		/// Returns null when the part has no color under this ID.
		/// </summary>
		public static PartUIColor GetOnPart(Part part, ID<PartColorGuiRules> colorID)
		{
			Argument.ThrowIfNull(nameof(part), part);
			if (s_partUIColors.TryGetValue(part, out var uiColors) &&
				uiColors.TryGetValue(colorID, out var uiColor))
				return uiColor;
			return null;
		}


		/// <summary>
		/// Appends to the caller's collection without clearing it.
		/// </summary>
		public static void GetAllOnShip(Ship ship, ID<PartColorGuiRules> colorID, ICollection<PartUIColor> colors)
		{
			Argument.ThrowIfNull(nameof(ship), ship);
			Argument.ThrowIfNull(nameof(colors), colors);

			if (s_shipUIColors.TryGetValue(ship, out var uiColorsForShip) &&
				uiColorsForShip.TryGetValue(colorID, out var uiColors))
				for (int i = 0; i < uiColors.Count; i++)
					colors.Add(uiColors[i]);
		}


		protected sealed override void OnAddedToPart2(Part part)
		{
			var uiColors = s_partUIColors.GetValue(part,
				_ => new Dictionary<ID<PartColorGuiRules>, PartUIColor>());
			uiColors.Add(Rules.ColorID, this);
		}
		protected sealed override void OnRemovedFromPart2(Part part)
		{
			// Throws if this instance was never registered; the part's dictionary is left in place
			// even when empty.
			if (!s_partUIColors.TryGetValue(part, out var uiColors) ||
				!uiColors.Remove(Rules.ColorID))
				throw new InvalidOperationException("Wasn't associated with the part.");
		}


		protected sealed override void OnPartAttaching(Ship ship)
		{
			var uiColors = s_shipUIColors.GetValue(ship,
				_ => new Dictionary<ID<PartColorGuiRules>, List<PartUIColor>>());
			if (!uiColors.TryGetValue(Rules.ColorID, out var uiColorsForColorID))
				uiColors.Add(Rules.ColorID, uiColorsForColorID = new List<PartUIColor>());
			uiColorsForColorID.Add(this);

			// The restore runs after indexing and through the setter, so ColorChanged fires when
			// the remembered color differs.
			if (Rules.RememberValue &&
				ship.Metadata.PartUIColorValues.TryGetValue((new PartSaveData(Part), Rules.ColorID), out var color))
				Color = color;
		}
		protected sealed override void OnPartDetached(Ship ship)
		{
			if (!s_shipUIColors.TryGetValue(ship, out var uiColors) ||
				!uiColors.TryGetValue(Rules.ColorID, out var uiColorsForShip) ||
				!uiColorsForShip.Remove(this))
				throw new InvalidOperationException("Wasn't associated with the ship.");
			// Keeps the ship dictionary holding only IDs that still have members.
			if (uiColorsForShip.Count == 0)
				uiColors.Remove(Rules.ColorID);
		}
	}


	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "UIColor"), ReflectivePortableHashing(Explicit = true)]
	class PartUIColorRules : OperationalPartComponentRules
	{
		[Serialize]
		public ID<PartColorGuiRules> ColorID;
		[Serialize(Optional = true)]
		public Color Default = Color.White;

		/// <summary>
		/// Whether the color value of this rules will be remembered and the last color value will be
		/// used when a part with this color is attached to a ship.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public bool RememberValue = true;

		[Serialize(Optional = true), PortableHash]
		public bool RequiresCommand = true;

		[Serialize(Optional = true), PortableHash]
		public bool AlwaysAllowInBuildMode = true;

		public override PartComponent CreateComponent() => new PartUIColor(this);
	}
}
