using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.SelectionStates;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Pathfinding;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Halfling.Physics2D.Common;

namespace Garvetix.GalaxyMap {
    /// <summary>
    /// A collection of <see cref="MapNode"/> objects, plus the hyper-lane connections between them. Provides path finding
    /// capabilities between any two <see cref="MapNode"/>s (so long as they are in the same set).
    /// </summary>
    class MapNodeManager : MapComponent, IDisposable, IReadOnlyCollection<MapNode>, INodeProvider<MapNode>, FtlGate.IMapNodeManagerMembers {
        /// <summary>
        /// An interface that allow MapNodeManager to manage the internal members of MapNode. This interface
        /// is ONLY to be implemented by MapNode itself, and no one else.
        /// </summary>
        public interface IMapNodeMembers {
            /// <inheritdoc cref="MapNode.Location"/>
            Vector2 Location { get; set; }
            /// <inheritdoc cref="MapNode.UniqueID"/>
            ObjectID UniqueID { get; set; }

            /// <inheritdoc cref="MapNode.AddConnection(MapNode)"/>
            void AddConnection(MapNode other);
            /// <inheritdoc cref="MapNode.RemoveConnection(MapNode)"/>
            void RemoveConnection(MapNode other);
            /// <inheritdoc cref="MapNode.ClearConnections"/>
            void ClearConnections();
        }
        public event EventHandler<MapNode> NodeAdded;
        public event EventHandler<MapNode> NodeRemoved;

        #region Members

        /// <summary>
        /// A list of all added <see cref="MapNode"/>s, in the same order they were added.
        /// This should NEVER be changed, and is ONLY provided for optimization purposes.
        /// </summary>
        private readonly List<MapNode> _nodes = new();
        /// <summary>
        /// A map of <see cref="MapNode"/>s by <see cref="MapNode.UniqueID"/>.
        /// This should NEVER be changed, and is ONLY provided for optimization purposes.
        /// </summary>
        private readonly SortedDictionary<ObjectID, MapNode> _nodesByID = new();
        /// <summary>
        /// Contains all the added <see cref="MapNode"/>s, sorted by their location, for the purpose of
        /// finding nodes within a given range.
        /// </summary>
        private readonly GeoTree<MapNode, Vector2> _nodeTree = new();
        /// <summary>
        /// A map from each <see cref="MapNode"/> to its key within <see cref="_nodeTree"/>.
        /// </summary>
        private readonly Dictionary<MapNode, int> _nodeTreeKeys = new();
        /// <summary>
        /// A map of thread local <see cref="AStarPathfinder{TNode}"/> instances, to avoid any
        /// concurrency issues with its caching system.
        /// </summary>
        private readonly ThreadLocal<AStarPathfinder<MapNode>> _pathfinders;
        /// <summary>
        /// Per-thread flag read by GetAdjacentNodes while a search runs. It must be set on the same
        /// thread just before each search, since the pathfinder calls back into this manager and a
        /// shared flag could be flipped by a search on another thread.
        /// </summary>
        private readonly ThreadLocal<bool> _requireJumpable = new();
        /// <summary>
        /// The next ID to hand out to a node that has no unique ID yet or whose ID is already taken.
        /// </summary>
        private ObjectID _nextNodeID;
        /// <summary>
        /// If not null, specifies that all path-finding should take place as if the neutral edge node were
        /// this node, instead of the actual location of Game.CurrentMapNode.
        /// </summary>
        public MapNode OverridePathFromNode { get; set; } = null;
        /// <summary>
        /// The circle bounding all <see cref="MapNode"/>s within this set.
        /// </summary>
        public Circle Bounds {
            get {
                // _bounds becomes null every time a MapNode is added or removed, so it is not always up to date.
                // If _bounds is currently null, that means its in need of an update.
                _bounds ??= Circle.BoundPoints(_nodeTree.Positions);
                return _bounds.Value;
            }
        }
        // The cached bounds of all MapNodes within this set, or null if they need to be recomputed.
        private Circle? _bounds;
        #endregion // Members

