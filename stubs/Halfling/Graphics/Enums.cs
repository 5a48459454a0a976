// Stand-in for the missing Halfling engine: the graphics enums (sampling, UV, performance, formats, blending, stencil, vertex semantics).
namespace Halfling.Graphics;

public enum TextureSampleMode
{
	Default = 0,
	Point,
	Nearest = Point,
	Linear,
	Bilinear = Linear,
	Interpolate = Linear,
	Trilinear,
	Smooth = Trilinear,
}

public enum TextureUVMode
{
	Default = 0,
	Clamp,
	ClampToEdge = Clamp,
	Wrap,
	Repeat = Wrap,
	Mirror,
}

public enum PerformanceMode
{
	Default = 0,
	NoPreference = Default,
	Static,
	StaticWritable,
	Dynamic,
	Performance,
	MoveVertexAttributesOut,
	Custom,
}

public enum ImageFileFormat
{
	Png = 0,
	PNG = Png,
	Bmp,
	Jpeg,
	Jpg = Jpeg,
}

public enum CompressionFormat
{
	Unchanged = 0,
	None,
	Dxt5_Normal,
}

public enum TextureFormat
{
	/// <summary>Four 8-bit channels; every name below is the same layout (R, G, B, A bytes).</summary>
	RGBA = 0,
	R8G8B8A8 = RGBA,
	R8_G8_B8_A8 = RGBA,
	ARGB32 = RGBA,
}

public enum ResizeMode
{
	/// <summary>Stretches to the new size, filtering bilinearly.</summary>
	Auto = 0,
	Bilinear,
	/// <summary>Keeps the aspect ratio, covers the new size and crops what sticks out.</summary>
	Crop,
	/// <summary>Keeps the aspect ratio, fits inside the new size and pads with transparent pixels.</summary>
	Fit,
}

public enum RenderPerformanceMode
{
	Performant = 0,
	Cached,
	NoScissor,
}

public enum BlendFactor
{
	Zero = 0,
	One,
	SourceColor,
	InverseSourceColor,
	SourceAlpha,
	InverseSourceAlpha,
	DestinationColor,
	InverseDestinationColor,
	DestinationAlpha,
	InverseDestinationAlpha,
}

public enum BlendOperator
{
	Add = 0,
	Subtract,
	ReverseSubtract,
	Min,
	Max,
}

public enum StencilComparison
{
	Always = 0,
	Never,
	Equal,
	NotEqual,
	Less,
	LessEqual,
	Greater,
	GreaterEqual,
}

public enum StencilModification
{
	Keep = 0,
	Zero,
	Replace,
	Increment,
	Decrement,
	Invert,
}

public enum UnderlyingPrimitiveType
{
	Triangles = 0,
	TriangleList = Triangles,
	Lines,
	Points,
}

public enum Semantic
{
	Position = 0,
	Color,
	ColorFactor,
	TexCoord,
	TexCoord0 = TexCoord,
	TextureCoordinate = TexCoord,
	TextureUV = TexCoord,
	Normal,
	Tangent,
}

public enum ShaderConstantType
{
	Float = 0,
	FloatArray,
	Vector,
	Vector2 = Vector,
	Vector3,
	Vector4,
	Color,
	Matrix,
	Texture,
	Sampler2D,
}
