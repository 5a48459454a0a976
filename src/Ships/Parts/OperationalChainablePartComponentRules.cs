using Garvetix.Data;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class OperationalChainablePartComponentRules : ChainablePartComponentRules
    {
        /// <summary>
        /// The ID of a toggle component on the same part. When it is absent, the component is
        /// treated as always toggled on.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<PartComponentRules>? OperationalToggle;
        [Serialize(Optional = true)]
        [PortableHash]
        public bool InvertOperationalToggle;
        /// <summary>
        /// When true, the component switches off while the part is queued for deconstruction.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public bool DisableWhenDeconstructing;

        /// <summary>
        /// The quads of a filled arc of the given radius and width, centered on angle 0 (facing
        /// right) about the origin, in segments pieces; each quad runs from the center to the rim,
        /// the sprite's U along the arc and its V from the center out.
        /// </summary>
        protected static GraphicsArray<Quad> CreateArcQuads(ISprite sprite, int segments, float radius, Angle arc)
        {
            segments = Mathx.Max(segments, 1);
            var quads = new GraphicsArray<Quad>(App.Graphics, segments);
            float start = -arc.Radians / 2;
            float step = arc.Radians / segments;
            for (int i = 0; i < segments; i++)
            {
                float u0 = (float)i / segments;
                float u1 = (float)(i + 1) / segments;
                ref Quad quad = ref quads[i];
                quad.V1 = new QuadVertex(Vector2.Zero, Color.White, new Vector2(u0, 0));
                quad.V2 = new QuadVertex(Vector2.Zero, Color.White, new Vector2(u1, 0));
                quad.V3 = new QuadVertex(Vector2.FromAngle(start + step * i, radius), Color.White, new Vector2(u0, 1));
                quad.V4 = new QuadVertex(Vector2.FromAngle(start + step * (i + 1), radius), Color.White, new Vector2(u1, 1));
            }
            return quads;
        }
    }
}
