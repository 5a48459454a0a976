/*
 * Saves and restores values declared as ITarget by writing a TargetType tag at "TargetType" and,
 * for non-null targets, the concrete object at "Target". Write chooses the tag from the object's
 * runtime type. Read uses the tag to pick the concrete type to read back, and returns the result
 * as ITarget. A space crew member is stored through its soul, and a node with no tag is read as a
 * bare Part.
 */
using Garvetix.Bullets;
using Garvetix.Crew;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Reflection;

namespace Garvetix.Simulation
{
    [DefaultSerializer]
    class TargetSerializer : IGenericSerializer, IGenericDeserializer
    {
        /// <summary>
        /// Members take the byte values 0 to 7 in declaration order, so None is 3 and the four
        /// later kinds follow it. Reordering or inserting members changes these values.
        /// </summary>
        private enum TargetType : byte
        {
            Ship,
            Part,
            Bullet,
            None,

            ShipRelativeTarget,
            SpaceCrew,
            SalvageJob,
            CollectNuggetTarget,
        }

        public bool CanWrite(Type type)
        {
            // The comparison is exact, so a value declared as a concrete type such as Ship is not
            // claimed here.
            return type == typeof(ITarget);
        }

        public void Write(GenericSerialWriter writer, object obj, Type type,
            ProgressTracker progressTracker = null, MemberInfo member = null)
        {
            switch (obj)
            {
                case Ship ship:
                    writer.WriteToPath("TargetType", TargetType.Ship);
                    writer.WriteToPath("Target", ship);
                    break;
                case Part part:
                    writer.WriteToPath("TargetType", TargetType.Part);
                    writer.WriteToPath("Target", part);
                    break;
                case Bullet bullet:
                    writer.WriteToPath("TargetType", TargetType.Bullet);
                    writer.WriteToPath("Target", bullet);
                    break;
                case ShipRelativeTarget target:
                    writer.WriteToPath("TargetType", TargetType.ShipRelativeTarget);
                    writer.WriteToPath("Target", target);
                    break;
                case SpaceCrew spaceCrew:
                    writer.WriteToPath("TargetType", TargetType.SpaceCrew);
                    // Only the soul is written. Read rebuilds the crew member by casting the
                    // soul's Form back to SpaceCrew.
                    writer.WriteToPath("Target", spaceCrew.Soul);
                    break;
                case SalvageJob job:
                    writer.WriteToPath("TargetType", TargetType.SalvageJob);
                    writer.WriteToPath("Target", job);
                    break;
                case CollectNuggetTarget target:
                    writer.WriteToPath("TargetType", TargetType.CollectNuggetTarget);
                    writer.WriteToPath("Target", target);
                    break;
                // Null writes the tag alone with no "Target" entry, and Read maps it back to null.
                // Type patterns never match null, so the default case below only ever sees a
                // non-null obj and can call GetType on it.
                case null:
                    writer.WriteToPath("TargetType", TargetType.None);
                    break;
                default:
                    throw new NotSupportedException($"Cannot serialize ITarget type {obj.GetType()}.");
            }
        }

        public bool CanRead(Type type)
        {
            return type == typeof(ITarget);
        }

        public object Read(GenericSerialReader reader, Type type,
            ProgressTracker progressTracker = null, MemberInfo member = null)
        {
            // A node without a "TargetType" entry is read as a Part from the node itself rather
            // than from the "Target" path.
            if (reader.HasValueAt("TargetType"))
            {
                switch (reader.ReadFromPath<TargetType>("TargetType"))
                {
                    case TargetType.Ship: return reader.ReadFromPath<Ship>("Target") as ITarget;
                    case TargetType.Part: return reader.ReadFromPath<Part>("Target") as ITarget;
                    case TargetType.Bullet: return reader.ReadFromPath<Bullet>("Target") as ITarget;
                    case TargetType.ShipRelativeTarget: return reader.ReadFromPath<ShipRelativeTarget>("Target") as ITarget;
                    // If the soul's Form is not a SpaceCrew, the as casts yield null instead of
                    // throwing.
                    case TargetType.SpaceCrew: return (reader.ReadFromPath<CrewSoul>("Target").Form as SpaceCrew) as ITarget;
                    case TargetType.SalvageJob: return reader.ReadFromPath<SalvageJob>("Target") as ITarget;
                    case TargetType.CollectNuggetTarget: return reader.ReadFromPath<CollectNuggetTarget>("Target") as ITarget;
                    case TargetType.None: return null;

                    // Reached only when the tag that was read matches none of the enum members
                    // listed above.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                // Backwards compatibility for old format.
                return reader.Read<Part>() as ITarget;
            }
        }
    }
}