        /// <inheritdoc cref="MapRoot.Nodes"/>
        /// <param name="map">The root of the map this manager belongs to.</param>
        public MapNodeManager(MapRoot map)
            : base(map) {
            RenderBucket = 2;
            // One pathfinder per thread, created lazily with this manager as its node provider;
            // trackAllValues is true so ClearPathfinderCaches can reach every thread's instance
            // through Values, not just the calling thread's.
            _pathfinders = new ThreadLocal<AStarPathfinder<MapNode>>(() => new AStarPathfinder<MapNode>(this), true);
            // Starts ID handout above the default value, so AddNode never assigns
            // default(ObjectID), which it treats as "no ID yet".
            _nextNodeID++;

            WeakEventHandler.Subscribe<GameRoot, EventArgs>(Game, "SwitchedSimulation", OnSwitchedSimulation);
            map.Components.Add(this);
        }
        public void Dispose() {
            _pathfinders.Dispose();
            _requireJumpable.Dispose();
        }

        public void GetIntegrityHash(Garvetix.Game.Multiplayer.IntegrityHash iHash) {
            _nodes.Count.GetIntegrityHash(iHash);
        }

        #region Add, Remove, Clear
        /// <summary>
        /// Adds specified <see cref="MapNode"/> into this set.
        /// </summary>
        /// <param name="node">The <see cref="MapNode"/> to add to this set.</param>
        public void AddNode(MapNode node) {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            if (node.Game != Game)
                throw new ArgumentException($"The specified {nameof(node)} was not created for this game.", nameof(node));

            // Handle our unique ID, making sure that none of the nodes
            // currently in this node manager share the same ID.
            while (node.UniqueID == default(ObjectID) || _nodesByID.ContainsKey(node.UniqueID)) {
                ((IMapNodeMembers)node).UniqueID = _nextNodeID++;
            }

            _nodes.Add(node);
            // Dictionary.Add throws on a duplicate key, so the ID loop above must run first; a
            // node added twice gets a fresh ID here and is stored twice in _nodes.
            _nodesByID.Add(node.UniqueID, node);
            // Add to our node-loc tree for finding nodes within a radius.
            int treeKey = _nodeTree.AddGetKey(node, node.Location);
            // The tree key is kept so the node can later be removed from the tree; RemoveNode
            // needs this entry or its indexer lookup throws.
            _nodeTreeKeys.Add(node, treeKey);

            // Any change to the node set makes cached path results stale, on every thread's
            // pathfinder.
            ClearPathfinderCaches();
            _bounds = null;
            NodeAdded?.Invoke(this, node);
        }
        /// <summary>
        /// Removes specified <see cref="MapNode"/> from this set.
        /// </summary>
        /// <param name="node">The <see cref="MapNode"/> to remove from this set.</param>
        /// <param name="removeConnections">True to remove all connections to this <see cref="MapNode"/>
        /// from other <see cref="MapNode"/>s in this set as well.</param>
        public void RemoveNode(MapNode node, bool removeConnections = true, bool removeFromSimArchive = true) {
            if (node == null)
                throw new ArgumentNullException(nameof(node));

            // Looks up by ID and compares references, so a different node object that happens to
            // share the ID is rejected rather than removing the stored one.
            _nodesByID.TryGetValue(node.UniqueID, out MapNode matching);
            if (node != matching)
                throw new ArgumentException($"The specified {nameof(MapNode)} is not contained by this {nameof(MapNodeManager)}.", nameof(node));

            _nodes.Remove(node);
            _nodesByID.Remove(node.UniqueID);
            _nodeTree.Remove(_nodeTreeKeys[node]);
            _nodeTreeKeys.Remove(node);
            // Connections are two-way, so each neighbour's back-link is dropped before this node's
            // own list is cleared; clearing first would leave the neighbours' links untouched.
            if (removeConnections) {
                foreach (MapNode connection in node.Connections)
                    ((IMapNodeMembers)connection).RemoveConnection(node);
                ((IMapNodeMembers)node).ClearConnections();
            }
            if (removeFromSimArchive) {
                Game.SimArchive.RemoveSim(node);
            }

            ClearPathfinderCaches();
            _bounds = null;
            NodeRemoved?.Invoke(this, node);
        }
        public void MoveNode(MapNode node, Vector2 newLoc) {
            if (node == null)
                throw new ArgumentNullException(nameof(node));

            // Removed without touching connections or the sim archive so the node keeps its lanes
            // and state; re-adding is what updates its key in the location tree. Its ID is still
            // free when it is re-added, so the ID stays the same.
            RemoveNode(node, false, false);
            ((IMapNodeMembers)node).Location = newLoc;
            AddNode(node);

            // AddNode has already cleared the caches and bounds; these repeat that work.
            ClearPathfinderCaches();
            _bounds = null;
        }
        /// <summary>
        /// Removes all <see cref="MapNode"/>s from this set.
        /// </summary>
        public void Clear() {
            // Only each node's own list is cleared; the node objects themselves are not removed
            // from the sim archive and no NodeRemoved events fire.
            foreach (MapNode node in this) {
                ((IMapNodeMembers)node).ClearConnections();
            }
            _nodes.Clear();
            _nodesByID.Clear();
            _nodeTree.Clear();
            _nodeTreeKeys.Clear();
            ClearPathfinderCaches();

            _bounds = null;
        }
        #endregion // Add, Remove, Clear

