/*
 * Describes one sprite on a ship: the image files for one frame or an animation, optional matching
 * normal-map files, placement, colour, UV mirroring and rotation, and animation timing.
 * ReadContentFrom fills it from an object-text group node, accepting either a single-file or a
 * multi-file key and defaulting any missing value, while WriteTo emits the same keys so a written
 * sprite reads back unchanged in the fields both handle. At draw time GetAnimationStartTime
 * chooses when the frame sequence starts, and MakeWithUVRotation derives a copy with extra UV
 * rotation. The static RotateQuadUVsAndTangents overloads mirror and then quarter-turn the UVs and
 * tangents of three kinds of four-vertex quad.
 */
using System;
using System.Text;
using Halfling;
using Halfling.IO;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using Halfling.ObjectText;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Rendering
{
    [ReflectiveSerialization(Explicit = true)]
    internal class AtlasSprite : IObjectTextSerializable, IObjectTextContentDeserializable
    {
        /// <summary>
        /// One path per animation frame, so its length is the frame count; a single-frame sprite
        /// holds a one-element array.
        /// </summary>
        public FilePath[] Files { get; set; }
        /// <summary>
        /// Optional normal-map paths; ReadContentFrom rejects a set whose length differs from the
        /// number of frame files.
        /// </summary>
        public FilePath[] NormalsFiles { get; set; }

        /// <summary>
        /// A null Files array counts as zero frames rather than throwing, which keeps
        /// AnimationDuration and GetCombinedPaths usable on an empty sprite.
        /// </summary>
        public int FrameCount
        {
            get { return Files?.Length ?? 0; }
        }

        public Vector2 Size { get; set; }

        /// <summary>
        /// The offset from the middle of the ship where this
        /// sprite is located.
        /// </summary>
        public Vector2 Offset { get; set; }

        /// <summary>
        /// The z depth of the sprite. Used in ordering sprites in overlap
        /// situations.
        /// </summary>
        public float Z { get; set; }
        /// <summary>
        /// ReadContentFrom defaults this to White when frame files exist and to TransparentWhite
        /// when there are none.
        /// </summary>
        public Color VertexColor { get; set; }

        public int UVRotation { get; set; }

        public bool MirrorU { get; set; }
        public bool MirrorV { get; set; }

        /// <summary>
        /// Time spent on each frame; ReadContentFrom sets it to 1 when the key is absent.
        /// </summary>
        public Time AnimationInterval { get; set; }
        /// <summary>
        /// Length of one pass through all frames, for example an interval of 0.1 with 8 frames
        /// gives 0.8; with no files it is 0.
        /// </summary>
        public Time AnimationDuration { get { return (Time)((float)AnimationInterval * FrameCount); } }
        public AnimStartTimeMode AnimationStartTime { get; set; }
        public bool ClampAnimation { get; set; }

        public Angle RotSpeed { get; set; }

        public Rect UVRect { get; set; }
        public int SubLayerIndex { get; set; }
        public Vector2 UVOffsetPerFrame { get; set; }
        /// <summary>
        /// Starts at 1 because ReadContentFrom never sets it, so a loaded sprite keeps this value.
        /// </summary>
        public int FramesPerRow { get; set; } = 1;


        public AtlasSprite()
        {
        }

        /// <summary>
        /// Copies every argument straight into the matching property; only rotSpeed is converted,
        /// from a plain float to Angle.
        /// </summary>
        public AtlasSprite(Halfling.IO.FilePath[] files, Halfling.IO.FilePath[] normalsFiles, Vector2 size, Vector2 offset, float z, Color vertexColor,
            Rect uvRect, int subLayerIndex, Vector2 uvOffsetPerFrame, int framesPerRow, int uvRot, bool mirrorU, bool mirrorV, Time animationInterval,
            bool clampAnimation, float rotSpeed)
        {
            Files = files;
            NormalsFiles = normalsFiles;
            Size = size;
            Offset = offset;
            Z = z;
            VertexColor = vertexColor;
            UVRect = uvRect;
            SubLayerIndex = subLayerIndex;
            UVOffsetPerFrame = uvOffsetPerFrame;
            FramesPerRow = framesPerRow;
            UVRotation = uvRot;
            MirrorU = mirrorU;
            MirrorV = mirrorV;
            AnimationInterval = animationInterval;
            ClampAnimation = clampAnimation;
            RotSpeed = (Angle)rotSpeed;
        }
        /// <summary>
        /// Returns the time the animation is treated as having started, so a caller can subtract it
        /// from the current time to find the frame; a null clock counts as time 0 for the two
        /// clock-based modes.
        /// </summary>
        public Time GetAnimationStartTime(Clock gameClock)
        {
            switch(AnimationStartTime)
            {
                case AnimStartTimeMode.Zero:
                    return (Time)0f;
                case AnimStartTimeMode.MinValue:
                    return (Time)(-10000f);
                case AnimStartTimeMode.WhenSpawned:
                    return (gameClock?.Time ?? (Time)0f);
                // Backdates the start by a random amount up to one full pass, so sprites spawned
                // together are out of step; with the clock at 5 and a duration of 0.8, the start
                // lands between 4.2 and 5.
                case AnimStartTimeMode.Random:
                    return (gameClock?.Time ?? (Time)0f) - (Time)App.Rand.Single(0f, (float)AnimationDuration);
            }
            // Reached only for an enum value not listed above; Default needs no case because it
            // shares WhenSpawned's value.
            throw new NotSupportedException($"Unknown AnimationStartTime '{AnimationStartTime}'.");
        }

        /// <summary>
        /// Builds a copy through the full constructor, adding uvRot to the current UVRotation
        /// instead of replacing it, so two calls with 1 give a total of 2; the result is not
        /// reduced into the range 0 to 3.
        /// </summary>
        public AtlasSprite MakeWithUVRotation(int uvRot)
        {
            return new AtlasSprite(Files, NormalsFiles, Size, Offset, Z, VertexColor, UVRect, SubLayerIndex, UVOffsetPerFrame, FramesPerRow, UVRotation + uvRot, MirrorU, MirrorV,
                AnimationInterval, ClampAnimation, (float)RotSpeed);
        }

        /// <summary>
        /// Builds one string that identifies the whole file set, with each path followed by ';' and
        /// the normals, if any, after a '::' separator; two frames and two normals give
        /// "f1;f2;::n1;n2;".
        /// </summary>
        public string GetCombinedPaths()
        {
            StringBuilder sb = new StringBuilder();
            // Loops to FrameCount rather than Files.Length, so a null Files array adds nothing.
            for(int i = 0; i < FrameCount; i++)
            {
                // Each path is passed through AbsolutePath before it becomes text, so the same
                // file yields the same text however it was written.
                sb.Append((string)(FilePath)new AbsolutePath(new FilePath[] { Files[i] }) + ";");
            }
            // Without normals the string has no '::' part at all, which keeps it distinct from a
            // set whose normals array is empty and so ends in '::'.
            if(NormalsFiles != null)
            {
                sb.Append("::");
                for(int i = 0; i < NormalsFiles.Length; i++)
                {
                    sb.Append((string)(FilePath)new AbsolutePath(new FilePath[] { NormalsFiles[i] }) + ";");
                }
            }
            return sb.ToString();
        }

        #region IObjectTextContentDeserializable
        /// <summary>
        /// Accepts only a group node and sets every property it handles, using a fixed default when
        /// a key is absent, so reading into a reused instance does not carry old values forward for
        /// those keys.
        /// </summary>
        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            var sourceSection = source as OTGroupNode;
            if (sourceSection == null) { throw new DeserializeException($"Unable to deserialize a {nameof(AtlasSprite)} from non-Group node at path \"{source.PathWithFile}\"."); }

            // "File" takes precedence over "AnimationFiles" when both are present; when neither
            // is, Files keeps its current value, which is null on a new instance.
            if(sourceSection.Contains("File"))
            {
                Files = new[] { s.Read<FilePath>(sourceSection["File"]) };
            }
            else if(sourceSection.Contains("AnimationFiles"))
            {
                Files = s.Read<FilePath[]>(sourceSection["AnimationFiles"]);
            }

            // Normals follow the same rule: the single-file key wins, and with neither key
            // NormalsFiles is left as it was.
            if (sourceSection.Contains("NormalsFile"))
            {
                NormalsFiles = new[] { s.Read<FilePath>(sourceSection["NormalsFile"]) };
            }
            else if (sourceSection.Contains("NormalsAnimationFiles"))
            {
                NormalsFiles = s.Read<FilePath[]>(sourceSection["NormalsAnimationFiles"]);
            }
            // Runs after both file sets are read, so the comparison uses the final frame count;
            // normals given without any frame files fail here unless the normals array is empty.
            if(NormalsFiles != null && NormalsFiles.Length != FrameCount)
            {
                throw new DeserializeException("Number of normals files must exactly match the number of sprite files.");
            }

            if(sourceSection.Contains("Size"))
            {
                Size = s.ReadFromPath<Vector2>(sourceSection, "Size");
            }
            else
            {
                // A sprite with files gets unit size by default, and one without files gets zero
                // size.
                Size = Files != null ? Vector2.One : Vector2.Zero;
            }

            if(sourceSection.Contains("Offset"))
            {
                Offset = s.ReadFromPath<Vector2>(sourceSection, "Offset");
            }
            else
            {
                Offset = Vector2.Zero;
            }

            if(sourceSection.Contains("Z"))
            {
                Z = s.ReadFromPath<float>(sourceSection, "Z");
            }
            else
            {
                Z = 0f;
            }

            if(sourceSection.Contains("VertexColor"))
            {
                VertexColor = s.Read<Color>(sourceSection[nameof(VertexColor)]);
            }
            else
            {
                // Without files, the default colour is fully transparent, so an empty sprite
                // contributes nothing visible.
                VertexColor = Files != null ? Color.White : Color.TransparentWhite;
            }

            if(sourceSection.Contains("UVRotation"))
            {
                UVRotation = s.Read<int>(sourceSection[nameof(UVRotation)]);
            }
            else
            {
                UVRotation = 0;
            }

            if(sourceSection.Contains("MirrorU"))
            {
                MirrorU = s.Read<bool>(sourceSection[nameof(MirrorU)]);
            }
            else
            {
                MirrorU = false;
            }

            if(sourceSection.Contains("MirrorV"))
            {
                MirrorV = s.Read<bool>(sourceSection[nameof(MirrorV)]);
            }
            else
            {
                MirrorV = false;
            }

            if(sourceSection.Contains("AnimationInterval"))
            {
                AnimationInterval = s.Read<Time>(sourceSection[nameof(AnimationInterval)]);
            }
            else
            {
                // One time unit per frame when no interval is given.
                AnimationInterval = (Time)1f;
            }

            if(sourceSection.Contains("AnimationStartTime"))
            {
                AnimationStartTime = s.Read<AnimStartTimeMode>(sourceSection[nameof(AnimationStartTime)]);
            }
            else
            {
                // Newly read sprites start their animation when spawned unless the data says
                // otherwise.
                AnimationStartTime = AnimStartTimeMode.WhenSpawned;
            }

            if(sourceSection.Contains("ClampAnimation"))
            {
                ClampAnimation = s.Read<bool>(sourceSection[nameof(ClampAnimation)]);
            }
            else
            {
                ClampAnimation = false;
            }

            if(sourceSection.Contains("RotSpeed"))
            {
                RotSpeed = s.Read<Angle>(sourceSection[nameof(RotSpeed)]);
            }
            else
            {
                // The last property read; UVRect, SubLayerIndex, UVOffsetPerFrame and FramesPerRow
                // are neither read here nor written by WriteTo.
                RotSpeed = (Angle)0f;
            }
        }
        #endregion

        #region IObjectTextSerializable
        /// <summary>
        /// Writes the keys that ReadContentFrom reads: one frame as "File", more as
        /// "AnimationFiles", and the normals the same way.
        /// </summary>
        void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // A destination that is not already a group node is handed to OTGroupNode.Replace to
            // obtain a group to write into.
            var destSection = dest as OTGroupNode ?? OTGroupNode.Replace(dest);

            // An empty but non-null Files array has a FrameCount of 0, so it goes through the else
            // branch and is written as an empty "AnimationFiles" list; a null array writes no file
            // key.
            if(FrameCount == 1)
            {
                s.WriteToPath(destSection, "File", Files[0]);
            }
            else if(Files != null)
            {
                s.WriteToPath(destSection, "AnimationFiles", Files);
            }

            // An empty normals array is written as "NormalsAnimationFiles", so on reading it stays
            // an empty array and passes the count check only when there are also zero frames.
            if(NormalsFiles != null && NormalsFiles.Length == 1)
            {
                s.WriteToPath(destSection, "NormalsFile", NormalsFiles[0]);
            }
            else if(NormalsFiles != null)
            {
                s.WriteToPath(destSection, "NormalsAnimationFiles", NormalsFiles);
            }

            // These values are written unconditionally, so reading the output back never falls to
            // the defaults in ReadContentFrom.
            s.WriteToPath(destSection, nameof(Size), Size);
            s.WriteToPath(destSection, nameof(Offset), Offset);
            s.WriteToPath(destSection, nameof(Z), Z);
            s.WriteToPath(destSection, nameof(VertexColor), VertexColor);
            s.WriteToPath(destSection, nameof(UVRotation), UVRotation);
            s.WriteToPath(destSection, nameof(MirrorU), MirrorU);
            s.WriteToPath(destSection, nameof(MirrorV), MirrorV);
            s.WriteToPath(destSection, nameof(AnimationInterval), AnimationInterval);
            s.WriteToPath(destSection, nameof(AnimationStartTime), AnimationStartTime);
            s.WriteToPath(destSection, nameof(ClampAnimation), ClampAnimation);
            s.WriteToPath(destSection, nameof(RotSpeed), RotSpeed);
        }
        #endregion

        /// <summary>
        /// Controls what GetAnimationStartTime returns; the underlying values follow declaration
        /// order from Zero = 0.
        /// </summary>
        public enum AnimStartTimeMode
        {
            Zero, MinValue, WhenSpawned,
            Random,

            /// <summary>
            /// An alias with WhenSpawned's value, not a separate mode, so it is handled by
            /// WhenSpawned's case and serialises like it.
            /// </summary>
            Default = WhenSpawned,
        }

        /// <summary>
        /// Mirroring is applied before rotation, so a mirrored and rotated quad is first flipped in
        /// texture space and then turned; doing the steps in the other order would give a different
        /// result.
        /// </summary>
        public static void RotateQuadUVsAndTangents(ref AtlasQuad quad, bool uMirror, bool vMirror, int rot)
        {
            // A U mirror swaps the UVs of V1 with V2 and V3 with V4, and negates each tangent's Z
            // so the flipped texture direction stays consistent for normal mapping.
            if(uMirror)
            {
                Util.Swap(ref quad.V1.AnimTextureUV, ref quad.V2.AnimTextureUV);
                Util.Swap(ref quad.V3.AnimTextureUV, ref quad.V4.AnimTextureUV);
                quad.V1.Tangent.Z = -quad.V1.Tangent.Z;
                quad.V2.Tangent.Z = -quad.V2.Tangent.Z;
                quad.V3.Tangent.Z = -quad.V3.Tangent.Z;
                quad.V4.Tangent.Z = -quad.V4.Tangent.Z;
            }
            // A V mirror swaps V1 with V3 and V2 with V4, and negates the tangents' W component in
            // the same way.
            if(vMirror)
            {
                Util.Swap(ref quad.V1.AnimTextureUV, ref quad.V3.AnimTextureUV);
                Util.Swap(ref quad.V2.AnimTextureUV, ref quad.V4.AnimTextureUV);
                quad.V1.Tangent.W = -quad.V1.Tangent.W;
                quad.V2.Tangent.W = -quad.V2.Tangent.W;
                quad.V3.Tangent.W = -quad.V3.Tangent.W;
                quad.V4.Tangent.W = -quad.V4.Tangent.W;
            }

            switch(rot)
            {
                // Only 1, 2 and 3 rotate; 0, negative values and anything above 3 leave the quad
                // as mirroring left it.
                default: return;
                // One quarter turn moves the UVs round a cycle (V1 gets V3's, V3 gets V4's, V4
                // gets V2's, V2 gets V1's), and each tangent's XY turns by the same step: (x, y)
                // becomes (-y, x), so (1, 0) becomes (0, 1).
                case 1:
                    // tmp is declared in this section but is in scope for the whole switch, so the
                    // later cases reuse it and assign it before reading it.
                    Vector2 tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(-quad.V1.Tangent.Y, quad.V1.Tangent.X);
                    quad.V2.Tangent.XY = new Vector2(-quad.V2.Tangent.Y, quad.V2.Tangent.X);
                    quad.V3.Tangent.XY = new Vector2(-quad.V3.Tangent.Y, quad.V3.Tangent.X);
                    quad.V4.Tangent.XY = new Vector2(-quad.V4.Tangent.Y, quad.V4.Tangent.X);
                    break;
                // A half turn swaps the diagonal pairs V1 with V4 and V2 with V3 and negates the
                // tangent XY, so (1, 0) becomes (-1, 0).
                case 2:
                    tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = tmp;
                    tmp = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(-quad.V1.Tangent.X, -quad.V1.Tangent.Y);
                    quad.V2.Tangent.XY = new Vector2(-quad.V2.Tangent.X, -quad.V2.Tangent.Y);
                    quad.V3.Tangent.XY = new Vector2(-quad.V3.Tangent.X, -quad.V3.Tangent.Y);
                    quad.V4.Tangent.XY = new Vector2(-quad.V4.Tangent.X, -quad.V4.Tangent.Y);
                    break;
                // Three quarter turns run the cycle of case 1 backwards and turn the tangents the
                // other way: (x, y) becomes (y, -x), so (1, 0) becomes (0, -1), which undoes case
                // 1.
                case 3:
                    tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(quad.V1.Tangent.Y, -quad.V1.Tangent.X);
                    quad.V2.Tangent.XY = new Vector2(quad.V2.Tangent.Y, -quad.V2.Tangent.X);
                    quad.V3.Tangent.XY = new Vector2(quad.V3.Tangent.Y, -quad.V3.Tangent.X);
                    quad.V4.Tangent.XY = new Vector2(quad.V4.Tangent.Y, -quad.V4.Tangent.X);
                    break;
            }
        }

        /// <summary>
        /// Performs the same steps as the AtlasQuad overload, with the same vertex swaps, tangent
        /// sign flips and accepted rotation values, on a CrewQuadStatic.
        /// </summary>
        public static void RotateQuadUVsAndTangents(ref CrewQuadStatic quad, bool uMirror, bool vMirror, int rot)
        {
            if(uMirror)
            {
                Util.Swap(ref quad.V1.AnimTextureUV, ref quad.V2.AnimTextureUV);
                Util.Swap(ref quad.V3.AnimTextureUV, ref quad.V4.AnimTextureUV);
                quad.V1.Tangent.Z = -quad.V1.Tangent.Z;
                quad.V2.Tangent.Z = -quad.V2.Tangent.Z;
                quad.V3.Tangent.Z = -quad.V3.Tangent.Z;
                quad.V4.Tangent.Z = -quad.V4.Tangent.Z;
            }
            if(vMirror)
            {
                Util.Swap(ref quad.V1.AnimTextureUV, ref quad.V3.AnimTextureUV);
                Util.Swap(ref quad.V2.AnimTextureUV, ref quad.V4.AnimTextureUV);
                quad.V1.Tangent.W = -quad.V1.Tangent.W;
                quad.V2.Tangent.W = -quad.V2.Tangent.W;
                quad.V3.Tangent.W = -quad.V3.Tangent.W;
                quad.V4.Tangent.W = -quad.V4.Tangent.W;
            }

            switch(rot)
            {
                default: return;
                case 1:
                    Vector2 tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(-quad.V1.Tangent.Y, quad.V1.Tangent.X);
                    quad.V2.Tangent.XY = new Vector2(-quad.V2.Tangent.Y, quad.V2.Tangent.X);
                    quad.V3.Tangent.XY = new Vector2(-quad.V3.Tangent.Y, quad.V3.Tangent.X);
                    quad.V4.Tangent.XY = new Vector2(-quad.V4.Tangent.Y, quad.V4.Tangent.X);
                    break;
                case 2:
                    tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = tmp;
                    tmp = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(-quad.V1.Tangent.X, -quad.V1.Tangent.Y);
                    quad.V2.Tangent.XY = new Vector2(-quad.V2.Tangent.X, -quad.V2.Tangent.Y);
                    quad.V3.Tangent.XY = new Vector2(-quad.V3.Tangent.X, -quad.V3.Tangent.Y);
                    quad.V4.Tangent.XY = new Vector2(-quad.V4.Tangent.X, -quad.V4.Tangent.Y);
                    break;
                case 3:
                    tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(quad.V1.Tangent.Y, -quad.V1.Tangent.X);
                    quad.V2.Tangent.XY = new Vector2(quad.V2.Tangent.Y, -quad.V2.Tangent.X);
                    quad.V3.Tangent.XY = new Vector2(quad.V3.Tangent.Y, -quad.V3.Tangent.X);
                    quad.V4.Tangent.XY = new Vector2(quad.V4.Tangent.Y, -quad.V4.Tangent.X);
                    break;
            }
        }

        /// <summary>
        /// Performs the same steps again for a CrewQuadCombined; the quad is passed by ref, so it
        /// is changed in place and nothing is returned.
        /// </summary>
        public static void RotateQuadUVsAndTangents(ref CrewQuadCombined quad, bool uMirror, bool vMirror, int rot)
        {
            if(uMirror)
            {
                Util.Swap(ref quad.V1.AnimTextureUV, ref quad.V2.AnimTextureUV);
                Util.Swap(ref quad.V3.AnimTextureUV, ref quad.V4.AnimTextureUV);
                quad.V1.Tangent.Z = -quad.V1.Tangent.Z;
                quad.V2.Tangent.Z = -quad.V2.Tangent.Z;
                quad.V3.Tangent.Z = -quad.V3.Tangent.Z;
                quad.V4.Tangent.Z = -quad.V4.Tangent.Z;
            }
            if(vMirror)
            {
                Util.Swap(ref quad.V1.AnimTextureUV, ref quad.V3.AnimTextureUV);
                Util.Swap(ref quad.V2.AnimTextureUV, ref quad.V4.AnimTextureUV);
                quad.V1.Tangent.W = -quad.V1.Tangent.W;
                quad.V2.Tangent.W = -quad.V2.Tangent.W;
                quad.V3.Tangent.W = -quad.V3.Tangent.W;
                quad.V4.Tangent.W = -quad.V4.Tangent.W;
            }

            // As in the other overloads, a rotation outside 1 to 3 returns here with only the
            // mirroring applied.
            switch(rot)
            {
                default: return;
                case 1:
                    Vector2 tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(-quad.V1.Tangent.Y, quad.V1.Tangent.X);
                    quad.V2.Tangent.XY = new Vector2(-quad.V2.Tangent.Y, quad.V2.Tangent.X);
                    quad.V3.Tangent.XY = new Vector2(-quad.V3.Tangent.Y, quad.V3.Tangent.X);
                    quad.V4.Tangent.XY = new Vector2(-quad.V4.Tangent.Y, quad.V4.Tangent.X);
                    break;
                case 2:
                    tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = tmp;
                    tmp = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(-quad.V1.Tangent.X, -quad.V1.Tangent.Y);
                    quad.V2.Tangent.XY = new Vector2(-quad.V2.Tangent.X, -quad.V2.Tangent.Y);
                    quad.V3.Tangent.XY = new Vector2(-quad.V3.Tangent.X, -quad.V3.Tangent.Y);
                    quad.V4.Tangent.XY = new Vector2(-quad.V4.Tangent.X, -quad.V4.Tangent.Y);
                    break;
                // The reverse cycle and the (y, -x) tangent turn mean that applying case 1 and
                // then case 3 returns both the UVs and the tangents to where they started.
                case 3:
                    tmp = quad.V1.AnimTextureUV;
                    quad.V1.AnimTextureUV = quad.V2.AnimTextureUV;
                    quad.V2.AnimTextureUV = quad.V4.AnimTextureUV;
                    quad.V4.AnimTextureUV = quad.V3.AnimTextureUV;
                    quad.V3.AnimTextureUV = tmp;
                    quad.V1.Tangent.XY = new Vector2(quad.V1.Tangent.Y, -quad.V1.Tangent.X);
                    quad.V2.Tangent.XY = new Vector2(quad.V2.Tangent.Y, -quad.V2.Tangent.X);
                    quad.V3.Tangent.XY = new Vector2(quad.V3.Tangent.Y, -quad.V3.Tangent.X);
                    quad.V4.Tangent.XY = new Vector2(quad.V4.Tangent.Y, -quad.V4.Tangent.X);
                    break;
            }
        }
    }
}
