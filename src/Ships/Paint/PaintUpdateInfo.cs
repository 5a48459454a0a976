/*
 * A pooled, reference-counted batch of paint edits to one ship: decals to add or remove, base
 * texture and color changes, and per-layer decal color changes. The builder methods read the
 * ship's current state and record from-to pairs without touching the ship; Apply writes them.
 * Reverse builds the inverse from the recorded old values, which the history manager stores for
 * undo, and CanApply checks it still fits the ship. Instances come from Alloc or ReadFrom and go
 * back to the pool in Destroy, which empties their sets and drops the ship.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Localization;
using Halfling;
using Halfling.Collections;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Ships.Parts;
using Halfling.Pooling;
using Garvetix.Ships.Blueprints;

namespace Garvetix.Ships.Paint;

[ReflectiveSerialization(Explicit = true)]
internal class PaintUpdateInfo : ReferenceCounted, ICloneable<PaintUpdateInfo>
{
	[Serialize(Alias = "Ship")]
	private Ship? p_ship = null;
	/// <summary>
	/// Throws when no ship is set, as after Destroy.
	/// </summary>
	public Ship Ship => p_ship ?? throw new InvalidOperationException("PaintUpdateInfo isn't associated with a ship.");
	[MemberNotNullWhen(true, nameof(p_ship))]
	public bool HasShip => p_ship is not null;

	[Serialize]
	public readonly HashSet<DecalInfo> DecalsToAdd = [];
	[Serialize]
	public readonly HashSet<DecalInfo> DecalsToRemove = [];
	[Serialize]
	public readonly HashSet<TextureChange> RoofBaseTexturesToSet = [];
	[Serialize]
	public readonly HashSet<ColorChange> RoofBaseColorsToSet = [];
	[Serialize]
	public readonly HashSet<(int Layer, ColorChange ChangeToLayer)> RoofDecalColorsToSet = [];

	public bool HasModifications => DecalsToAdd.Count > 0 || DecalsToRemove.Count > 0 ||
		RoofBaseTexturesToSet.Count > 0 || RoofBaseColorsToSet.Count > 0 || RoofDecalColorsToSet.Count > 0;

	private PaintUpdateInfo()
	{
	}
	static PaintUpdateInfo()
	{
		ObjectPool<PaintUpdateInfo>.Allocator = static () => new PaintUpdateInfo();
		// Each pooled allocation restarts the count at 1, so the caller holds one reference.
		ObjectPool<PaintUpdateInfo>.Initializer = static (ref PaintUpdateInfo pui) => { pui._refCount = 1; };
	}

	public bool MatchesUpdates(PaintUpdateInfo other)
	{
		if (other is null)
			throw new ArgumentNullException(nameof(other));
		// Sets compare regardless of order, so two updates built in different orders still match.
		return Ship == other.Ship &&
			DecalsToAdd.SetEquals(other.DecalsToAdd) && DecalsToRemove.SetEquals(other.DecalsToRemove)
			&& RoofBaseTexturesToSet.SetEquals(other.RoofBaseTexturesToSet) && RoofBaseColorsToSet.SetEquals(other.RoofBaseColorsToSet)
			&& RoofDecalColorsToSet.SetEquals(other.RoofDecalColorsToSet);
	}

	object ICloneable.Clone() => Clone();
	public PaintUpdateInfo Clone()
	{
		PaintUpdateInfo ret = Alloc(Ship);
		ret.DecalsToAdd.AddRange(DecalsToAdd);
		ret.DecalsToRemove.AddRange(DecalsToRemove);
		ret.RoofBaseTexturesToSet.AddRange(RoofBaseTexturesToSet);
		ret.RoofBaseColorsToSet.AddRange(RoofBaseColorsToSet);
		ret.RoofDecalColorsToSet.AddRange(RoofDecalColorsToSet);
		return ret;
	}

	public void Clear()
	{
		DecalsToAdd.Clear();
		DecalsToRemove.Clear();
		RoofBaseTexturesToSet.Clear();
		RoofBaseColorsToSet.Clear();
		RoofDecalColorsToSet.Clear();
	}
	public PaintUpdateInfo Reverse()
	{
		PaintUpdateInfo ret = Alloc(Ship);

		// Added and removed decals swap sides and each change swaps its from and to, so a texture
		// change from A to B reverses to B to A.
		foreach (DecalInfo di in DecalsToRemove)
			ret.DecalsToAdd.Add(di);
		foreach (DecalInfo di in DecalsToAdd)
			ret.DecalsToRemove.Add(di);

		foreach (TextureChange tc in RoofBaseTexturesToSet)
			ret.RoofBaseTexturesToSet.Add(tc.Reverse());
		foreach (ColorChange cc in RoofBaseColorsToSet)
			ret.RoofBaseColorsToSet.Add(cc.Reverse());
		foreach ((int layer, ColorChange cc) in RoofDecalColorsToSet)
			ret.RoofDecalColorsToSet.Add((layer, cc.Reverse()));

		return ret;
	}

	public void Apply()
	{
		// Removals run before additions so an added decal can take cells a removed one frees.
		foreach (DecalInfo di in DecalsToRemove)
			Ship.DecalLayers[di.Layer].RemoveDecal(di.Decal.Location);
		foreach (DecalInfo di in DecalsToAdd)
			Ship.DecalLayers[di.Layer].AddDecal(di.Decal, false);

		// Only the target value is written; the stored from value is used by Reverse, not checked
		// here.
		foreach (TextureChange tc in RoofBaseTexturesToSet)
			Ship.Metadata.RoofBaseTexture = Ship.Rules.Roofs.GetRoofTexture(tc.ToTexture);
		foreach (ColorChange cc in RoofBaseColorsToSet)
			Ship.Metadata.RoofBaseColor = cc.ToColor;
		foreach ((int layer, ColorChange cc) in RoofDecalColorsToSet)
			Ship.Metadata.RoofDecalColors[layer] = cc.ToColor;
	}

	/// <summary>
	/// Whether the update still fits the ship as it now is, as undo and redo need: each decal to
	/// remove is on its layer as recorded, and each decal to add is known to the roof rules and
	/// finds its cells free once those removals are done.
	/// </summary>
	public bool CanApply()
	{
		foreach (DecalInfo di in DecalsToRemove)
		{
			if (!Ship.DecalLayers[di.Layer].HasExactDecal(di.Decal))
				return false;
		}
		foreach (DecalInfo di in DecalsToAdd)
		{
			if (!Ship.Rules.Roofs.RoofDecals.ContainsKey(di.Decal.ID))
				return false;
			Halfling.Geometry.IntRect rect = di.Decal.GetRect(Ship.Rules);
			DecalsManager layerManager = Ship.DecalLayers[di.Layer];
			for (int y = rect.Top; y < rect.Bottom; y++)
			{
				for (int x = rect.Left; x < rect.Right; x++)
				{
					// A cell holding a decal that this same update removes counts as free.
					if (layerManager[x, y] is Decal existing && !DecalsToRemove.Contains(new DecalInfo(di.Layer, existing)))
						return false;
				}
			}
		}
		return true;
	}

	public bool TryAddDecal(int layer, Decal decal, bool allowOverwrite, bool allowUnrendered, bool force = false)
	{
		RoofDecalInfo decalInfo = Ship.Rules.Roofs.RoofDecals[decal.ID];
		Halfling.Geometry.IntRect rect = new Halfling.Geometry.IntRect(decal.Location, decalInfo.GetSize(decal.Rotation));
		// Unless forced or allowed unrendered, the decal's rect grown by one cell must touch a
		// normal ship part.
		if (!force && !allowUnrendered && !Ship.Parts.HasPartAt(rect.Inflate(1, 1), PartRectType.Normal))
			return false;

		DecalsManager layerManager = Ship.DecalLayers[layer];
		if (allowOverwrite)
		{
			// The same decal already at this location means nothing to record.
			Decal? existing = layerManager[decal.Location];
			if (existing == decal)
				return true;
		}

		// With force and no overwrite the occupancy scan is skipped and the decal is queued
		// regardless.
		if (allowOverwrite || !force)
		{
			for (int y = rect.Top; y < rect.Bottom; y++)
			{
				for (int x = rect.Left; x < rect.Right; x++)
				{
					Decal? existing = layerManager[x, y];
					if (existing is not null)
					{
						// A decal spanning several cells is met once per cell; the set keeps one
						// entry for it.
						if (allowOverwrite)
							DecalsToRemove.Add(new DecalInfo(layer, existing.Value));
						else
							return false;
					}
				}
			}
		}

		DecalsToAdd.Add(new DecalInfo(layer, decal));
		return true;
	}
	public bool TryRemoveDecal(int layer, Decal decal, bool allowUnrendered = false, bool force = false)
	{
		if (!force)
		{
			// Unless forced, the exact decal must sit at that location on the ship now.
			if (Ship.DecalLayers[layer][decal.Location] != decal)
				return false;
		}
		if (!force && !allowUnrendered)
		{
			RoofDecalInfo decalInfo = Ship.Rules.Roofs.RoofDecals[decal.ID];
			Halfling.Geometry.IntRect rect = new Halfling.Geometry.IntRect(decal.Location, decalInfo.GetSize(decal.Rotation));
			if (!Ship.Parts.HasPartAt(rect.Inflate(1, 1), PartRectType.Normal))
				return false;
		}

		DecalsToRemove.Add(new DecalInfo(layer, decal));
		return true;
	}
	public bool TryRemoveDecal(int layer, Halfling.Geometry.IntVector2 decalLoc, out Decal decal, bool allowUnrendered = false)
	{
		// Looks up whatever decal is at the location, then removes it with the non-forced checks.
		Decal? val = Ship.DecalLayers[layer][decalLoc];
		if (val is null)
		{
			decal = default;
			return false;
		}
		decal = val.Value;
		return TryRemoveDecal(layer, val.Value, allowUnrendered, false);
	}
	public bool TryRemoveDecal(int layer, Halfling.Geometry.IntVector2 decalLoc, bool allowUnrendered = false)
		=> TryRemoveDecal(layer, decalLoc, out _, allowUnrendered);

	public void SetRoofBaseTexture(Halfling.Graphics.Texture texture)
	{
		if (texture != Ship.Metadata.RoofBaseTexture)
		{
			// Changes store texture names, which Apply turns back into textures through the roof
			// rules.
			string oldTex = Ship.Rules.Roofs.GetRoofTextureName(Ship.Metadata.RoofBaseTexture);
			string newTex = Ship.Rules.Roofs.GetRoofTextureName(texture);
			RoofBaseTexturesToSet.Add(new TextureChange(oldTex, newTex));
		}
	}
	public void SetRoofBaseColor(Halfling.Graphics.Color color)
	{
		ShipRoofRules rules = Ship.Rules.Roofs;
		color = color.Clamp(rules.BaseColorSRange, rules.BaseColorVRange, rules.BaseTextureARange);
		if (!color.Equals(Ship.Metadata.RoofBaseColor))
			RoofBaseColorsToSet.Add(new ColorChange(Ship.Metadata.RoofBaseColor, color));
	}
	public void SetRoofDecalColor(int layer, Halfling.Graphics.Color color)
	{
		ShipRoofRules rules = Ship.Rules.Roofs;
		// Any positive alpha becomes 1 and zero stays 0, so decal layers are fully shown or
		// hidden; for example alpha 0.3 is stored as 1.
		float alpha = color.A > 0f ? 1 : 0;
		color = color.Clamp(rules.DecalsSRange, rules.DecalsVRange, alpha);
		// The current color is kept as the from value so Reverse can restore it.
		if (!color.Equals(Ship.Metadata.RoofDecalColors[layer]))
			RoofDecalColorsToSet.Add((layer, new ColorChange(Ship.Metadata.RoofDecalColors[layer], color)));
	}

	public void ClearDecals(int layer)
	{
		// Reads the ship's decals as they are now, not what this update has already queued.
		foreach (Decal d in Ship.DecalLayers[layer])
			DecalsToRemove.Add(new DecalInfo(layer, d));
	}
	public void ClearAllDecals()
	{
		for (int l = 0; l < Ship.DecalLayers.Length; l++)
			ClearDecals(l);
	}
	public void CopyDecalsFrom(Ship fromShip, int fromLayer, int toLayer, bool copyColor)
	{
		ArgumentNullException.ThrowIfNull(fromShip);
		ClearDecals(toLayer);
		foreach (Decal d in fromShip.DecalLayers[fromLayer])
		{
			// Only decals whose rect grown by one cell touches a normal part of this ship or its
			// blueprint parts are copied.
			Halfling.Geometry.IntRect inflatedRect = d.GetRect(Ship.Rules).Inflate(1);
			if (Ship.Parts.HasPartAt(inflatedRect, PartRectType.Normal) || Ship.BlueprintParts.HasPartAt(inflatedRect, PartRectType.Normal))
				DecalsToAdd.Add(new DecalInfo(toLayer, d));
		}

		if (copyColor)
			SetRoofDecalColor(toLayer, fromShip.Metadata.RoofDecalColors[fromLayer]);
	}
	public void CopyDecalsFrom(Ship fromShip, bool copyColor)
	{
		ArgumentNullException.ThrowIfNull(fromShip);
		for (int l = 0; l < Ship.DecalLayers.Length; l++)
			CopyDecalsFrom(fromShip, l, l, copyColor);
	}
	public void CopyAestheticsFromShip(Ship fromShip)
	{
		ArgumentNullException.ThrowIfNull(fromShip);
		SetRoofBaseTexture(fromShip.Metadata.RoofBaseTexture);
		SetRoofBaseColor(fromShip.Metadata.RoofBaseColor);
		CopyDecalsFrom(fromShip, true);
	}
	public void SwapLayers(int layer1, int layer2, bool copyColor)
	{
		if (layer1 == layer2)
			return;

		// Both copies read the ship's current layers, so the second is not affected by the first
		// and the layers truly swap.
		CopyDecalsFrom(Ship, layer1, layer2, copyColor);
		CopyDecalsFrom(Ship, layer2, layer1, copyColor);
	}
	public void MoveLayer(int fromLayer, int toLayer, bool moveColor)
	{
		// For example, moving layer 0 to 2 copies 1 to 0 and 2 to 1, then the original 0 to 2,
		// each read from the ship's present state.
		if (toLayer > fromLayer)
		{
			for (int i = fromLayer; i < toLayer; i++)
				CopyDecalsFrom(Ship, i + 1, i, moveColor);
			CopyDecalsFrom(Ship, fromLayer, toLayer, moveColor);
		}
		else if (fromLayer > toLayer)
		{
			for (int i = fromLayer; i > toLayer; i--)
				CopyDecalsFrom(Ship, i - 1, i, moveColor);
			CopyDecalsFrom(Ship, fromLayer, toLayer, moveColor);
		}
	}
	public void LoadPaintScheme(PaintScheme ps)
	{
		SetRoofBaseColor(ps.RoofBaseColor);
		// The scheme stores a texture name, turned into a texture here before it is compared with
		// the current one.
		SetRoofBaseTexture(Ship.Rules.Roofs.GetRoofTexture(ps.RoofBaseTexture));

		for (int i = 0; i < ps.RoofDecalColors.Length; i++)
			SetRoofDecalColor(i, ps.RoofDecalColors[i]);
	}

	public static PaintUpdateInfo Alloc(Ship ship)
	{
		ArgumentNullException.ThrowIfNull(ship);
		// The pool's initializer sets the count to 1; the ship is set here.
		PaintUpdateInfo pui = ObjectPool<PaintUpdateInfo>.Alloc();
		pui.p_ship = ship;
		return pui;
	}

	[GenericConstructor]
	public static PaintUpdateInfo ReadFrom(GenericSerialReader reader)
	{
		ArgumentNullException.ThrowIfNull(reader);
		// The ship and change sets come from the reader, not from a parameter.
		PaintUpdateInfo pui = ObjectPool<PaintUpdateInfo>.Alloc();
		reader.ReadContent(pui);
		return pui;
	}

	protected override void Destroy()
	{
		// Emptying the sets and dropping the ship keeps a recycled instance from carrying old
		// edits into its next use.
		Clear();
		p_ship = null;
		ObjectPool<PaintUpdateInfo>.Recycle(this);
	}
}

[ReflectiveSerialization(Explicit = true)]
internal record struct TextureChange(string? FromTexture, string? ToTexture)
{
	/// <summary>
	/// The hand-declared fields take the place of the positional members, so the Serialize
	/// attribute applies to them.
	/// </summary>
	[Serialize]
	public string? FromTexture = FromTexture;
	[Serialize]
	public string? ToTexture = ToTexture;

	public readonly TextureChange Reverse() => new TextureChange(ToTexture, FromTexture);
}
