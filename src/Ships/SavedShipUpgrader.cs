/*
 * Converts saved ship data from the text object tree format into the bit object tree format, then
 * migrates bit-format data forward to version 3. ConvertFromObjectText copies parts, doors, roof
 * and crew colors and decal sections field by field into a new OBNode and marks it as version 1.
 * Upgrade reads the stored version and applies one migration step at a time. Each step changes the
 * node in place and returns the next version, which is written back before the next step runs.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using System;

namespace Garvetix.Ships
{
    internal static class SavedShipUpgrader
    {
        /// <summary>
        /// Each field is read with the text serializer and written under the same child name with
        /// the bit serializer. Parts is looked up without the existence check that Doors, the roof
        /// and crew colors, and the decal sections get.
        /// </summary>
        public static OBNode ConvertFromObjectText(IOTNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            OBNode newNode = new OBNode();

            var oldParts = (OTListNode)node.FindAtPath("Parts", true);
            var newParts = newNode.GetOrMakeChild("Parts");
            // Each listed group becomes a new OBNode appended to Parts in source order. IDString
            // and Location are always read. Rotation is written only when the old part has one, so
            // a missing rotation stays absent instead of becoming 0.
            foreach (OTListedGroupNode oldPart in oldParts)
            {
                var newPart = new OBNode();
                newParts.AddChild(newPart);
                string idString = App.ObjectTextSerializer.ReadFromPath<string>(oldPart, "IDString", 0);
                App.ObjectBitsSerializer.Write(newPart.GetOrMakeChild("IDString"), idString);
                IntVector2 location = App.ObjectTextSerializer.ReadFromPath<IntVector2>(oldPart, "Location", 0);
                App.ObjectBitsSerializer.Write(newPart.GetOrMakeChild("Location"), location);
                if (oldPart.Contains("Rotation"))
                {
                    int rotation = App.ObjectTextSerializer.ReadFromPath<int>(oldPart, "Rotation", 0);
                    App.ObjectBitsSerializer.Write(newPart.GetOrMakeChild("Rotation"), rotation);
                }
            }

            if (node.ExistsAtPath("Doors", true))
            {
                var oldDoors = (OTListNode)node.FindAtPath("Doors", true);
                var newDoors = newNode.GetOrMakeChild("Doors");
                foreach (OTListedGroupNode oldDoor in oldDoors)
                {
                    var newDoor = new OBNode();
                    newDoors.AddChild(newDoor);

                    // A door's IDString is optional and copied only when present, but Cell and
                    // Orientation are always read.
                    if (oldDoor.ExistsAtPath("IDString", true))
                    {
                        string idString = App.ObjectTextSerializer.ReadFromPath<string>(oldDoor, "IDString", 0);
                        App.ObjectBitsSerializer.Write(newDoor.GetOrMakeChild("IDString"), idString);
                    }

                    IntVector2 cell = App.ObjectTextSerializer.ReadFromPath<IntVector2>(oldDoor, "Cell", 0);
                    App.ObjectBitsSerializer.Write(newDoor.GetOrMakeChild("Cell"), cell);

                    // Orientation is read and written as the Doors.DoorOrientation type, so both
                    // serializers handle the same type.
                    Doors.DoorOrientation orientation = App.ObjectTextSerializer.ReadFromPath<Doors.DoorOrientation>(oldDoor, "Orientation", 0);
                    App.ObjectBitsSerializer.Write(newDoor.GetOrMakeChild("Orientation"), orientation);
                }
            }

            if (node.ExistsAtPath("RoofBaseColor", true))
            {
                Color roofBaseColor = App.ObjectTextSerializer.ReadFromPath<Color>(node, "RoofBaseColor", 0);
                App.ObjectBitsSerializer.Write(newNode.GetOrMakeChild("RoofBaseColor"), roofBaseColor);
            }
            if (node.ExistsAtPath("RoofBaseTexture", true))
            {
                string roofBaseTexture = App.ObjectTextSerializer.ReadFromPath<string>(node, "RoofBaseTexture", 0);
                App.ObjectBitsSerializer.Write(newNode.GetOrMakeChild("RoofBaseTexture"), roofBaseTexture);
            }
            if (node.ExistsAtPath("RoofDecalColor1", true))
            {
                Color roofDecalColor1 = App.ObjectTextSerializer.ReadFromPath<Color>(node, "RoofDecalColor1", 0);
                App.ObjectBitsSerializer.Write(newNode.GetOrMakeChild("RoofDecalColor1"), roofDecalColor1);
            }
            if (node.ExistsAtPath("RoofDecalColor2", true))
            {
                Color roofDecalColor2 = App.ObjectTextSerializer.ReadFromPath<Color>(node, "RoofDecalColor2", 0);
                App.ObjectBitsSerializer.Write(newNode.GetOrMakeChild("RoofDecalColor2"), roofDecalColor2);
            }

            if (node.ExistsAtPath("CrewUniformColor", true))
            {
                Color crewUniformColor = App.ObjectTextSerializer.ReadFromPath<Color>(node, "CrewUniformColor", 0);
                App.ObjectBitsSerializer.Write(newNode.GetOrMakeChild("CrewUniformColor"), crewUniformColor);
            }

            // Decals1 and Decals2 share one layout, so a single loop copies either section when
            // present. Each decal carries ID, Location and an optional Rotation, handled like a
            // part's fields.
            foreach (string sectionName in new[] { "Decals1", "Decals2" })
            {
                if (node.ExistsAtPath(sectionName, true))
                {
                    var oldSection = (OTListNode)node.FindAtPath(sectionName, true);
                    var newSection = newNode.GetOrMakeChild(sectionName);
                    foreach (OTListedGroupNode oldDecal in oldSection)
                    {
                        var newDecal = new OBNode();
                        newSection.AddChild(newDecal);
                        string id = App.ObjectTextSerializer.ReadFromPath<string>(oldDecal, "ID", 0);
                        App.ObjectBitsSerializer.Write(newDecal.GetOrMakeChild("ID"), id);
                        IntVector2 location = App.ObjectTextSerializer.ReadFromPath<IntVector2>(oldDecal, "Location", 0);
                        App.ObjectBitsSerializer.Write(newDecal.GetOrMakeChild("Location"), location);
                        if (oldDecal.Contains("Rotation"))
                        {
                            int rotation = App.ObjectTextSerializer.ReadFromPath<int>(oldDecal, "Rotation", 0);
                            App.ObjectBitsSerializer.Write(newDecal.GetOrMakeChild("Rotation"), rotation);
                        }
                    }
                }
            }

            // The result is marked version 1 whatever it contains, so Upgrade runs both migration
            // steps on it. The CrewUniformColor copied above is moved into Roles by the first
            // step.
            App.ObjectBitsSerializer.Write(newNode.GetOrMakeChild("Version"), 1);

            return newNode;
        }

        /// <summary>
        /// Loops until the version is 3. For example, Version 1 runs UpdateDataFromVersion1, which
        /// returns 2. Then UpdateDataFromVersion2 returns 3 and the loop exits. A node already at 3
        /// is left untouched. Any other value, such as 0 or 4, throws
        /// IncompatibleSavedShipVersionException. Version is read without checking that the child
        /// exists.
        /// </summary>
        public static void Upgrade(OBNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            int version = App.ObjectBitsSerializer.Read<int>(node["Version"]);
            while (version != 3)
            {
                switch (version)
                {
                    case 1:
                        version = UpdateDataFromVersion1(node);
                        break;

                    case 2:
                        version = UpdateDataFromVersion2(node);
                        break;

                    default:
                        //Unknown version of save file.
                        throw new IncompatibleSavedShipVersionException();
                }

                // Writing the version after every step keeps the stored Version in line with the
                // changes made so far, even if a later step throws.
                App.ObjectBitsSerializer.Write(node.GetOrMakeChild("Version"), version);
            }
        }

        #region Version Updates

        /// <summary>
        /// Replaces the root CrewUniformColor with a one-entry Roles list. The single role gets ID
        /// int.MinValue, a localized default name, and the removed color node re-added as its Color
        /// child. If the color is missing or Roles already exists, the node is not changed. The
        /// method returns 2 either way.
        /// </summary>
        private static int UpdateDataFromVersion1(OBNode node)
        {
            if (node.ContainsChild("CrewUniformColor") && !node.ContainsChild("Roles"))
            {
                var color = node["CrewUniformColor"];
                node.RemoveChild(color);
                var roles = node.GetOrMakeChild("Roles");
                var role = new OBNode();
                roles.AddChild(role);
                App.ObjectBitsSerializer.WriteToPath(role, "ID", int.MinValue);
                App.ObjectBitsSerializer.WriteToPath(role, "Name", Localization.Strings.GetText("Roles/DefaultExistingShipRoleName"));
                role.AddChild("Color", color);
            }

            return 2;
        }

        /// <summary>
        /// Renames the AmmoSupplierTargets child to ResourceSupplierTargets by removing that node
        /// and adding it back under the new name. A node without that child passes through
        /// unchanged. The method always returns 3, the version at which Upgrade stops.
        /// </summary>
        private static int UpdateDataFromVersion2(OBNode node)
        {
            if (node.ContainsChild("AmmoSupplierTargets"))
            {
                var oldTargets = node["AmmoSupplierTargets"];
                node.RemoveChild(oldTargets);
                node.AddChild("ResourceSupplierTargets", oldTargets);
            }

            return 3;
        }

        #endregion
    }
}
