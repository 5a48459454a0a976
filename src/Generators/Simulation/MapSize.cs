using Garvetix.Generators.Galaxies;
using Garvetix.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Generators.Simulation;

/// <summary>
/// One choice of galaxy size for a new game: its name and tip for the setup screens, and the
/// generator that makes its galaxy. Games store the index of their choice in the mode's list.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class MapSize
{
  [Serialize]
  public KeyString NameKey;

  [Serialize(Optional = true)]
  public KeyString? TipKey;

  [Serialize]
  [PortableHash]
  public GalaxyGenerator MapGenerator;
}
