/*
 * Registers a named handle for each shader constant, pairing the shader-side name with a
 * ShaderConstantType. Because the class has an explicit static constructor, C# runs every field
 * initializer in textual order, then the constructor body, when any member is first touched. As a
 * result, the three roof decal color handles are allocated last, after FlickerTime, even though
 * their array is declared mid-list.
 */
using Halfling.Graphics;

namespace Garvetix;

/// <summary>
/// Each shader-side name is the field name with its first letter lowered and an underscore
/// prefixed, so NormalsXYTexture becomes "_normalsXYTexture". TransferDirection and the
/// RoofDecalColors array are the exceptions.
/// </summary>
internal static class ShaderConstantIDs
{
	/// <summary>
	/// Each Allocate call here runs once, during type initialization, and the handle it returns is
	/// shared by every user of the class.
	/// </summary>
	public static readonly ShaderConstantID T = ShaderConstantID.Allocate("_t", ShaderConstantType.Float);
	public static readonly ShaderConstantID NormalsTexture = ShaderConstantID.Allocate("_normalsTexture", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID NormalsTexture2 = ShaderConstantID.Allocate("_normalsTexture2", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID NormalsXYTexture = ShaderConstantID.Allocate("_normalsXYTexture", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID NormalsZATexture = ShaderConstantID.Allocate("_normalsZATexture", ShaderConstantType.Sampler2D);
	/// <summary>
	/// SightTarget through DiffuseTarget use the same Sampler2D type as the texture handles above,
	/// so nothing in this class separates targets from textures beyond the name.
	/// </summary>
	public static readonly ShaderConstantID SightTarget = ShaderConstantID.Allocate("_sightTarget", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID StencilTarget = ShaderConstantID.Allocate("_stencilTarget", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID NormalsTarget = ShaderConstantID.Allocate("_normalsTarget", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID DiffuseTarget = ShaderConstantID.Allocate("_diffuseTarget", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID CamScale = ShaderConstantID.Allocate("_camScale", ShaderConstantType.Float);
	/// <summary>
	/// ViewportScale is typed Vector, while the lighting handles from LightNormal onward use
	/// Vector3. These are different ShaderConstantType members, so moving a handle between them
	/// changes the type recorded at allocation.
	/// </summary>
	public static readonly ShaderConstantID ViewportScale = ShaderConstantID.Allocate("_viewportScale", ShaderConstantType.Vector);
	/// <summary>
	/// InvShipRotMatrix is the only Matrix-typed handle in the class.
	/// </summary>
	public static readonly ShaderConstantID InvShipRotMatrix = ShaderConstantID.Allocate("_invShipRotMatrix", ShaderConstantType.Matrix);
	public static readonly ShaderConstantID Intensity = ShaderConstantID.Allocate("_intensity", ShaderConstantType.Float);
	public static readonly ShaderConstantID CrewTime = ShaderConstantID.Allocate("_crewTime", ShaderConstantType.Float);
	/// <summary>
	/// The Color-typed handles are this one, ShirtColor, SkinColor and HairColor, plus the three
	/// roof decal colors. RoofBaseAlpha is a separate Float handle allocated alongside it.
	/// </summary>
	public static readonly ShaderConstantID RoofBaseColor = ShaderConstantID.Allocate("_roofBaseColor", ShaderConstantType.Color);
	public static readonly ShaderConstantID RoofBaseAlpha = ShaderConstantID.Allocate("_roofBaseAlpha", ShaderConstantType.Float);
	public static readonly ShaderConstantID RoofBaseTexture = ShaderConstantID.Allocate("_roofBaseTexture", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID RoofBaseTextureScale = ShaderConstantID.Allocate("_roofBaseTextureScale", ShaderConstantType.Vector);
	public static readonly ShaderConstantID RoofDecalsTarget = ShaderConstantID.Allocate("_roofDecalsTarget", ShaderConstantType.Sampler2D);
	/// <summary>
	/// This field has no initializer; the static constructor fills it after every field initializer
	/// has run. The readonly modifier fixes only the array reference, not the elements.
	/// </summary>
	public static readonly ShaderConstantID[] RoofDecalColors;
	/// <summary>
	/// ShipBounds is the only FloatArray-typed handle.
	/// </summary>
	public static readonly ShaderConstantID ShipBounds = ShaderConstantID.Allocate("_shipBounds", ShaderConstantType.FloatArray);
	public static readonly ShaderConstantID CircleCenter = ShaderConstantID.Allocate("_circleCenter", ShaderConstantType.Vector);
	public static readonly ShaderConstantID CircleRadius = ShaderConstantID.Allocate("_circleRadius", ShaderConstantType.Float);
	public static readonly ShaderConstantID CircleInnerRadius = ShaderConstantID.Allocate("_circleInnerRadius", ShaderConstantType.Float);
	public static readonly ShaderConstantID Spin = ShaderConstantID.Allocate("_spin", ShaderConstantType.Float);
	/// <summary>
	/// LightNormal, the four Global light handles and PointLightSource are the six Vector3-typed
	/// handles.
	/// </summary>
	public static readonly ShaderConstantID LightNormal = ShaderConstantID.Allocate("_lightNormal", ShaderConstantType.Vector3);
	public static readonly ShaderConstantID GlobalAmbientLight = ShaderConstantID.Allocate("_globalAmbientLight", ShaderConstantType.Vector3);
	public static readonly ShaderConstantID GlobalDiffuseLight = ShaderConstantID.Allocate("_globalDiffuseLight", ShaderConstantType.Vector3);
	public static readonly ShaderConstantID GlobalMinDiffuseLight = ShaderConstantID.Allocate("_globalMinDiffuseLight", ShaderConstantType.Vector3);
	public static readonly ShaderConstantID GlobalSpecularLight = ShaderConstantID.Allocate("_globalSpecularLight", ShaderConstantType.Vector3);
	public static readonly ShaderConstantID DiffuseDarkness = ShaderConstantID.Allocate("_diffuseDarkness", ShaderConstantType.Float);
	public static readonly ShaderConstantID DiffuseDarknessExponent = ShaderConstantID.Allocate("_diffuseDarknessExponent", ShaderConstantType.Float);
	public static readonly ShaderConstantID SpecularStrength = ShaderConstantID.Allocate("_specularStrength", ShaderConstantType.Float);
	public static readonly ShaderConstantID SpecularShine = ShaderConstantID.Allocate("_specularShine", ShaderConstantType.Float);
	public static readonly ShaderConstantID HaloInnerWidth = ShaderConstantID.Allocate("_haloInnerWidth", ShaderConstantType.Float);
	public static readonly ShaderConstantID HaloOuterWidth = ShaderConstantID.Allocate("_haloOuterWidth", ShaderConstantType.Float);
	public static readonly ShaderConstantID HaloAnimateSpeed = ShaderConstantID.Allocate("_haloAnimateSpeed", ShaderConstantType.Float);
	public static readonly ShaderConstantID RingWidth = ShaderConstantID.Allocate("_ringWidth", ShaderConstantType.Float);
	/// <summary>
	/// SinTilt and CosTilt are two separate Float constants, each set on its own.
	/// </summary>
	public static readonly ShaderConstantID SinTilt = ShaderConstantID.Allocate("_sinTilt", ShaderConstantType.Float);
	public static readonly ShaderConstantID CosTilt = ShaderConstantID.Allocate("_cosTilt", ShaderConstantType.Float);
	public static readonly ShaderConstantID ShadowSphereRadius = ShaderConstantID.Allocate("_shadowSphereRadius", ShaderConstantType.Float);
	public static readonly ShaderConstantID ShadowLightRadius = ShaderConstantID.Allocate("_shadowLightRadius", ShaderConstantType.Float);
	public static readonly ShaderConstantID PlanetTime = ShaderConstantID.Allocate("_planetTime", ShaderConstantType.Float);
	public static readonly ShaderConstantID WaveT1 = ShaderConstantID.Allocate("_waveT1", ShaderConstantType.Float);
	public static readonly ShaderConstantID WaveT2 = ShaderConstantID.Allocate("_waveT2", ShaderConstantType.Float);
	public static readonly ShaderConstantID FtlBackground = ShaderConstantID.Allocate("_ftlBackground", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID WarpTexture = ShaderConstantID.Allocate("_warpTexture", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID HighlightTime = ShaderConstantID.Allocate("_highlightTime", ShaderConstantType.Float);
	public static readonly ShaderConstantID UnhighlightTime = ShaderConstantID.Allocate("_unhighlightTime", ShaderConstantType.Float);
	public static readonly ShaderConstantID ClickTime = ShaderConstantID.Allocate("_clickTime", ShaderConstantType.Float);
	public static readonly ShaderConstantID CapturedBackBuffer = ShaderConstantID.Allocate("_capturedBackBuffer", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID PointLightSource = ShaderConstantID.Allocate("_pointLightSource", ShaderConstantType.Vector3);
	public static readonly ShaderConstantID LerpFrom = ShaderConstantID.Allocate("_lerpFrom", ShaderConstantType.Float);
	public static readonly ShaderConstantID LerpTo = ShaderConstantID.Allocate("_lerpTo", ShaderConstantType.Float);
	public static readonly ShaderConstantID CropLoc = ShaderConstantID.Allocate("_cropLoc", ShaderConstantType.Float);
	public static readonly ShaderConstantID CropShipSize = ShaderConstantID.Allocate("_cropShipSize", ShaderConstantType.Float);
	public static readonly ShaderConstantID JumpDirNormal = ShaderConstantID.Allocate("_jumpDirNormal", ShaderConstantType.Vector);
	public static readonly ShaderConstantID MouseLoc = ShaderConstantID.Allocate("_mouseLoc", ShaderConstantType.Vector);
	public static readonly ShaderConstantID ShirtColor = ShaderConstantID.Allocate("_shirtColor", ShaderConstantType.Color);
	public static readonly ShaderConstantID SkinColor = ShaderConstantID.Allocate("_skinColor", ShaderConstantType.Color);
	public static readonly ShaderConstantID HairColor = ShaderConstantID.Allocate("_hairColor", ShaderConstantType.Color);
	public static readonly ShaderConstantID RadioFromLoc = ShaderConstantID.Allocate("_radioFromLoc", ShaderConstantType.Vector);
	public static readonly ShaderConstantID RadioFromRadius = ShaderConstantID.Allocate("_radioFromRadius", ShaderConstantType.Float);
	public static readonly ShaderConstantID RadioToLoc = ShaderConstantID.Allocate("_radioToLoc", ShaderConstantType.Vector);
	public static readonly ShaderConstantID RadioToRadius = ShaderConstantID.Allocate("_radioToRadius", ShaderConstantType.Float);
	public static readonly ShaderConstantID RadioDist = ShaderConstantID.Allocate("_radioDist", ShaderConstantType.Float);
	/// <summary>
	/// This handle is registered as "_transferDir", not "_transferDirection", so the string here,
	/// not the field name, is what a lookup by name must match.
	/// </summary>
	public static readonly ShaderConstantID TransferDirection = ShaderConstantID.Allocate("_transferDir", ShaderConstantType.Float);
	public static readonly ShaderConstantID Mask = ShaderConstantID.Allocate("_mask", ShaderConstantType.Sampler2D);
	public static readonly ShaderConstantID BlurDirection = ShaderConstantID.Allocate("_blurDirection", ShaderConstantType.Vector);
	public static readonly ShaderConstantID TextureSize = ShaderConstantID.Allocate("_textureSize", ShaderConstantType.Vector);
	/// <summary>
	/// FlickerTime is the last field initializer, so its handle is allocated just before the static
	/// constructor body runs.
	/// </summary>
	public static readonly ShaderConstantID FlickerTime = ShaderConstantID.Allocate("_flickerTime", ShaderConstantType.Float);

	/// <summary>
	/// This body runs once, after all field initializers. Having an explicit static constructor
	/// also makes the type initialize on first access to a member, not at a time the runtime
	/// chooses.
	/// </summary>
	static ShaderConstantIDs()
	{
		// The array length is what sets how many decal color handles exist, since the loop bound
		// follows it.
		RoofDecalColors = new ShaderConstantID[3];
		for (int i = 0; i < RoofDecalColors.Length; i++)
		{
			// Names are 1-based: i = 0, 1 and 2 give "_roofDecalColor1", "_roofDecalColor2" and
			// "_roofDecalColor3", so index i holds the handle named with i + 1.
			RoofDecalColors[i] = ShaderConstantID.Allocate($"_roofDecalColor{i + 1}", ShaderConstantType.Color);
		}
	}
}
