/*
 * Tracks career tech progress in four sets: parts, doors and part-toggle choices that are still
 * locked, plus techs that are unlocked. When it is constructed, everything any tech can unlock
 * starts locked. UnlockTech removes a tech's unlocks from the locked sets, raises TechUnlocked,
 * and flags every human player ship's blueprint parts and doors for a validity update. ReadFrom
 * replays saved unlocks through UnlockTech, and WriteTo stores the unlocked set.
 */
using Halfling;
using static Halfling.App;
using Halfling.Gui;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Serialization.Generic;
using System.Runtime.ExceptionServices;
using Halfling.Collections;

namespace Garvetix.Modes.Career.TechTree
{
    class TechManager
    {
        public event EventHandler<ID<TechRules>> TechUnlocked;

        public CareerModeRules Rules => GameApp.Rules.CareerMode;

        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;

        private readonly HashSet<ID<PartRules>> _lockedParts = new HashSet<ID<PartRules>>();
        private readonly HashSet<ID<DoorRules>> _lockedDoors = new HashSet<ID<DoorRules>>();
        private readonly HashSet<(ID<PartToggleGuiRules> toggleID, int choice)> _lockedToggleChoices = new HashSet<(ID<PartToggleGuiRules> toggleID, int choice)>();
        private readonly HashSet<ID<TechRules>> _unlockedTechs = new HashSet<ID<TechRules>>();

        public TechManager(GameRoot game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));

            this.Game = game;

            // Only parts and doors that appear as keys in the rules' lookup maps start locked. Any
            // part or door with no entry is never locked.
            this._lockedParts.AddRange(this.Rules.TechsByPart.Keys);
            this._lockedDoors.AddRange(this.Rules.TechsByDoor.Keys);

            // Toggle choices have no lookup map, so the locked set is gathered from every tech's
            // own ToggleChoicesUnlocked. Techs without that set are skipped.
            foreach (TechRules tech in this.Rules.Techs)
            {
                if (tech.ToggleChoicesUnlocked is not null)
                {
                    foreach (var pair in tech.ToggleChoicesUnlocked)
                        this._lockedToggleChoices.Add(pair);
                }
            }
        }

        public bool IsPartLocked(ID<PartRules> part) => this._lockedParts.Contains(part);
        public bool IsDoorLocked(ID<DoorRules> door) => this._lockedDoors.Contains(door);
        public bool IsToggleChoiceLocked(ID<PartToggleGuiRules> toggleID, int choice) => this._lockedToggleChoices.Contains((toggleID, choice));

        public bool IsTechUnlocked(ID<TechRules> tech) => this._unlockedTechs.Contains(tech);

        public void UnlockTech(ID<TechRules> tech)
        {
            // HashSet.Add returns false for a tech that is already unlocked. A repeat call
            // therefore fires no event and triggers no revalidation. The ID must exist in
            // TechsByID, because the indexer below looks it up.
            if (this._unlockedTechs.Add(tech))
            {
                TechRules rules = this.Rules.TechsByID[tech];
                if (rules.PartsUnlocked is not null)
                    this._lockedParts.RemoveRange(rules.PartsUnlocked);
                if (rules.DoorsUnlocked is not null)
                    this._lockedDoors.RemoveRange(rules.DoorsUnlocked);
                if (rules.ToggleChoicesUnlocked is not null)
                    this._lockedToggleChoices.RemoveRange(rules.ToggleChoicesUnlocked);

                this.TechUnlocked?.Invoke(this, tech);

                // When there is no simulation, only the sets and the event change.
                if (this.Sim is not null)
                {
                    foreach (var ship in Sim.Ships.HumanPlayerShips)
                    {
                        ship.BlueprintParts.FlagAllForValidityUpdate();
                        ship.BlueprintDoors.FlagAllForValidityUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when Prerequisites is null or empty, or when every listed tech is unlocked.
        /// Returns false at the first prerequisite that is still locked.
        /// </summary>
        public bool HasPrerequisites(TechRules tech)
        {
            if (tech is null)
                throw new ArgumentNullException(nameof(tech));
            if (tech.Prerequisites is not null)
            {
                foreach (var prereq in tech.Prerequisites)
                {
                    if (!this.IsTechUnlocked(prereq))
                        return false;
                }
            }
            return true;
        }

        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader is null)
                throw new ArgumentNullException(nameof(reader));
            if (reader.HasValueAt("UnlockedTechs"))
            {
                var unlocked = reader.ReadFromPath<HashSet<ID<TechRules>>>("UnlockedTechs");
                // For example, a save holding {A} where TechUpgrades maps A to [B] unlocks A and
                // then B. A saved ID missing from TechsByID is not unlocked itself, but its
                // upgrades are still applied.
                foreach (ID<TechRules> tech in unlocked)
                {
                    if (this.Rules.TechsByID.ContainsKey(tech))
                        this.UnlockTech(tech);
                    if (this.Rules.TechUpgrades.TryGetValue(tech, out var upgrades))
                    {
                        foreach (TechRules upgrade in upgrades)
                            this.UnlockTech(upgrade.ID);
                    }
                }
            }
        }

        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer is null)
                throw new ArgumentNullException(nameof(writer));
            // The saved set also contains techs that were unlocked through upgrades. ReadFrom
            // passes them through UnlockTech again, which ignores the duplicates.
            writer.WriteToPath("UnlockedTechs", this._unlockedTechs);
        }
    }

}
