/*
 * Keeps bounded undo and redo stacks of resource updates for one ship. RegisterUpdate stores the
 * reverse of each applied update and discards the redo stack. PerformUndo and PerformRedo pop an
 * entry, push its reverse onto the opposite stack and enqueue the popped update as a multiplayer
 * input rather than applying it directly, then mark the ship metadata as unsaved. Entries are
 * owned by the stacks and released whenever they are dropped.
 */
using System;
using System.Collections.Generic;
using Halfling.Collections;
using Garvetix.Game.Multiplayer.MPInputs;

namespace Garvetix.Ships.Resources
{
    class ResourcesHistoryManager
    {
        /// <summary>
        /// Cap on stored undo entries; TrimOldUndo drops the oldest ones beyond it, and only the
        /// undo stack is trimmed.
        /// </summary>
        const int MAX_UNDO_HISTORY = 100;

        public Ship Ship { get; }

        public bool HasUndo => _undoHistory.Count > 0;
        public bool HasRedo => _redoHistory.Count > 0;

        public ResourcesUpdateInfo LatestUndo => _undoHistory.Last();

        public ResourcesUpdateInfo LatestRedo => _redoHistory.Last();

        private readonly List<ResourcesUpdateInfo> _undoHistory = new();
        private readonly List<ResourcesUpdateInfo> _redoHistory = new();

        public ResourcesHistoryManager(Ship ship)
        {
            if (ship == null){
                throw new ArgumentNullException(nameof(ship)); }
            Ship = ship;
        }

        public void Clear()
        {
            ClearUndo();
            ClearRedo();
        }

        public void ClearUndo()
        {
            for (var i = 0; i < _undoHistory.Count; i++){
                _undoHistory[i].Release(); }
            _undoHistory.Clear();
        }

        public void ClearRedo()
        {
            for (var i = 0; i < _redoHistory.Count; i++){
                _redoHistory[i].Release(); }
            _redoHistory.Clear();
        }

        /// <summary>
        /// Register an already performed resource update.
        /// </summary>
        public void RegisterUpdate(ResourcesUpdateInfo rui)
        {
            if (rui == null){
                throw new ArgumentNullException(nameof(rui)); }
            // Updates with no modifications are ignored and leave the redo stack intact.
            if (!rui.HasModifications){
                return; }
            var undo = rui.Reverse();
            // A reverse with no modifications is released instead of stored, and in that case redo
            // is not cleared either.
            if (undo.HasModifications){
                ClearRedo();
                TrimOldUndo(1);
                _undoHistory.Add(undo);
            }
            else{
                undo.Release();
            }
        }

        public void PerformUndo()
        {
            if (!HasUndo){
                throw new InvalidOperationException("Nothing to undo!"); }
            // The using declaration disposes the popped entry when the method exits, after its
            // reverse is pushed and the input is enqueued; if CanApply fails, the entry is still
            // disposed but is not returned to the stack.
            using var undo = Pop(_undoHistory);
            if (!undo.CanApply()){
                throw new InvalidOperationException("Can't apply undo."); }
            _redoHistory.Add(undo.Reverse());
            Ship.Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(undo));
            Ship.Metadata.HasUnsavedChanges = true;
        }

        public void PerformRedo()
        {
            if (!HasRedo){
                throw new InvalidOperationException("Nothing to redo!"); }
            using var redo = Pop(_redoHistory);
            if (!redo.CanApply()){
                throw new InvalidOperationException("Can't apply redo."); }
            _undoHistory.Add(redo.Reverse());
            Ship.Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(redo));
            Ship.Metadata.HasUnsavedChanges = true;
        }

        private static ResourcesUpdateInfo Pop(List<ResourcesUpdateInfo> history)
        {
            var rui = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            return rui;
        }

        private void TrimOldUndo(int toBeAdded)
        {
            // Example: with 100 entries and one to add, the loop releases and removes index 0
            // once, leaving 99 so the add reaches exactly 100.
            while (_undoHistory.Count > 0 && _undoHistory.Count + toBeAdded > MAX_UNDO_HISTORY){
                _undoHistory[0].Release();
                _undoHistory.RemoveAt(0); }
        }
    }
}
