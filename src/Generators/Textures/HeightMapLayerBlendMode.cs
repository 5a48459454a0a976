namespace Garvetix.Generators.Textures
{
	/// <summary>
	/// How a height map layer's value combines with the height under it (HeightMapLayer.ApplyValue).
	/// </summary>
	internal enum HeightMapLayerBlendMode
	{
		/// <summary>The default.</summary>
		Add,
		Subtract,
		Multiply,
		Replace,
		Min,
		Max,
	}
}
