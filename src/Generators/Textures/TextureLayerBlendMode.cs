namespace Garvetix.Generators.Textures {
	/// <summary>
	/// How a texture layer's colour goes onto the pixels under it (TextureLayer.ApplyColor).
	/// </summary>
	internal enum TextureLayerBlendMode {
		/// <summary>Blends by the colour's alpha and keeps the alpha under it. The default.</summary>
		Normal,
		/// <summary>Replaces the pixel, alpha too, weighted by the layer's opacity only.</summary>
		Replace,
	}
}
