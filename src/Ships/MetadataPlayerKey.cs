/*
 * Record struct key of two integers, compared and hashed by value.
 */
namespace Garvetix.Ships
{
    internal record struct MetadataPlayerKey(int Index, int SubIndex);
}
