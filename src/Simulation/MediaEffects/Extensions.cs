/*
 * Maps an effect bucket ID to its number from the loaded bucket rules; unknown IDs throw
 * InvalidOperationException.
 */
using System.Runtime.CompilerServices;

namespace Garvetix.Simulation.MediaEffects;

using BucketID = Garvetix.Data.ID<MediaEffectBucketsRules>;

internal static class Extensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ToRenderBucket(this BucketID bucketID) => GameApp.Rules.EffectBuckets.GetBucket(bucketID);
}
