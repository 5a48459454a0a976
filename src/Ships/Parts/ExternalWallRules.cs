/*
 * Serialized rules for external wall sprites on one render layer. The unambiguous sprite lookup is
 * built lazily from the ambiguous definitions, and every atlas sprite can be listed when the layer
 * matches.
 */
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts
{
    [ReflectiveSerialization(Explicit = true)]
    internal class ExternalWallRules
    {
        [Serialize]
        public AmbiguousBlendSprite[] AmbiguousSprites;
        /// <summary>
        /// This field is not serialized. It is filled from AmbiguousSprites on the first
        /// GetUnambiguousSprite call and reused after that.
        /// </summary>
        private Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;
        [Serialize]
        public ID<ShipRenderLayerRules> Layer;

        public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
        {
            if (_unambiguousSprites == null)
            {
                _unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
                AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites);
            }
            // Indexing the dictionary throws KeyNotFoundException if CreateUnambiguousSprites
            // produced no entry for this code.
            return _unambiguousSprites[sitCode];
        }

        public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
        {
            // For any other layer the iterator yields nothing, so callers can ask every rules
            // object for every layer.
            if (layerID == Layer)
            {
                foreach (var a in AmbiguousSprites)
                    foreach (var b in a.RandomDamageLevelSprites)
                        foreach (var s in b)
                            yield return s;
            }
        }
    }
}
