/*
 * Geometry queries for an effect with a custom shape; GetEndPoint throws NotSupportedException
 * unless an implementation provides it.
 */
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Simulation.MediaEffects;

internal interface ICustomEffectShape
{
    bool IntersectsWith(RotRect rr);
    bool IntersectsWith(Circle c);
    Vector2 FindClosestPoint(Vector2 point);
    Vector2 GetRandomPoint(Rand rand);
    Vector2 GetEndPoint() => throw new NotSupportedException();
}
