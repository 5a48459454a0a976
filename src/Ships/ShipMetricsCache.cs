/*
 * Caches ship metrics (costs, crew, author, description) per file name for one folder, so a ship
 * file is read again only when its last-write time changes. The constructor loads a binary cache
 * file named by a hash of the folder path. It accepts the file only when the format version is 2
 * and the stored rules hash matches the current one, and keeps only entries whose files still
 * exist with unchanged timestamps. GetShipMetrics answers from the cache or rebuilds the entry
 * through CachedMetrics, marking the cache dirty. SaveCacheFile, also run on Dispose, writes the
 * file only when dirty, and failures in loading or saving are logged instead of thrown.
 */
using Halfling.PortableHashing;
namespace Garvetix.Ships
{
    using Halfling;
    using Halfling.IO;
    using Halfling.Logging;
    using Halfling.ObjectBits;
    using Halfling.Serialization;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;

    internal class ShipMetricsCache : IDisposable
    {
        // Fields
        private readonly ConcurrentDictionary<string, CachedMetrics> _cache = new ConcurrentDictionary<string, CachedMetrics>();
        /// <summary>
        /// Set when memory and disk disagree, because loading dropped an entry or a lookup added or
        /// replaced one. It is cleared only after a successful write.
        /// </summary>
        private bool _needsSave;

        // Methods
        public ShipMetricsCache(AbsolutePath folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }
            this.Folder = folder;
            try
            {
                string cachePath = this.GetCachePath();
                if (File.Exists(cachePath))
                {
                    using (FileStream input = File.OpenRead(cachePath))
                    {
                        using (BinaryReader reader = new BinaryReader(input))
                        {
                            int version = reader.ReadInt32();
                            int rulesHash = reader.ReadInt32();
                            // If either the version or the rules hash differs, no entries are
                            // loaded and _needsSave stays false, so the file is rewritten only
                            // after a lookup adds an entry.
                            if ((version == 2) && (rulesHash == GameApp.Rules.RulesHash))
                            {
                                OBNode inputNode = new OBNode(reader, false);
                                foreach (KeyValuePair<string, CachedMetrics> pair in App.ObjectBitsSerializer.Read<Dictionary<string, CachedMetrics>>(inputNode, ReadFlags.None, null, null))
                                {
                                    var (filename, metrics) = pair;
                                    AbsolutePath path = Folder / filename;
                                    if (File.Exists(path))
                                    {
                                        var writeTime = File.GetLastWriteTime(path);
                                        // Timestamps must match exactly: a ship saved again after
                                        // caching has a newer write time, so its entry is skipped
                                        // here.
                                        if (writeTime == metrics.Date)
                                        {
                                            // Fails only on a duplicate key; the exception is
                                            // caught below, leaving the entries added so far in
                                            // place.
                                            if (!this._cache.TryAdd(filename, metrics))
                                            {
                                                throw new Exception("Couldn't add ship to cache.");
                                            }
                                            continue;
                                        }
                                    }
                                    // Reached for a deleted or changed file; flags a save so the
                                    // stale entry is purged from disk.
                                    this._needsSave = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any read or deserialization failure ends loading here; the cache keeps what was
                // added and is rebuilt by later lookups.
                Logger.Log(exception.ToString());
            }
        }

        void IDisposable.Dispose()
        {
            // Persists pending changes when the cache is disposed.
            this.SaveCacheFile();
        }

        public void SaveCacheFile()
        {
            if (!_needsSave)
            {
                return;
            }
            try
            {
                Dictionary<string, CachedMetrics> dictionary = new Dictionary<string, CachedMetrics>();
                foreach (KeyValuePair<string, CachedMetrics> pair in this._cache)
                {
                    var (filename, metrics) = pair;
                    AbsolutePath path = Folder / filename;
                    // Checked again so entries whose files were deleted or changed since they were
                    // cached are not written.
                    if (File.Exists(path) && (File.GetLastWriteTime(path) == metrics.Date))
                    {
                        dictionary.Add(filename, metrics);
                    }
                }
                string cachePath = GetCachePath();
                Directory.CreateDirectory(Paths.ShipsCacheFolder);
                using (FileStream output = File.OpenWrite(cachePath))
                {
                    using (BinaryWriter writer = new BinaryWriter(output))
                    {
                        // Header order must match the constructor's reads: version 2, then the
                        // rules hash, then the serialized dictionary.
                        writer.Write(2);
                        writer.Write(GameApp.Rules.RulesHash);
                        OBNode node = new OBNode();
                        App.ObjectBitsSerializer.Write(node, dictionary, WriteFlags.None, null, null);
                        node.WriteTo(writer);
                        // Reached only when serialization succeeded; after an exception the flag
                        // stays set, so a later call retries.
                        this._needsSave = false;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log(exception.ToString());
            }
        }

        public void GetShipMetrics(string filename, out int baseCost, out int totalCost, 
            out int techsCost, out int crew, out string author, out string description)
        {
            ArgumentNullException.ThrowIfNull(filename);
            AbsolutePath path = Folder / filename;
            var writeTime = File.GetLastWriteTime(path);
            CachedMetrics cachedMetrics;
            // Rebuilds when the name is absent or its stored date differs from the current write
            // time; the indexer then overwrites the stale entry.
            if (!this._cache.TryGetValue(filename, out cachedMetrics) || 
                cachedMetrics.Date != writeTime)
            {
                cachedMetrics = new CachedMetrics(path, writeTime);
                this._cache[filename] = cachedMetrics;
                this._needsSave = true;
            }
            baseCost = cachedMetrics.BaseCost;
            totalCost = cachedMetrics.TotalCost;
            techsCost = cachedMetrics.TechsCost;
            crew = cachedMetrics.Crew;
            author = cachedMetrics.Author;
            description = cachedMetrics.Description;
        }

        private string GetCachePath()
        {
            using (HashWriter writer = new HashWriter())
            {
                ((BinaryWriter)writer).Write((string)Folder);
                // Hashing the folder path gives each folder its own file in ShipsCacheFolder, so
                // caches for different folders don't collide.
                return Paths.ShipsCacheFolder / (writer.ComputeHashString() + ".cache");
            }
        }

        // Properties
        public AbsolutePath Folder { get; }

        // Nested Types
        [ReflectiveSerialization(Explicit = true)]
        private class CachedMetrics
        {
            [Serialize]
            public DateTime Date;
            [Serialize]
            public int BaseCost;
            [Serialize]
            public int TotalCost;
            [Serialize]
            public int TechsCost;
            [Serialize]
            public int Crew;
            [Serialize]
            public string Author;
            [Serialize]
            public string Description;

            // Methods
            public CachedMetrics(AbsolutePath path, DateTime date)
            {
                this.Date = date;
                // Reads the metrics from the ship file; the first output is discarded.
                Ship.LoadMetrics(path, out _, out this.BaseCost, out this.TotalCost, 
                    out this.TechsCost, out this.Crew, out this.Author, out this.Description);
            }
        }
    }
}
