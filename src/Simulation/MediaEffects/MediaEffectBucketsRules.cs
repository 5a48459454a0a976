/*
 * Loads effect buckets from four optional lists and gives each ID a number from its list's range.
 * LowerBuckets run from -1000 up to -1, MiddleBuckets start at 100, SurfaceBuckets at 2000 and
 * UpperBuckets at 4000, each list holding at most 1000 entries. Numbers grow with list position,
 * so every lower bucket sits below every middle one, and so on up. An ID may appear only once
 * across all four lists. IDs and their names are also kept in reading order for the editor, and
 * GetBucket looks a number up.
 */
using System.Collections.ObjectModel;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects;

using GSR = GenericSerialReader;
using BucketID = Garvetix.Data.ID<MediaEffectBucketsRules>;

internal class MediaEffectBucketsRules
{
    public ReadOnlyCollection<BucketID> BucketsInOrder     { get; }
    public ReadOnlyCollection<string> BucketNamesInOrder { get; }

    private readonly Dictionary<BucketID, int> _buckets = [];

    [GenericConstructor]
    public MediaEffectBucketsRules(GSR reader)
    {
        var bucketsInOrder = new List<BucketID>();
        // The read-only views wrap the lists filled below, so they show the entries added later.
        BucketsInOrder = bucketsInOrder.AsReadOnly();
        var bucketNamesInOrder = new List<string>();
        BucketNamesInOrder = bucketNamesInOrder.AsReadOnly();
        if (reader.HasValueAt("LowerBuckets"))
        {
            var lowerBuckets = reader.ReadFromPath<List<BucketID>>("LowerBuckets");
            for (var i = 0; i < lowerBuckets.Count; i++)
            {
                // Index 0 gives -1000 and index 999 gives -1; index 1000 would give 0 and throws.
                var bucket = i - 1000;
                if (bucket > -1)
                {
                    throw new DeserializeException("Too many LowerBuckets buckets!");
                }

                var id = lowerBuckets[i];
                // TryAdd fails when this list or an earlier one already placed the ID.
                if (!_buckets.TryAdd(id, bucket))
                {
                    throw new DeserializeException($"Effect bucket {id} is already defined.");
                }

                bucketsInOrder.Add(id);
                bucketNamesInOrder.Add(id.ToString()!);
            }
        }

        if (reader.HasValueAt("MiddleBuckets"))
        {
            var middleBuckets = reader.ReadFromPath<List<BucketID>>("MiddleBuckets");
            for (var i = 0; i < middleBuckets.Count; i++)
            {
                // Index 0 gives 100 and index 999 gives 1099; a 1001st entry throws.
                var bucket = i + 100;
                if (bucket > 1099)
                {
                    throw new DeserializeException("Too many MiddleBuckets buckets!");
                }

                var id = middleBuckets[i];
                if (!_buckets.TryAdd(id, bucket))
                {
                    throw new DeserializeException($"Effect bucket {id} is already defined.");
                }

                bucketsInOrder.Add(id);
                bucketNamesInOrder.Add(id.ToString()!);
            }
        }

        if (reader.HasValueAt("SurfaceBuckets"))
        {
            var surfaceBuckets = reader.ReadFromPath<List<BucketID>>("SurfaceBuckets");
            for (var i = 0; i < surfaceBuckets.Count; i++)
            {
                var bucket = i + 2000;
                if (bucket > 2999)
                {
                    throw new DeserializeException("Too many SurfaceBuckets buckets!");
                }

                var id = surfaceBuckets[i];
                if (!_buckets.TryAdd(id, bucket))
                {
                    throw new DeserializeException($"Effect bucket {id} is already defined.");
                }

                bucketsInOrder.Add(id);
                bucketNamesInOrder.Add(id.ToString()!);
            }
        }

        if (reader.HasValueAt("UpperBuckets"))
        {
            var upperBuckets = reader.ReadFromPath<List<BucketID>>("UpperBuckets");
            for (var i = 0; i < upperBuckets.Count; i++)
            {
                var bucket = i + 4000;
                if (bucket > 4999)
                {
                    throw new DeserializeException("Too many UpperBuckets buckets!");
                }

                var id = upperBuckets[i];
                if (!_buckets.TryAdd(id, bucket))
                {
                    throw new DeserializeException($"Effect bucket {id} is already defined.");
                }

                bucketsInOrder.Add(id);
                bucketNamesInOrder.Add(id.ToString()!);
            }
        }
    }

    /// <summary>
    /// Throws for an ID in no list rather than returning a default number.
    /// </summary>
    public int GetBucket(BucketID bucketID)
    {
        if (_buckets.TryGetValue(bucketID, out var bucket))
        {
            return bucket;
        }
        else
        {
            throw new InvalidOperationException($"Unknown effect bucket {bucketID}.");
        }
    }
}
