/*
 * Holds one door type's definition as read by the serializer: names, IDs, resource price, render
 * layers, sprites per orientation and state, door sizes and construction effects. The reading
 * constructor checks the ID's form, sums Cost from resource buy prices and fills EditorGroups from
 * either of two keys. The getters pick the sprite or size for a DoorOrientation and throw on any
 * other value. DrawBlueprint renders a placement preview from the ship's blueprint atlas, and
 * GetTooltipText creates a reloadable tooltip once and reuses it afterwards.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game.Gui.Build;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;

namespace Garvetix.Ships.Doors;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class DoorRules
{
	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public KeyString IconNameKey;

	/// <summary>
	/// This is the primary ID, which the constructor requires to contain a dot with at least one
	/// character on each side.
	/// </summary>
	[Serialize]
	[PortableHash]
	public ID<DoorRules> ID;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool IsBuildable = true;

	/// <summary>
	/// These are extra IDs that GetAllIDs reports after ID; the field may be null.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<DoorRules>[] OtherIDs;

	/// <summary>
	/// Cost is not serialized: the constructor adds BuyPrice times Amount for every entry in
	/// Resources.
	/// </summary>
	public readonly int Cost;

	[Serialize]
	[PortableHash]
	public (ID<ResourceRules> ID, int Amount)[] Resources;

	[Serialize]
	public ID<ShipRenderLayerRules> Layer;

	[Serialize]
	public ID<ShipRenderLayerRules> StencilLayer;

	[Serialize(Optional = true)]
	public KeyString DescriptionKey;

	/// <summary>
	/// This field is not marked for reflective reading; the constructor fills it and leaves it null
	/// when neither key exists.
	/// </summary>
	public ID<EditorGroupRules>[] EditorGroups;

	[Serialize(Optional = true)]
	public ViKey[] DefaultEditorHotkey;

	[Serialize]
	public ISprite EditorIcon;

	[Serialize]
	public AtlasSprite HorizontalOpenSprite;

	[Serialize]
	public AtlasSprite VerticalOpenSprite;

	[Serialize]
	public AtlasSprite HorizontalClosedSprite;

	[Serialize]
	public AtlasSprite VerticalClosedSprite;

	[Serialize]
	public AtlasSprite HorizontalStencilSprite;

	[Serialize]
	public AtlasSprite VerticalStencilSprite;

	[Serialize]
	public AtlasSprite HorizontalBlueprintSprite;

	[Serialize]
	public AtlasSprite VerticalBlueprintSprite;

	[Serialize]
	public Vector2 HorizontalDoorSize;

	[Serialize]
	public Vector2 VerticalDoorSize;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules ConstructionFinishedMediaEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules DeconstructionFinishedMediaEffects;

	/// <summary>
	/// ShipRules is neither serialized nor set here, and DrawBlueprint reads its Blueprints, so it
	/// must be assigned before drawing.
	/// </summary>
	public ShipRules ShipRules;

	/// <summary>
	/// The tooltip is created on the first GetTooltipText call and reused after that.
	/// </summary>
	private ITextProvider _toolTipText;

	[GenericConstructor]
	private DoorRules(GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// dotIndex < 1 rejects both a missing dot (-1) and a leading one, and the second test
		// rejects a trailing dot: 'a.b' passes, while 'ab', '.b' and 'a.' throw.
		int dotIndex = ID.ToString().IndexOf('.');
		if (dotIndex < 1 || dotIndex >= ID.ToString().Length - 1)
		{
			throw new Exception($"Door ID '{ID}' must be in the form of 'author_name.part_name'.");
		}
		(ID<ResourceRules> ID, int Amount)[] resources = Resources;
		// Each resource ID is resolved to its rules here, so resource definitions must be loaded
		// first. Prices 5 and 8 with amounts 3 and 2 give Cost 15 + 16 = 31.
		for (int i = 0; i < resources.Length; i++)
		{
			var (resourceType, amount) = resources[i];
			Cost += resourceType.GetResourceRules().BuyPrice * amount;
		}
		// An EditorGroups array takes precedence; a lone EditorGroup ID is wrapped in a
		// one-element array.
		if (reader.HasValueAt("EditorGroups"))
		{
			EditorGroups = reader.ReadFromPath<ID<EditorGroupRules>[]>("EditorGroups");
		}
		else if (reader.HasValueAt("EditorGroup"))
		{
			EditorGroups = new ID<EditorGroupRules>[1] { reader.ReadFromPath<ID<EditorGroupRules>>("EditorGroup") };
		}
	}

	/// <summary>
	/// Yields ID first, then each OtherIDs entry in order, without removing duplicates.
	/// </summary>
	public IEnumerable<ID<DoorRules>> GetAllIDs()
	{
		yield return ID;
		if (OtherIDs != null)
		{
			ID<DoorRules>[] otherIDs = OtherIDs;
			foreach (ID<DoorRules> otherID in otherIDs)
			{
				yield return otherID;
			}
		}
	}

	/// <summary>
	/// Main sprites are yielded for Layer and stencil sprites for StencilLayer. If both name the
	/// same layer, all six sprites come back; if neither matches, none do.
	/// </summary>
	public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		if (Layer == layerID)
		{
			yield return HorizontalOpenSprite;
			yield return VerticalOpenSprite;
			yield return HorizontalClosedSprite;
			yield return VerticalClosedSprite;
		}
		if (StencilLayer == layerID)
		{
			yield return HorizontalStencilSprite;
			yield return VerticalStencilSprite;
		}
	}

	public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites()
	{
		yield return HorizontalBlueprintSprite;
		yield return VerticalBlueprintSprite;
	}

	public AtlasSprite GetAtlasSprite(DoorOrientation orientation, bool open)
	{
		return orientation switch
		{
			DoorOrientation.Horizontal => open ? HorizontalOpenSprite : HorizontalClosedSprite,
			DoorOrientation.Vertical => open ? VerticalOpenSprite : VerticalClosedSprite,
			_ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'."),
		};
	}

	public AtlasSprite GetBlueprintAtlasSprite(DoorOrientation orientation)
	{
		return orientation switch
		{
			DoorOrientation.Horizontal => HorizontalBlueprintSprite,
			DoorOrientation.Vertical => VerticalBlueprintSprite,
			_ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'."),
		};
	}

	public AtlasSprite GetStencilAtlasSprite(DoorOrientation orientation)
	{
		return orientation switch
		{
			DoorOrientation.Horizontal => HorizontalStencilSprite,
			DoorOrientation.Vertical => VerticalStencilSprite,
			_ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'."),
		};
	}

	public Vector2 GetDoorSize(DoorOrientation orientation)
	{
		return orientation switch
		{
			DoorOrientation.Horizontal => HorizontalDoorSize,
			DoorOrientation.Vertical => VerticalDoorSize,
			_ => throw new NotSupportedException($"Unknown DoorOrientation '{orientation}'."),
		};
	}

	/// <summary>
	/// Draws the door's blueprint sprite for its orientation, centered on <paramref name="center"/> in
	/// ship space and turned by <paramref name="radians"/> about it, tinted by <paramref name="color"/>:
	/// with the ship's blueprint material when valid, else with its invalid material.
	/// </summary>
	public void DrawBlueprint(Vector2 center, float radians, DoorOrientation orientation, Color color, bool valid)
	{
		AtlasSprite sprite = GetBlueprintAtlasSprite(orientation);
		var blueprints = ShipRules.Blueprints;
		Texture[] textures = blueprints.AtlasTextures;
		// Nothing is drawn when there is no sprite, the blueprint atlas has no textures, or the
		// sprite's sub-layer index is past the last texture.
		if (sprite == null || textures == null || sprite.SubLayerIndex >= textures.Length)
			return;

		// The quad is centred on center plus the sprite offset but rotated about center itself, so
		// a non-zero offset swings around the door's centre as it turns.
		Rect rect = Rect.CenteredOn(center + sprite.Offset, sprite.Size);
		var quad = new Quad(rect, sprite.UVRect, color * sprite.VertexColor);
		quad.V1.Location = quad.V1.Location.RotateAround(center, radians);
		quad.V2.Location = quad.V2.Location.RotateAround(center, radians);
		quad.V3.Location = quad.V3.Location.RotateAround(center, radians);
		quad.V4.Location = quad.V4.Location.RotateAround(center, radians);

		App.Graphics.SetToMaterial(valid ? blueprints.Material : blueprints.InvalidMaterial);
		App.Graphics.Texture = textures[sprite.SubLayerIndex];
		App.Graphics.Draw(quad);
		// The texture is cleared after the draw so the atlas page is not left bound on the
		// graphics state.
		App.Graphics.Texture = null;
	}

	public ITextProvider GetTooltipText()
	{
		// The ReloadableFuncString wraps a delegate that composes the text from the name, cost,
		// description and hotkey.
		if (_toolTipText == null)
		{
			_toolTipText = new ReloadableFuncString(delegate
			{
				using TempStringBuilder stringBuilderCheckout = TempStringBuilder.Alloc(out var builder);
				// The name is XML-escaped because it is placed inside a bold tag.
				builder.Append($"<b>{NameKey.Text.EscapeForXml()}</b>");
				if (Resources.Length != 0 && Resources.Length != 0)
				{
					builder.Append('\n');
					// The cost equation is given the resource list and the precomputed Cost.
					builder.Append(ShipCost.GetCostEquation(Resources, Cost));
				}
				if (!string.IsNullOrEmpty(DescriptionKey?.Text))
				{
					builder.Append($"\n\n{DescriptionKey.Text}");
				}
				CustomInput doorHotkey = Inputs.GetDoorHotkey(this);
				// The primary binding is shown, falling back to the secondary; with neither bound,
				// no hotkey line is added.
				CustomInputInfo customInputInfo = doorHotkey.Primary ?? doorHotkey.Secondary;
				if (customInputInfo != null)
				{
					builder.Append($"\n\n{Strings.FormatText("BuildBox/PartHotkeyFmt", customInputInfo)}");
				}
				return builder.ToString();
			});
		}
		return _toolTipText;
	}
}
