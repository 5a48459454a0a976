/*
 * Renders an animated wave layer on a planet by cycling through a list of normal-map textures over
 * time. The rules object builds the layer at twice the planet's pixel width. The constructor
 * generates one base texture plus one texture per normals generator, all repeating horizontally.
 * Each frame, SetMaterial picks two neighbouring normal textures from elapsed time and passes
 * blend weights to the shader. UnsetMaterial clears those texture slots again.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Generators.Textures;
using Halfling.Performance;
using System.Collections.Generic;
using System.Threading;
using Halfling.Developer.Editing;
using static Halfling.Mathx;

namespace Garvetix.Generators.Planets;

internal class PlanetWavesGeneratorLayer : PlanetLayer {
    protected Texture _tex;
    protected readonly Texture[] _normals;

    public new PlanetWavesGeneratorLayerRules Rules => (PlanetWavesGeneratorLayerRules)base.Rules;

    public PlanetWavesGeneratorLayer(PlanetWavesGeneratorLayerRules rules, IntVector2 textureSize, uint seed,
                                                 IDictionary<string, Fast2DArray<float>>? heightmaps, CancellationToken cancellationToken, bool multiThreaded,
                                                 TextureSampleMode? overrideSampleMode)
                : base(rules, seed) {
        // A generator without layers is rendered at 1x1, which avoids full-size generation for a
        // texture with no layer content.
        var genSize = (rules.Generator.Layers.Count > 0) ? textureSize : IntVector2.One;
        _tex = rules.Generator.Generate(genSize, seed, cancellationToken, multiThreaded, 1, CompressionFormat.None, default(PerformanceMode), heightmaps);
        // On cancellation the constructor returns with _normals unassigned or only partly filled,
        // which is why Dispose checks for null.
        if (cancellationToken.IsCancellationRequested) return;
        _tex.UMode = TextureUVMode.Repeat;

        _normals = new Texture[rules.NormalsGenerators.Count];
        for (int i = 0; i < rules.NormalsGenerators.Count; ++i) {
            var generator = rules.NormalsGenerators[i];
            var normalGenSize = (generator.Layers.Count > 0) ? textureSize : IntVector2.One;
            _normals[i] = generator.Generate(normalGenSize, seed, cancellationToken, multiThreaded, 1, CompressionFormat.None, default(PerformanceMode), heightmaps);
            if (cancellationToken.IsCancellationRequested) return;
            _normals[i].UMode = TextureUVMode.Repeat;

            if (overrideSampleMode is not null) {
                _normals[i].SampleMode = overrideSampleMode.Value;
            }
        }
    }

    /// <summary>
    /// References are cleared after disposal so a second Dispose call does not dispose the textures
    /// again.
    /// </summary>
    public override void Dispose() {
        base.Dispose();
        _tex?.Dispose();
        _tex = null;

        if (_normals != null) {
            for (int i = 0; i < _normals.Length; ++i) {
                _normals[i]?.Dispose();
                _normals[i] = null!;
            }
        }
    }

    protected override void SetMaterial(Time time, float planetSpin) {
        base.SetMaterial(time, planetSpin);
        App.Graphics.SetToMaterial(Rules.Material);
        App.Graphics.Texture = _tex;

        // With Interval 1, two normals and time 2.25: f is 2.25, i1 is 2, i2 is 0 and i3 is 1, and
        // after subtracting i1 the fraction left in f is 0.25.
        float f = time / (Time)Rules.Interval;
        int i1 = (int)Floor(f);
        int i2 = Wrap(i1, _normals.Length);
        int i3 = Wrap((i1 + 1), _normals.Length);
        f -= i1;
        App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture, _normals[i2]);
        App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture2, _normals[i3]);
        // WaveT1 is 0 when f reaches 1 and WaveT2 is 0 when f is 0. At each step boundary, the
        // texture leaving or entering a slot therefore carries zero weight. The other texture
        // moves from the second slot to the first with the same weight, so the blend stays
        // continuous.
        App.Graphics.SetFloat(ShaderConstantIDs.WaveT1, InverseLerp(1, 0.5f, f));
        App.Graphics.SetFloat(ShaderConstantIDs.WaveT2, InverseLerp(0, 0.5f, f));
    }

    protected override void UnsetMaterial() {
        base.UnsetMaterial();
        // Clears both normal slots so later draws do not keep sampling this layer's textures.
        App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture, null);
        App.Graphics.SetTexture(ShaderConstantIDs.NormalsTexture2, null);
    }
}

[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true), SerialDerivedType(TypeName = "WavesGenerator")]
internal class PlanetWavesGeneratorLayerRules : PlanetLayerRules {
    [Serialize(Optional = true), Editable]
    public float Interval = 1;
    [Serialize(ReadContentOnly = true, Optional = true), Editable]
    public TextureGenerator Generator { get; } = new TextureGenerator();
    [Serialize(ReadContentOnly = true, Optional = true), Editable]
    public List<TextureGenerator> NormalsGenerators { get; } = new List<TextureGenerator>();
    [Serialize, Editable]
    public Material Material { get; set; } = GameApp.Rules.Planets is null ? null! : new Material(GameApp.Rules.Planets.DefaultWavesMaterial);

    /// <summary>
    /// Starts with nearest sampling and two identical default normal generators, so SetMaterial,
    /// which wraps its indices by the number of normals, has entries to cycle through.
    /// </summary>
    public PlanetWavesGeneratorLayerRules() {
        Generator.SampleMode = TextureSampleMode.Nearest;
        var defaultNormal = new TextureGenerator();
        defaultNormal.SampleMode = TextureSampleMode.Nearest;
        defaultNormal.BaseColor = new IntColor(0x7F, 0x7F, 0xFF, 0xFF);
        NormalsGenerators.Add(defaultNormal);
        var defaultNormal2 = new TextureGenerator();
        defaultNormal2.SampleMode = TextureSampleMode.Nearest;
        defaultNormal2.BaseColor = new IntColor(0x7F, 0x7F, 0xFF, 0xFF);
        NormalsGenerators.Add(defaultNormal2);
    }

    protected override PlanetLayer CreatePlanetLayerImpl(IntVector2 planetPixelSize, uint seed,
            IDictionary<string, Fast2DArray<float>> heightmaps, CancellationToken cancellationToken,
            bool multiThreaded, TextureSampleMode? overrideSampleMode) {
        // The layer's textures are generated twice as wide as the planet's pixel size.
        planetPixelSize.X *= 2;
        return new PlanetWavesGeneratorLayer(this, planetPixelSize, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
    }
}