        #region Connections
        /// <summary>
        /// Adds a two-way connection between the two specified <see cref="MapNode"/>s, such that path finding can use
        /// this connection while navigating between nodes.
        /// </summary>
        /// <param name="node1">The first node of the connection.</param>
        /// <param name="node2">The second node of the connection.</param>
        public void AddConnection(MapNode node1, MapNode node2) {
            if (node1 == null)
                throw new ArgumentNullException(nameof(node1));
            if (node2 == null)
                throw new ArgumentNullException(nameof(node2));
            if (!ContainsNode(node1))
                throw new ArgumentException($"Does not contain {nameof(node1)}.", nameof(node1));
            if (!ContainsNode(node2))
                throw new ArgumentException($"Does not contain {nameof(node2)}.", nameof(node2));

            ((IMapNodeMembers)node1).AddConnection(node2);
            ((IMapNodeMembers)node2).AddConnection(node1);
            ClearPathfinderCaches();
        }
        /// <summary>
        /// Removes the connection between the two specified <see cref="MapNode"/>s, if there is one.
        /// Note that this removes the connection in both directions.
        /// </summary>
        /// <param name="node1">The first node of the connection.</param>
        /// <param name="node2">The second node of the connection.</param>
        public void RemoveConnection(MapNode node1, MapNode node2) {
            if (node1 == null)
                throw new ArgumentNullException(nameof(node1));
            if (node2 == null)
                throw new ArgumentNullException(nameof(node2));
            if (!ContainsNode(node1))
                throw new ArgumentException($"Does not contain {nameof(node1)}.", nameof(node1));
            if (!ContainsNode(node2))
                throw new ArgumentException($"Does not contain {nameof(node2)}.", nameof(node2));

            ((IMapNodeMembers)node1).RemoveConnection(node2);
            ((IMapNodeMembers)node2).RemoveConnection(node1);
            ClearPathfinderCaches();
        }
        /// <summary>
        /// All connections in this set of nodes.
        /// </summary>
        public IEnumerable<(MapNode From, MapNode To)> Connections {
            get {
                foreach (MapNode node1 in this) {
                    foreach (MapNode node2 in node1.Connections) {
                        // Each lane is stored on both ends, so only the ordered pair with node1
                        // before node2 is yielded, giving each connection once.
                        if (node1.CompareTo(node2) < 0) {
                            yield return (node1, node2);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Draws the jumpable path between the current node (or <see cref="OverridePathFromNode"/>) and the
        /// specified destination node.
        /// </summary>
        /// <param name="dest">The destination node.</param>
        public void DrawCoursePath(MapNode dest) {
            if (dest == null)
                throw new ArgumentNullException(nameof(dest));

            // Draw the path between this node and the destiation node we'll take if we jump.
            using (TempList<MapNode> path = TempList<MapNode>.Alloc()) {
                // If not directly connected, go through all the nodes along the way.
                float totalDist = Map.Nodes.FindPathBetween(OverridePathFromNode ?? Game.CurrentMapNode, dest, path, true);
                // An unreachable destination returns positive infinity and nothing is drawn.
                if (!float.IsPositiveInfinity(totalDist)) {
                    float dist = 0f;
                    for (int p = 0; p < path.Count - 1; p++) {
                        // Get points to work with.
                        Vector2 from = path[p].Location;
                        Vector2 to = path[p + 1].Location;
                        // Accumulated length is used to draw the dotted lines and make them 'flow'.
                        dist += from.DistanceTo(in to);
                        // Draw the path in level with the nodes.
                        float thickness = Mathx.Sqrt(Map.Camera.Node.WorldUniformScale);
                        Rules.CourseLine.Draw(from, to, Color.White, 0f, thickness, -dist - (float)App.Clock.Time * Rules.CourseLinePulseSpeed);
                    }
                }
            }
        }
        public void DrawCourseLine(Vector2 start, Vector2 end, Color? colorFactor = null) {
            // The current scale of the map.
            float thickness = Mathx.Sqrt(Map.Camera.Node.WorldUniformScale);
            Rules.CourseLine.Draw(start, end, colorFactor ?? Color.White, 0f, thickness, (float)-App.Clock.Time * Rules.CourseLinePulseSpeed);
        }
        #endregion // Connections

        #region Collection Stuff
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerator<MapNode> GetEnumerator() => _nodes.GetEnumerator();
        /// <summary>
        /// Whether or not this set contains the specified <see cref="MapNode"/>.
        /// </summary>
        /// <param name="node">The <see cref="MapNode"/> to decide whether or not this set contains.</param>
        public bool ContainsNode(MapNode node) {
            if (node == null)
                throw new ArgumentNullException(nameof(node));

            // Throws on null; otherwise a node not in the set, or one that only shares the ID with
            // a stored node, gives false.
            return this[node.UniqueID] == node;
        }
        /// <summary>
        /// The number of <see cref="MapNode"/>s in this set.
        /// </summary>
        public int NodeCount => _nodes.Count;
        int IReadOnlyCollection<MapNode>.Count => NodeCount;
        /// <summary>
        /// Gets a specific <see cref="MapNode"/> by index.
        /// </summary>
        public MapNode this[int index] => _nodes[index];
        /// <summary>
        /// Gets a specific <see cref="MapNode"/> by <see cref="MapNode.UniqueID"/>, or null if no such ID exists.
        /// </summary>
        public MapNode this[ObjectID id] {
            get {
                _nodesByID.TryGetValue(id, out MapNode node);
                return node;
            }
        }
        #endregion // Collection Stuff

        #region Node Tree Things
        /// <summary>
        /// Finds all nodes within this set whose <see cref="MapNode.Location"/> falls within the specified shape.
        /// </summary>
        /// <typeparam name="TShape">The type of shape.</typeparam>
        /// <param name="shape">The shape in which to check each node's location.</param>
        /// <param name="found">Every <see cref="MapNode"/> found within the specified shape by its
        /// <see cref="MapNode.Location"/>.</param>
        public void FindNodesWithin<TShape>(TShape shape, ICollection<MapNode> found)
                where TShape : IShapeMethods<Rect>, IShapeMethods<Vector2> {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            if (found == null)
                throw new ArgumentNullException(nameof(found));

            // Fills a pooled temporary list first and copies only the node objects out, so the
            // caller's collection never sees the tree's wrapper entries.
            using var temp = TempList<Geo<MapNode, Vector2>>.Alloc();
            _nodeTree.FindWithin(shape, temp);
            int len = temp.Count;
            for (int i = 0; i < len; i++)
                found.Add(temp[i].Object);
        }
        /// <summary>
        /// Returns an enumerable of all nodes within this set whose <see cref="MapNode.Location"/> falls within
        /// the specified shape.
        /// </summary>
        /// <typeparam name="TShape">The type of shape.</typeparam>
        /// <param name="shape">The shape in which to check each node's location.</param>
        public IEnumerable<MapNode> FindNodesWithin<TShape>(TShape shape)
                where TShape : IShapeMethods<Rect>, IShapeMethods<Vector2> {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));

            foreach (var geo in _nodeTree.FindWithin(shape)) {
                yield return geo.Object;
            }
        }
        /// <summary>
        /// Whether or not this set has any nodes with a <see cref="MapNode.Location"/> falling within the
        /// specified shape, and an optional condition.
        /// </summary>
        /// <param name="condition">An optional condition to test each node against, in combination with
        /// the specified <paramref name="shape"/>.</param>
        public bool HasNodesWithin<TShape>(TShape shape, Predicate<MapNode> condition = null)
                where TShape : IShapeMethods<Rect>, IShapeMethods<Vector2> {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));

            if (condition != null) {
                return _nodeTree.HasWithin(shape, geo => condition(geo.Object));
            }
            return _nodeTree.HasWithin(shape);
        }
        #endregion // Node Tree Things

        #region Travel

        private IEnumerable<MapNode> GetJumpableConnections(MapNode node) {
            foreach (var connection in node.Connections) {
                if (Game.Mode.CanJumpBetween(node, connection)) {
                    yield return connection;
                }
            }
        }

        /// <summary>
        /// Finds the shortest path between the two specified nodes.
        /// </summary>
        /// <param name="from">The start node.</param>
        /// <param name="to">The destination node.</param>
        /// <param name="path">If not null, this will be cleared, and then set to the shortest path
        /// between the two nodes.</param>
        /// <returns>The distance within the specified node as defined by
        /// <see cref="INodeProvider{TNode}.GetDistanceBetween(TNode, TNode)"/>, or
        /// <see cref="float.PositiveInfinity"/> if no path exists, or returns zero
        /// if <paramref name="from"/> and <paramref name="to"/> are the same nodes.</returns>
        public float FindPathBetween(MapNode from, MapNode to, ICollection<MapNode> path, bool requireJumpable) {
            // Must be set before the search, because GetAdjacentNodes reads it during
            // FindShortestPath.
            _requireJumpable.Value = requireJumpable;
            float dist = _pathfinders.Value.FindShortestPath(from, to, path);
            return dist;
        }
        /// <inheritdoc cref="FindPathBetween(MapNode, MapNode, ICollection{MapNode}, bool)"/>
        public float FindDistanceBetween(MapNode from, MapNode to, bool requireJumpable) {
            _requireJumpable.Value = requireJumpable;
            float dist = _pathfinders.Value.FindShortestPath(from, to);
            return dist;
        }
        /// <summary>
        /// Finds the shortest path between <see cref="MapGame.CurrentMapNode"/> and the specified node.
        /// </summary>
        /// <inheritdoc cref="FindPathBetween(MapNode, MapNode, ICollection{MapNode}, bool)"/>
        public float FindPathTo(MapNode to, ICollection<MapNode> path, bool requireJumpable = true) {
            float dist = FindPathBetween(Game.CurrentMapNode, to, path, requireJumpable);
            return dist;
        }
        /// <inheritdoc cref="FindPathTo(MapNode, ICollection{MapNode}, bool)"/>
        public float FindDistanceTo(MapNode to, bool requireJumpable) {
            float dist = FindDistanceBetween(Game.CurrentMapNode, to, requireJumpable);
            return dist;
        }
        /// <summary>
        /// Finds the route that would be taken between <see cref="MapGame.CurrentMapNode"/> and the specified
        /// destination node.
        /// </summary>
        /// <param name="dest">The destination node.</param>
        /// <returns>The first node in the route to take between then <see cref="MapGame.CurrentMapNode"/> and
        /// the specified destination node.</returns>
        public MapNode GetFirstNodeInPathTo(MapNode dest, bool requireJumpable) {
            using (TempList<MapNode> path = TempList<MapNode>.Alloc()) {
                FindPathTo(dest, path, requireJumpable);
                // Index 0 is the start node, so the first step is index 1; a path of fewer than
                // two nodes, such as no route or start equal to destination, gives null.
                return path.Count >= 2 ? path[1] : null;
            }
        }
        /// <summary>
        /// Finds the route that would be taken between <see cref="MapGame.CurrentMapNode"/> and the specified
        /// destination node.
        /// </summary>
        /// <param name="dest">The destination node.</param>
        /// <returns>The last node in the route to take between then <see cref="MapGame.CurrentMapNode"/> and
        /// the specified destination node.</returns>
        public MapNode GetLastNodeInPathTo(MapNode dest, bool requireJumpable) {
            using (TempList<MapNode> path = TempList<MapNode>.Alloc()) {
                FindPathTo(dest, path, requireJumpable);
                // The node just before the destination; null under the same conditions as the
                // first-node lookup.
                return path.Count >= 2 ? path[path.Count - 2] : null;
            }
        }
        /// <summary>
        /// Searches all nodes in this set accessible from the specified node, and calculates the shortest path to each
        /// of these nodes from the specified node.
        /// </summary>
        /// <param name="node">The node from which to find the shortest paths.</param>
        /// <returns>An enumerator containing all reachable nodes from the specified node, in addition to the shortest
        /// found distance to each of those nodes.</returns>
        public IEnumerable<(MapNode node, float distance)> SearchAllNodesFrom(MapNode node, bool requireJumpable) {
            // The flag stays set for the lazily enumerated results only as long as no other search
            // runs on this thread before they are consumed.
            _requireJumpable.Value = requireJumpable;
            return _pathfinders.Value.FindAllShortestPaths(node);
        }
        #endregion // Travel

        #region Useful Stuff
        /// <summary>
        /// Gets the closest <see cref="MapNode"/> to the mouse cursor, within <see cref="Rules.NodeClickRadius"/> of it
        /// and that satisfies the optional specified condition.
        /// </summary>
        /// <param name="condition">An optional condition to be met for this method to consider a node as a result.</param>
        public MapNode GetNodeUnderCursor(Predicate<MapNode> condition = null) {
            MapNode closest = GetNodeClosestTo(Map.WorldMouseLoc, condition);
            // The actual click-range is magnified by the square root of the uniform scale of the map.
            float clickRadius = Mathx.Sqrt(Map.Camera.Node.UniformScale) * Rules.NodeClickRadius;
            if (closest != null && closest.Location.DistanceTo(Map.WorldMouseLoc) < clickRadius / 2f)
                return closest;
            else
                return null;
        }
        /// <summary>
        /// Gets the <see cref="MapNode"/> connection closest to the mouse cursor, within
        /// <see cref="Rules.ConnectionClickDistance"/> of it. Returns null if there is no such connection.
        /// </summary>
        public (MapNode From, MapNode To)? GetConnectionUnderCursor() {
            (MapNode, MapNode)? closest = null;
            // Compared as squared distances to avoid square roots; a lane only counts if it is
            // also within the click distance.
            float minDistSquared = float.MaxValue;
            // The actual click-range is magnified by the square root of the uniform scale of the map.
            float clickDist = Mathx.Sqrt(Map.Camera.Node.UniformScale) * Rules.ConnectionClickDistance;

            // The only way to obtain the closest connection is to
            // search through all connections ourselves.
            foreach ((MapNode, MapNode) connection in Connections) {
                Segment seg = new(connection.Item1.Location, connection.Item2.Location);
                float distSquared = seg.DistanceSquaredTo(Map.WorldMouseLoc);
                if (distSquared <= clickDist.Squared() && distSquared < minDistSquared) {
                    closest = connection;
                    minDistSquared = distSquared;
                }
            }
            return closest;
        }
        /// <summary>
        /// Gets the closest <see cref="MapNode"/> to <paramref name="point"/>.
        /// Returns null if there are no nodes in this node manager.
        /// </summary>
        /// <param name="point">The point to decide which MapNode is closest to.</param>
        /// <param name="condition">An optional condition to be met for this method to consider a node as a result.</param>
        public MapNode GetNodeClosestTo(Vector2 point, Predicate<MapNode> condition = null) {
            if (condition != null) {
                // We have to find any point within the tree that satisfies
                // the given Predicate.
                foreach ((Geo<MapNode, Vector2> geo, _) in _nodeTree.FindClosest(point)) {
                    if (condition(geo.Object)) {
                        return geo.Object;
                    }
                }
                // No such point was found.
                return null;
            } else {
                var node = _nodeTree.FindSingleClosest(point);
                // Null when the tree is empty.
                return node?.Item1.Object;
            }
        }

        /// <summary>
        /// Given a start node that has already been added and is reachable/accessible, and a the location for
        /// a node that will be placed there soon, this method checks if a node placed in the specified location
        /// <paramref name="newNode"/> would create an intersection with a node connection from the existing
        /// <paramref name="existingNode"/> and some other connection in this manager.
        /// </summary>
        /// <param name="existingNode">One end point for the line segment.</param>
        /// <param name="newNode">The other end point for the line segment.</param>
        /// <returns>Returns true if a node placed in <paramref name="newNode"/> would create an intersection with
        /// an existing connection in this manager, or false otherwise.</returns>
        public bool HasIntersectingConnections(MapNode existingNode, Vector2 newNode) {
            if (existingNode == null)
                throw new ArgumentNullException(nameof(existingNode));

            // The proposed lane runs from the existing node to the new position.
            Segment newSeg = new(existingNode.Location, newNode);
            // Check connections from every node that isn't the existingNode, with one of its connections as
            // not equal to existingNode.
            foreach (var node in this) {
                if (node != existingNode) {
                    foreach (var connection in node.Connections) {
                        // Lanes touching existingNode share an endpoint with the new lane and
                        // would always intersect, so they are skipped.
                        if (connection != existingNode) {
                            Segment exSeg = new(node.Location, connection.Location);
                            if (newSeg.IntersectsWith(in exSeg)) {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Whether or not the current map node can possibly jump to a given node.
        /// </summary>
        public bool CanJumpTo(MapNode dest) {
            if (dest == null)
                throw new ArgumentNullException(nameof(dest));

            // The current node never counts as a jump target, even though its path distance is
            // zero; other nodes need a finite jumpable path.
            return dest != Game.CurrentMapNode && !float.IsPositiveInfinity(FindPathTo(dest, null, true));
        }
        #endregion // Useful Stuff

        #region Serialization

        public void ReadFrom(GenericSerialReader reader) {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            // Loading replaces the whole set; nodes keep their stored IDs unless one is default or
            // duplicated, in which case AddNode assigns a new one.
            Clear();

            List<MapNode> nodes = reader.ReadFromPath<List<MapNode>>("Nodes");
            foreach (MapNode node in nodes) {
                AddNode(node);
            }
        }
        public void WriteTo(GenericSerialWriter writer) {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // Nodes are written in insertion order, which is the order they are re-added on load.
            var nodes = new List<MapNode>(this);
            writer.WriteToPath("Nodes", nodes);
        }
        #endregion Serialization

        /// <summary>
        /// The nodes adjacent to the specified node, limited to jumpable connections when required.
        /// </summary>
        IEnumerable<MapNode> INodeProvider<MapNode>.GetAdjacentNodes(MapNode node) {
            // Filters by game rules only when the running search asked for jumpable lanes.
            if (_requireJumpable.Value)
                return GetJumpableConnections(node);
            else
                return node.Connections;
        }
        float INodeProvider<MapNode>.GetDistanceBetween(MapNode node1, MapNode node2) {
            return node1.Location.DistanceTo(node2.Location);
        }
        /// <summary>
        /// Straight-line distance equals the step cost, so the estimate never overstates and A*
        /// still finds shortest paths.
        /// </summary>
        float INodeProvider<MapNode>.EstimateDistanceBetween(MapNode node1, MapNode node2) {
            return node1.Location.DistanceTo(node2.Location);
        }

        void FtlGate.IMapNodeManagerMembers.OnFtlGateAdded(FtlGate gate) {
            // A gate can change which lanes are jumpable, so cached routes must be dropped.
            ClearPathfinderCaches();
        }
        void FtlGate.IMapNodeManagerMembers.OnFtlGateRemoved(FtlGate gate) {
            ClearPathfinderCaches();
        }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) {
            // The current 'thickness' of connection lines, so they are not too thin when zoomed in very far away.
            float connThickness = Mathx.Sqrt(camera.Node.WorldUniformScale);

            // Show a tooltip for the node under the cursor.
            MapNode mouseNode = GetNodeUnderCursor();
            if (mouseNode != null && !Game.Gui.Reacted) {
                Game.Gui.SetGameObjectForToolTip(mouseNode, Map.Viewport);
            }

            Matrix mapTrfm = ((SceneComponent)this).Node.WorldTransform;
            // Nodes are drawn in map space under the map node's world transform.
            using (App.Graphics.PushTransformMultiply(mapTrfm)) {

                // Draw all node connections.
                foreach (MapNode node in _nodes) {
                    node.DrawConnections(connThickness);
                }

                // Draw the selection state's underlay.
                Game.Gui.GetSelectionState()?.DrawMapUnderlay(connThickness);

                // Draw the course to the destination node, animating the destination marker after it changes.
                if (Game.DestinationMapNode.Displayed != null) {
                    DrawCoursePath(Game.DestinationMapNode.Displayed);
                    // Goes from 0 at the moment the destination changes to 1 after
                    // DestNodeFromTime, blending the marker from its start color, scale and
                    // rotation to white, full size and no extra turn.
                    float destT = Mathx.InverseLerp((float)Game.DestinationChangedTime, (float)(Game.DestinationChangedTime + Rules.DestNodeFromTime), (float)App.Clock.Time);
                    Color destColor = Color.Lerp(Rules.DestNodeFromColor, Color.White, destT);
                    float destScale = Mathx.Lerp(Rules.DestNodeFromScale, 1f, destT);
                    Angle destRot = Angle.Lerp(Rules.DestNodeFromRot, Angle.Zero, destT);
                    Game.DestinationMapNode.Displayed.DrawDestination(camera.Node.UniformScale * destScale, camera.Node.Rotation + (float)destRot, destColor);
                }

                // Draw the selection around the current node.
                if (Game.Gui.RootWidget.SelfActive)
                    Game.CurrentMapNode.DrawSelection(camera.Node.UniformScale, camera.Node.Rotation);

                // Draw all nodes.
                Time? timeSinceJumpActivity =
                    Game.Gui.GetSelectionState() is MapFtlJumpState jumpState ?
                    App.Clock.Time - jumpState.TimeActivated :
                    (Time?)null;
                foreach (MapNode node in _nodes) {
                    node.Draw(connThickness, camera.Node.Rotation, timeSinceJumpActivity);
                    Game.Mode.DrawMapNodeExtras(node, connThickness, camera.Node.Rotation);
                }

                // Names are drawn under an orthographic projection pushed on top of the map
                // transform.
                using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics))) {
                    foreach (MapNode node in _nodes) {
                        node.DrawName(connThickness, camera.Node.Rotation, mouseNode == node, timeSinceJumpActivity.HasValue);
                    }
                }

                // Draw overlays.
                if (Game.Gui.RootWidget.SelfActive)
                    Game.Gui.GetSelectionState()?.DrawMapOverlay(connThickness);
            }
        }
        private void OnSwitchedSimulation(object sender, EventArgs e) {
            // A simulation switch can change jump rules or node state, so cached paths are
            // dropped.
            ClearPathfinderCaches();
        }
        private void ClearPathfinderCaches() {
            foreach (AStarPathfinder<MapNode> pathfinder in _pathfinders.Values) {
                pathfinder.ClearCache();
            }
        }
    }
}
