/*
 * Wraps the absolute path of a ship file that must exist when the wrapper is built, and loads
 * ships from that file. The ship name comes from the file name through Ship.GetNameFromFilename.
 * Every load method hands off to Ship.Load, and the async versions run the same call through
 * Task.Run. Instances sort by ship name, and their portable hash depends only on the file's name
 * and length.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Game;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	internal class ShipFile : IComparable<ShipFile>, IPortableHashable
	{
		[Serialize(Alias = "")]
		public AbsolutePath FilePath { get; private set; }

		public string ShipName
		{
			get
			{
				// This throws when no name can be derived, so CompareTo can throw for either file
				// as well.
				string nameFromFilename = Ship.GetNameFromFilename(FilePath);
				if (nameFromFilename == null)
				{
					throw new Exception("Unable to determine ship name from file path: " + FilePath);
				}
				return nameFromFilename;
			}
		}

		public ShipFile(AbsolutePath filePath)
		{
			if (filePath == null)
			{
				throw new ArgumentNullException("filePath");
			}
			// Existence is checked only here, so the file can still disappear before a later load.
			if (!File.Exists(filePath))
			{
				throw new ArgumentException($"Ship file '{filePath}' does not exist.");
			}
			FilePath = filePath;
		}

		/// <summary>
		/// The conversion runs the constructor, so a null or missing path throws at the point of
		/// conversion.
		/// </summary>
		public static implicit operator ShipFile(AbsolutePath filePath) => new ShipFile(filePath);

		public Ship LoadShipBlueprints(ObjectID id = default(ObjectID))
		{
			// Options are fixed: player 0, blueprints only, no centring, crew spawned, not
			// initialized to max, not player-built, no seed.
			Ship obj = Ship.Load(FilePath, 0, blueprintsOnly: true, centerOnZero: false, spawnWithCrew: true, initializeToMax: false, builtByPlayer: false, null, id);
			obj.UpdateBlueprintValidity();
			return obj;
		}

		public Task<Ship> LoadShipBlueprintsAsync(ObjectID id = default(ObjectID))
		{
			// This runs on the thread pool, and any load exception surfaces when the task is
			// awaited.
			return Task.Run(() => LoadShipBlueprints(id));
		}

		public Ship LoadFullShip(int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
		{
			return Ship.Load(FilePath, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
		}

		public Task<Ship> LoadFullShipAsync(int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
		{
			return Task.Run(() => Ship.Load(FilePath, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id));
		}

		public int CompareTo(ShipFile other)
		{
			if (other == null)
			{
				// A null file sorts before every real file.
				return 1;
			}
			return string.Compare(ShipName, other.ShipName, StringComparison.CurrentCulture);
		}

		int IPortableHashable.GetPortableHash(PortableHasher hasher, System.Reflection.MemberInfo member)
		{
			FileInfo fileInfo = new FileInfo(FilePath);
			// Only the file name and byte length are hashed, combined with the 17/23 scheme.
			// Same-named files of equal size in different folders, or with different contents,
			// therefore hash alike.
			int hash = 17;
			hash = hash * 23 + hasher.GetPortableHash(fileInfo.Name);
			return hash * 23 + hasher.GetPortableHash(fileInfo.Length);
		}
	}
}
