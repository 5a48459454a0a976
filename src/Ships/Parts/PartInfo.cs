/*
 * Describes where one part sits on a ship grid as a value: its rules, origin cell, quarter-turn
 * rotation and horizontal flip, with occupied rectangles derived from the rules. A placement can
 * be built from raw values, from a live part or from saved data, and can then find the matching
 * part in a parts manager, a ship or a ship's blueprint. The mirror methods reflect a placement
 * across the ship bounds along four axes, and RotateAround turns it about a cell; each returns a
 * new value and leaves the original unchanged. Serialization writes rule IDs rather than the rules
 * object, so reading needs those rules to be resolvable through GameApp.Rules.
 */
using System.Collections.Generic;
using System.Text;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts
{
    using Garvetix.Ships.Blueprints;
    /// <summary>
    /// Equality and hashing use the four stored fields, while CompareTo orders by location only, so
    /// two placements that compare as 0 can still be unequal.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    struct PartInfo : System.IComparable<PartInfo>, Halfling.Serialization.Generic.IGenericSerializable, Halfling.Serialization.Generic.IGenericContentDeserializable, System.IEquatable<PartInfo>
    {
        [Serialize]
        public PartRules Rules;
        [Serialize]
        public IntVector2 Location;
        /// <summary>
        /// Counted in quarter turns; the flippable mirror branches accept only 0 to 3 and throw for
        /// anything else.
        /// </summary>
        [Serialize]
        public int Rotation;
        [Serialize]
        public bool FlipX;


        /// <summary>
        /// The cells the rules assign for this origin and rotation, ignoring the flip; PhysicalRect
        /// also takes FlipX into account.
        /// </summary>
        public readonly IntRect Rect => Rules.GetRect(Location, Rotation);
        public readonly IntRect PhysicalRect => Rules.GetPhysicalRect(Location, Rotation, FlipX);
        /// <summary>
        /// Converts the integer rectangle to a floating-point one, so the center can fall halfway
        /// between cells.
        /// </summary>
        public readonly Vector2 LocalCenter => ((Halfling.Geometry.Rect)Rect).Center;

        public PartInfo(PartRules rules, IntVector2 loc, int rot, bool flipX)
        {
            // A placement without rules would fail in every derived property, so it is rejected
            // here.
            if (rules is null)
                throw new System.ArgumentNullException(nameof(rules));
            Rules = rules;
            Location = loc;
            Rotation = rot;
            FlipX = flipX;
        }
        /// <summary>
        /// Copies the placement of an existing part, dropping any other state the part holds.
        /// </summary>
        public PartInfo(CommonBasePart part)
        {
            if (part is null)
                throw new System.ArgumentNullException(nameof(part));
            Rules = part.Rules;
            Location = part.Location;
            Rotation = part.Rotation;
            FlipX = part.FlipX;
        }
        /// <summary>
        /// The placement that saved data names, with its rules looked up in the ship's rules.
        /// </summary>
        public PartInfo(PartSaveData psd, ShipRules shipRules)
            : this(shipRules.PartsByID[psd.ID], psd.Location, psd.Rotation, psd.FlipX)
        {
        }
        /// <summary>
        /// Orders by X and then Y, for example (1,5) before (2,0); rules, rotation and flip play no
        /// part in the order.
        /// </summary>
        public readonly int CompareTo(PartInfo other)
        {
            var cmp = Location.X.CompareTo(other.Location.X);
            if (cmp == 0) return Location.Y.CompareTo(other.Location.Y);
            else return cmp;
        }
        /// <summary>
        /// With ignoreRotationAndFlip the part is found by its rules and the rectangle it covers,
        /// so a part with the same footprint but a different rotation or flip still matches;
        /// otherwise location, rotation and flip must all agree.
        /// </summary>
        public readonly TPart GetPart<TPart>(CommonBasePartsManager<TPart> parts, bool ignoreRotationAndFlip = false) where TPart : CommonBasePart
        {
            if (ignoreRotationAndFlip)
                return parts.GetExactPart(Rules, Rect, PartRectType.Normal);
            else
                return parts.GetExactPart(Rules, Location, Rotation, FlipX, PartRectType.Normal);
        }
        /// <summary>
        /// Same lookup as the generic overload, in the ship's live parts.
        /// </summary>
        public readonly Part GetPart(Ship ship, bool ignoreRotationAndFlip = false)
        {
            if (ignoreRotationAndFlip)
                return ship.Parts.GetExactPart(Rules, Rect, PartRectType.Normal);
            else
                return ship.Parts.GetExactPart(Rules, Location, Rotation, FlipX, PartRectType.Normal);
        }
        /// <summary>
        /// Same lookup, in the ship's blueprint parts rather than its live parts.
        /// </summary>
        public readonly BlueprintPart GetBlueprintPart(Ship ship, bool ignoreRotationAndFlip = false)
        {
            if (ignoreRotationAndFlip)
                return ship.BlueprintParts.GetExactPart(Rules, Rect, PartRectType.Normal);
            else
                return ship.BlueprintParts.GetExactPart(Rules, Location, Rotation, FlipX, PartRectType.Normal);
        }
        public readonly PartInfo MirrorX(Halfling.Range<int> shipBounds)
        {
            // The new left edge reflects the old right edge across the bounds, so the width is
            // subtracted; with bounds 0 to 10, X 2 and width 3 this gives 0 + (10 - 2) - 3 = 5.
            var result = new PartInfo
            {
                Rules = Rules, // since part rules do not vary upon a mirror, we can simply assign the rules
                Location = new IntVector2
                {
                    X = shipBounds.Min + (shipBounds.Max - Location.X) - Rules.GetSize(Rotation).X,
                    Y = Location.Y,
                }
            };
            // A flippable part mirrors by toggling its flip and swapping rotations 1 and 3, which
            // keeps its facing consistent with the reflection.
            if (Rules.IsFlippable)
            {
                result.FlipX = !FlipX;
                result.Rotation = Rotation switch
                {
                    0 => 0,
                    1 => 3,
                    2 => 2,
                    3 => 1,
                    _ => throw new System.InvalidOperationException("Rotation must be in the range [0, 3]."),
                };

            }
            else
            {
                // Parts that cannot flip instead take their mirrored rotation from the rules' own
                // table, and a non-rotatable part stays at 0; either way FlipX is cleared.
                result.Rotation = Rules.IsRotateable ? Rules.FlipHRotate[Rotation] : 0;
                result.FlipX = false;
            }

            return result;
        }
        public readonly PartInfo MirrorY(Halfling.Range<int> shipBounds)
        {
            // Only Y is reflected, using the height of the part at its current rotation.
            var result = new PartInfo
            {
                Rules = Rules, // since part rules do not vary upon a mirror, we can simply assign the rules
                Location = new IntVector2
                {
                    X = Location.X,
                    Y = shipBounds.Min + (shipBounds.Max - Location.Y) - Rules.GetSize(Rotation).Y,
                }
            };
            // Vertical reflection of a flippable part swaps rotations 0 and 2 and keeps 1 and 3,
            // on top of toggling the flip.
            if (Rules.IsFlippable)
            {
                result.FlipX = !FlipX;
                result.Rotation = Rotation switch
                {
                    0 => 2,
                    1 => 1,
                    2 => 0,
                    3 => 3,
                    _ => throw new System.InvalidOperationException("Rotation must be in the range [0, 3]."),
                };
            }
            else
            {
                result.Rotation = Rules.IsRotateable ? Rules.FlipVRotate[Rotation] : 0;
                result.FlipX = false;
            }

            return result;
        }
        public readonly PartInfo MirrorNESW(Halfling.Range<int> shipBounds)
        {
            var result = new PartInfo
            {
                Rules = Rules, // since part rules do not vary upon a mirror, we can simply assign the rules
            };
            // The new X uses the old Y extent and the new Y uses the old X extent, because this
            // reflection swaps the axes.
            var size = Rules.GetSize(Rotation);
            result.Location.X = shipBounds.Min + (shipBounds.Max - Location.Y) - size.Y;
            result.Location.Y = shipBounds.Min + (shipBounds.Max - Location.X) - size.X;
            if (Rules.IsFlippable)
            {
                result.FlipX = !FlipX;
                result.Rotation = Rotation switch
                {
                    0 => 1,
                    1 => 0,
                    2 => 3,
                    3 => 2,
                    _ => throw new System.InvalidOperationException("Rotation must be in the range [0, 3]."),
                };
            }
            else
            {
                // A non-flippable part advances one quarter turn before the vertical-flip table is
                // applied, so the swapped axes are matched by the table.
                result.Rotation = Rules.IsRotateable ? Rules.FlipVRotate[Halfling.Mathx.Wrap(Rotation + 1, 4)] : 0;
                result.FlipX = false;
            }

            return result;
        }
        public readonly PartInfo MirrorNWSE(Halfling.Range<int> shipBounds)
        {
            var result = new PartInfo
            {
                Rules = Rules, // since part rules do not vary upon a mirror, we can simply assign the rules
                Location = new IntVector2
                {
                    X = Location.Y - shipBounds.Min - shipBounds.Max,
                    Y = shipBounds.Max + Location.X + shipBounds.Min,
                }
            };
            // Flippable parts map rotation r to 3 - r here.
            if (Rules.IsFlippable)
            {
                result.FlipX = !FlipX;
                result.Rotation = (Rotation) switch
                {
                    0 => 3,
                    1 => 2,
                    2 => 1,
                    3 => 0,
                    _ => throw new System.InvalidOperationException("Rotation must be in the range [0, 3]."),
                };
            }
            else
            {
                // As in MirrorNESW, the rotation advances one quarter turn before the
                // horizontal-flip table is applied.
                result.Rotation = Rules.IsRotateable ? Rules.FlipHRotate[Halfling.Mathx.Wrap(Rotation + 1, 4)] : 0;
                result.FlipX = false;
            }

            return result;
        }

        /// <summary>
        /// The same part turned by quarter turns about a cell of the ship: its cells land where the
        /// turn takes them, and a part that can rotate turns with them.
        /// </summary>
        public readonly PartInfo RotateAround(IntVector2 center, int rotations)
        {
            // Only two corner cells are turned: the top-left cell and the last cell inside the
            // rectangle (Right - 1, Bottom - 1). Their component-wise minimum becomes the new
            // origin, since after the turn either corner can be the top-left one.
            var rect = Rect;
            var a = rect.TopLeft.Rotate90Around(center, rotations);
            var b = new IntVector2(rect.Right - 1, rect.Bottom - 1).Rotate90Around(center, rotations);
            // A part that cannot rotate keeps its rotation; only its position moves.
            var rot = Rules.IsRotateable ? Halfling.Mathx.Wrap(Rotation + rotations, 4) : Rotation;
            return new PartInfo(Rules, IntVector2.Min(a, b), rot, FlipX);
        }

        /// <summary>
        /// Yields the parts this one is built on. UnderlyingPart takes precedence and gives a
        /// single part at the same origin, while UnderlyingPartPerTile gives one part for each
        /// physical cell, so a 2 by 3 footprint yields six. If neither is set, nothing is yielded.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PartInfo> GetUnderlyingConstructions()
        {
            if (Rules.UnderlyingPart != default)
            {
                var rules = Rules.ShipRules.PartsByID[Rules.UnderlyingPart];
                // The rotation and flip are carried over only where the underlying rules allow
                // them; otherwise rotation 0 and no flip are used.
                var rot = rules.IsRotateable ? Rotation : 0;
                var flip = rules.IsFlippable && FlipX;

                yield return new PartInfo(rules, Location, rot, flip);
            }
            else if (Rules.UnderlyingPartPerTile != default)
            {
                var rules = Rules.ShipRules.PartsByID[Rules.UnderlyingPartPerTile];
                var rot = rules.IsRotateable ? Rotation : 0;
                var flip = rules.IsFlippable && FlipX;

                foreach (var loc in PhysicalRect)
                {
                    yield return new PartInfo(rules, loc, rot, flip);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static implicit operator PartInfo(CommonBasePart part) => new PartInfo(part.Rules, part.Location, part.Rotation, part.FlipX);
        /// <summary>
        /// A null part converts to a null placement, and any other part is copied as the
        /// non-nullable conversion does.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(part))]
        public static implicit operator PartInfo?(CommonBasePart? part) => part is null ? null : new PartInfo(part.Rules, part.Location, part.Rotation, part.FlipX);

        readonly void Halfling.Serialization.Generic.IGenericSerializable.WriteTo(Halfling.Serialization.Generic.GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            // Stores IDs rather than the rules object, under the keys Part writes.
            writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
            // The part ID is written after the ship rules ID because reading resolves it within
            // those ship rules.
            writer.WriteToPath("RulesID", Rules.ID);
            writer.WriteToPath("Location", Location);
            writer.WriteToPath("Rotation", Rotation);
            writer.WriteToPath("FlipX", FlipX);
        }

        void Halfling.Serialization.Generic.IGenericContentDeserializable.ReadContentFrom(Halfling.Serialization.Generic.GenericSerialReader reader, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            // The ship rules are resolved first, and the part rules are then looked up inside them
            // by ID.
            ShipRules shipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<Garvetix.Data.ID<ShipRules>>("ShipRulesID"));
            Rules = shipRules.PartsByID[reader.ReadFromPath<Garvetix.Data.ID<PartRules>>("RulesID")];
            Location = reader.ReadFromPath<IntVector2>("Location");
            // Rotation and FlipX may be absent, and then they read as 0 and false; the two IDs and
            // Location have no fallback.
            Rotation = reader.ReadOptionalFromPath("Rotation", 0);
            FlipX = reader.ReadOptionalFromPath("FlipX", false);
        }

        /// <summary>
        /// Produces the same "PartInfo { Rules = ..., ... }" shape as a record's printout,
        /// including the derived rectangles and center.
        /// </summary>
        public override readonly string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("PartInfo");
            stringBuilder.Append(" { ");
            // PrintMembers always returns true, so a space always separates the last member from
            // the closing brace.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        private readonly bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Rules = ");
            builder.Append(Rules);
            builder.Append(", Location = ");
            builder.Append(Location.ToString());
            builder.Append(", Rotation = ");
            builder.Append(Rotation.ToString());
            builder.Append(", FlipX = ");
            builder.Append(FlipX.ToString());
            builder.Append(", Rect = ");
            builder.Append(Rect.ToString());
            builder.Append(", PhysicalRect = ");
            builder.Append(PhysicalRect.ToString());
            builder.Append(", LocalCenter = ");
            builder.Append(LocalCenter.ToString());

            return true;
        }

        public static bool operator !=(PartInfo left, PartInfo right) => !(left == right);
        public static bool operator ==(PartInfo left, PartInfo right) => left.Equals(right);
        /// <summary>
        /// Mixes the same four fields that Equals compares, so equal values hash alike. The
        /// arithmetic wraps on overflow, since C# integer arithmetic is unchecked by default.
        /// </summary>
        public override readonly int GetHashCode()
            => ((EqualityComparer<PartRules>.Default.GetHashCode(Rules) * -1521134295
            + EqualityComparer<IntVector2>.Default.GetHashCode(Location)) * -1521134295
            + EqualityComparer<int>.Default.GetHashCode(Rotation)) * -1521134295
            + EqualityComparer<bool>.Default.GetHashCode(FlipX);
        public override readonly bool Equals(object obj) => obj is PartInfo info && Equals(info);

        public readonly bool Equals(PartInfo other)
            => EqualityComparer<PartRules>.Default.Equals(Rules, other.Rules) 
            && EqualityComparer<IntVector2>.Default.Equals(Location, other.Location) 
            && EqualityComparer<int>.Default.Equals(Rotation, other.Rotation) 
            && EqualityComparer<bool>.Default.Equals(FlipX, other.FlipX);
    }
}
