/*
 * Models one node of the galaxy map: its location, name, simulation seed, a set of connections to
 * other nodes, and a strength value per faction. The controlling faction is not stored; each read
 * recomputes it as the strongest faction. Changes to location or to the controlling faction raise
 * the Moved and ControllingFactionChanged events, which FactionBordersRenderer uses to mark its
 * borders for refresh. The node also draws its sprite, name label and markers. It serves as a
 * camera focus target and tooltip source, and deserializes itself by reading its fields
 * reflectively and its connections by path.
 */
using Garvetix;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Garvetix.GalaxyMap;

[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences(ExcludeSerializers = new Type[] { typeof(BinarySerializer) })]
internal class MapNode : IFocusTarget, IGenericContentDeserializable, MapNodeManager.IMapNodeMembers, IComparable<MapNode>, IGameObjectToolTip
{
	// SetFactionStrength stores only positive values, and a zero removes the entry, so a missing
	// key reads as strength 0.
	[Serialize(ReadContentOnly = true, Optional = true, Alias = "FactionStrengths")]
	private Dictionary<ID<FactionRules>, float> _factionStrengths = new Dictionary<ID<FactionRules>, float>();

	private readonly TextRenderer _tr;

	// Random start angle per node, so node sprites do not all turn in step.
	private readonly float _rotOffset = (float)App.Rand.Direction();

	// Eases between 0 and 1 as the mouse enters or leaves the node; DrawName updates it each call.
	private float _mouseOverT;

	// Screen rectangle of the last drawn name, converted to world space; the tooltip rectangle is
	// taken from it.
	private Halfling.Geometry.RotRect _worldRect;

	private SimpleTextProvider _tooltipTextProvider;

	private Vector2 p_location;

	[Serialize(Optional = true)]
	public string Name { get; set; } = "";


	// Read = false keeps the reflective read from filling this set; ReadContentFrom reads it by
	// path instead. The set is ordered by CompareTo, that is by UniqueID, and is changed only
	// through the explicit IMapNodeMembers methods.
	[Serialize(Alias = "Connections", Read = false)]
	private readonly SortedSet<MapNode> _connections = new SortedSet<MapNode>();

	public GameRoot Game { get; private set; }

	public MapRoot Map => Game.Map;

	public MapRules Rules => Map.Rules;

	[Serialize]
	public Vector2 Location
	{
		get
		{
			return p_location;
		}
		set
		{
			// Assigning an equal location raises no event, so listeners see only real moves.
			if (!value.Equals(ref p_location))
			{
				p_location = value;
				this.Moved?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	[Serialize]
	public ObjectID UniqueID { get; private set; }

	ObjectID MapNodeManager.IMapNodeMembers.UniqueID
	{
		get
		{
			return UniqueID;
		}
		set
		{
			UniqueID = value;
		}
	}

	Vector2 MapNodeManager.IMapNodeMembers.Location
	{
		get
		{
			return Location;
		}
		set
		{
			Location = value;
		}
	}

	public IReadOnlyCollection<MapNode> Connections => _connections;

	[Serialize]
	public ulong SimSeed { get; private set; }

	public ID<FactionRules>? ControllingFaction
	{
		get
		{
			// Factions are checked in the order GameApp.Rules.Factions lists them, and the
			// comparison is strict, so on a tie the faction listed first wins. With A=2 and B=2,
			// and A listed first, A controls. Strengths for factions not in the rules are ignored,
			// and with no strengths at all the result is null.
			float str = float.NegativeInfinity;
			FactionRules best = null;
			using IEnumerator<FactionRules> enumerator = ((IEnumerable<FactionRules>)GameApp.Rules.Factions).GetEnumerator();
			while (enumerator.MoveNext())
			{
				FactionRules frules = enumerator.Current;
				if (_factionStrengths.TryGetValue(frules.ID, out float val) && val > str)
				{
					str = val;
					best = frules;
				}
			}
			if (best != null)
			{
				return best.ID;
			}
			return null;
		}
	}

	public IReadOnlyDictionary<ID<FactionRules>, float> FactionStrengths => _factionStrengths;

	public event EventHandler<EventArgs> Moved;

	public event EventHandler<EventArgs> ControllingFactionChanged;

	public MapNode(GameRoot game, Vector2 loc, string name, ulong simSeed)
		: this()
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		Game = game;
		// No handlers can be attached yet, so the Moved event raised by this assignment reaches no
		// one.
		Location = loc;
		Name = name ?? "";
		SimSeed = simSeed;
	}

	protected MapNode()
	{
		_tr = new TextRenderer("", IntVector2.Zero, PerformanceMode.Static);
		_tr.Font = WidgetRules.Instance.ShadowFont;
		_tr.Color = WidgetRules.Instance.Label.TextRenderer.Color;
		_tr.FontSize = GameApp.Rules.GalaxyMap.NodeNameFontSize;
		_tr.XmlFormatting = true;
		_tr.InternalLineAlignment = VAlignment.Center;
	}

	void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker progressTracker, MemberInfo member)
	{
		// The game comes from the serialization operation's custom object, so that object must be
		// set before a node is read.
		Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
		reader.ReflectiveRead(this, false, null, null);
		if (reader.HasValueAt("Connections"))
		{
			reader.ReadContentFromPath("Connections", _connections, ReadFlags.None, null, null);
		}
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		UniqueID.GetIntegrityHash(iHash);
		Location.GetIntegrityHash(iHash);
		SimSeed.GetIntegrityHash(iHash);
		// Connections are hashed in UniqueID order, which is fixed by the sorted set, so equal
		// maps give equal hashes. The name and faction strengths are not part of the hash.
		_connections.Count.GetIntegrityHash(iHash);
		foreach (MapNode conn in _connections)
		{
			conn.Location.GetIntegrityHash(iHash);
		}
	}

	public void DrawConnections(float scale)
	{
		foreach (MapNode connection in Connections)
		{
			// LineUPerLength sits on the shared rules object, so it is scaled only for this line
			// and restored right after, before the next connection draws.
			float prevLPL = Rules.ConnectionLine.LineUPerLength;
			Rules.ConnectionLine.LineUPerLength *= scale;
			Rules.ConnectionLine.Draw(Location, connection.Location, Halfling.Graphics.Color.White, 0f, scale, (float)App.Clock.Time * Rules.ConnectionLinePulseSpeed, true, true, true);
			Rules.ConnectionLine.LineUPerLength = prevLPL;
		}
	}

	/// <summary>
	/// Draws the node's sprite (the unvisited one where the game mode shows the node unvisited),
	/// turning slowly from its random start, at a size that stays the same on screen. While an FTL
	/// jump is being chosen, the nodes that can be jumped to pulse.
	/// </summary>
	public void Draw(float scale, Direction camRot, Time? timeSinceJumpActivity)
	{
		ISprite sprite = !Game.Mode.ShowNodeUnvisited(this) || Rules.NodeUnvisitedSprite == null ? Rules.NodeSprite : Rules.NodeUnvisitedSprite;
		// The angle grows linearly with clock time from the node's random offset.
		Direction rot = new Direction(_rotOffset + (float)Rules.NodeSpriteRotSpeed * (float)App.Clock.Time);
		DrawSprite(sprite, sprite.Size * scale, rot, Color.White);

		if (timeSinceJumpActivity is Time t && Rules.NodeFtlPulseSprite != null && Rules.NodeFtlPulseInterval > 0 && Map.Nodes.CanJumpTo(this))
		{
			// One pulse per interval, growing and fading as it goes.
			float pulseT = Mathx.Wrap((float)t, Rules.NodeFtlPulseInterval) / Rules.NodeFtlPulseInterval;
			// Assuming Wrap takes the remainder, an interval of 2 at t = 5 gives pulseT = 0.5,
			// halfway through both the scale and alpha ranges.
			float pulseScale = Mathx.Lerp(Rules.NodeFtlPulseScaleRange, pulseT);
			var color = new Color(1f, 1f, 1f, Mathx.Lerp(Rules.NodeFtlPulseAlphaRange, pulseT));
			DrawSprite(Rules.NodeFtlPulseSprite, Rules.NodeFtlPulseSprite.Size * scale * pulseScale, camRot, color);
		}
	}

	/// <summary>
	/// Draws the node's text beside it (the game mode's text for the node: its name, and its
	/// controlling faction), under the orthographic projection the caller pushed: the text sits at
	/// the node plus the world offset, moved by the pixel offset. It fades out across
	/// NodeNameFadeRange as the view zooms out, unless the mouse is over the node or a jump is
	/// being chosen, and shows fully while the mouse is over it.
	/// </summary>
	public void DrawName(float scale, Direction camRot, bool mouseOver, bool jumpActive)
	{
		float lerpTime = (float)Rules.NodeNameMouseOverLerpTime;
		// MoveToward steps by DeltaTime / lerpTime, so a full fade takes lerpTime seconds; a lerp
		// time of zero or less snaps straight to the target.
		_mouseOverT = lerpTime > 0
			? Mathx.MoveToward(_mouseOverT, mouseOver ? 1f : 0f, App.Clock.DeltaTime / lerpTime)
			: (mouseOver ? 1f : 0f);
		// If the zoom puts scale a quarter of the way through NodeNameFadeRange and the mouse is
		// away, alpha is 0.75.
		float alpha = jumpActive ? 1f : Mathx.Max(1f - Mathx.InverseLerp(Rules.NodeNameFadeRange, scale), _mouseOverT);
		// Returning here also leaves _worldRect as it was at the last drawn label.
		if (alpha <= 0f || string.IsNullOrEmpty(Name))
			return;

		Vector2 worldLoc = Location + Rules.NodeNameWorldOffset.RotateAroundOrigin(camRot) * scale;
		Vector2 screenLoc = Map.Viewport.TransformScreenPointFromWorld(worldLoc) + Rules.NodeNamePixelOffset * GuiRoot.GlobalUIScale;
		using (TempStringBuilder.Alloc(out StringBuilder sb))
		{
			Game.Mode.GetMapNodeText(this, sb);
			_tr.Text = sb.ToString();
		}
		Color color = WidgetRules.Instance.Label.TextRenderer.Color;
		color.A *= alpha;
		_tr.Color = color;
		Vector2 textSize = _tr.TextSize;
		// The label is centred horizontally on the screen point, and its top edge sits at that
		// point.
		_tr.Rect = new IntRect((int)(screenLoc.X - textSize.X / 2), (int)screenLoc.Y, (int)Mathx.Ceiling(textSize.X), (int)Mathx.Ceiling(textSize.Y));
		_tr.Draw();

		// The tooltip is placed beside the name, so its rectangle is kept in world coordinates.
		_worldRect = Map.Viewport.TransformScreenShapeToWorld(new Halfling.Geometry.RotRect((Rect)_tr.Rect, Direction.Zero));
	}

	/// <summary>
	/// The marker of the current node: a pulse that grows and changes color once per
	/// CurNodePulseInterval.
	/// </summary>
	public void DrawSelection(float scale, Direction camRot)
	{
		// A pulse interval of zero or less pins t at 1, so the marker stays at its end scale and
		// colour.
		float t = Rules.CurNodePulseInterval > Time.Zero
			? Mathx.Wrap((float)App.Clock.Time, (float)Rules.CurNodePulseInterval) / (float)Rules.CurNodePulseInterval
			: 1f;
		float pulseScale = Mathx.Lerp(Rules.CurNodeBeginScale, Rules.CurNodeEndScale, t);
		Color color = Color.Lerp(Rules.CurNodeBeginColor, Rules.CurNodeEndColor, t);
		DrawSprite(Rules.CurNodeSprite, Rules.UnscaledCurNodeWorldSize * scale * pulseScale, camRot, color);
	}

	/// <summary>
	/// The marker of the destination node, pulsing like the current node's, times the color given.
	/// </summary>
	public void DrawDestination(float scale, Direction rot, Color colorFactor)
	{
		float t = Rules.DestNodePulseInterval > Time.Zero
			? Mathx.Wrap((float)App.Clock.Time, (float)Rules.DestNodePulseInterval) / (float)Rules.DestNodePulseInterval
			: 1f;
		float pulseScale = Mathx.Lerp(Rules.DestNodeBeginScale, Rules.DestNodeEndScale, t);
		Color color = Color.Lerp(Rules.DestNodeBeginColor, Rules.DestNodeEndColor, t) * colorFactor;
		DrawSprite(Rules.DestNodeSprite, Rules.UnscaledDestNodeWorldSize * scale * pulseScale, rot, color);
	}

	// Builds a quad of the given size centred on the node and rotates it about the node; a null
	// sprite draws nothing.
	void DrawSprite(ISprite sprite, Vector2 size, Direction rot, Color color)
	{
		if (sprite == null)
			return;
		var vertex = new Vector2P2C4(Location - size / 2, Location + size / 2, color);
		vertex.Rotate(rot, Location);
		sprite.Draw(App.Graphics, (LayeredDepth)0f, vertex);
	}

	// A null node sorts before every node; all other nodes are ordered by UniqueID, and this order
	// sorts _connections.
	public int CompareTo(MapNode other)
	{
		if (other == null)
		{
			return 1;
		}
		return UniqueID.CompareTo(other.UniqueID);
	}

	public bool IsConnectedTo(MapNode node)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		// The sorted set matches by CompareTo, so any node with the same UniqueID counts as
		// connected.
		return _connections.Contains(node);
	}

	void MapNodeManager.IMapNodeMembers.AddConnection(MapNode other)
	{
		_connections.Add(other);
	}

	void MapNodeManager.IMapNodeMembers.RemoveConnection(MapNode other)
	{
		_connections.Remove(other);
	}

	void MapNodeManager.IMapNodeMembers.ClearConnections()
	{
		_connections.Clear();
	}

	public float GetFactionStrength(ID<FactionRules> faction)
	{
		_factionStrengths.TryGetValue(faction, out var val);
		return val;
	}

	public void SetFactionStrength(ID<FactionRules> faction, float strength, bool clearOthers = false)
	{
		if (strength < 0f)
		{
			throw new ArgumentOutOfRangeException("strength", "Strength must be non-negative.");
		}
		// The controlling faction is compared before and after the change, so the event fires only
		// when control changes hands. With A=3 and B=1, setting B to 4 fires it, while setting B
		// to 2 does not. With clearOthers, every entry is dropped first, the given faction
		// included.
		ID<FactionRules>? prevFaction = ControllingFaction;
		if (clearOthers)
		{
			_factionStrengths.Clear();
		}
		if (strength > 0f)
		{
			_factionStrengths[faction] = strength;
		}
		else
		{
			_factionStrengths.Remove(faction);
		}
		ID<FactionRules>? nowFac = ControllingFaction;
		if (nowFac != prevFaction)
		{
			this.ControllingFactionChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public void ClearAllFactionStrengths()
	{
		// The event fires only if some faction controlled the node before the clear.
		ID<FactionRules>? prevFaction = ControllingFaction;
		_factionStrengths.Clear();
		ID<FactionRules>? nowFac = ControllingFaction;
		if (nowFac != prevFaction)
		{
			this.ControllingFactionChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public async void FocusCamera()
	{
		// When the map is hidden, it is shown first, and the method waits on Game.UntilInput(1)
		// until the map display factor reaches 1, so the camera focus runs only once the map is
		// fully shown.
		if (!Game.ShowMap)
		{
			Game.ShowMap = true;
			while (Game.MapDisplayFactor < 1f)
			{
				await Game.UntilInput(1);
			}
		}
		Game.Map.ViewController.FocusOn(this, false, true, false, false, false, false, true, true);
	}

	public MissionAssociation GetMissionAssociation(out Mission mission)
	{
		// Only the career mode has missions; any other mode gives None and a null mission.
		CareerGameModeManager careerRoot = Game.Mode as CareerGameModeManager;
		if (careerRoot != null)
		{
			return careerRoot.Missions.GetMissionAssociation(this, out mission);
		}
		mission = null;
		return MissionAssociation.None;
	}

	Vector2 IFocusTarget.WorldCenter
	{
		get
		{
			return Location;
		}
	}

	Vector2 IFocusTarget.WorldVelocity
	{
		get
		{
			// Nodes report no motion to the camera.
			return Vector2.Zero;
		}
	}

	bool IFocusTarget.ExistsInScene(SceneRoot scene)
	{
		// Counts as in the scene only when the scene is this node's own map.
		return Map == scene;
	}

	bool IFocusTarget.IsSignificant => true;

	ITextProvider IGameObjectToolTip.ToolTipText
	{
		get
		{
			// One text provider is created and then reused, with its text updated on each read; a
			// null tip from the game mode gives no tooltip.
			string gmTip = Game.Mode.GetMapNodeToolTip(this);
			if (gmTip != null)
			{
				if (_tooltipTextProvider != null)
				{
					_tooltipTextProvider.Text = gmTip;
				}
				else
				{
					_tooltipTextProvider = new SimpleTextProvider(gmTip, this);
				}
				return _tooltipTextProvider;
			}
			return null;
		}
	}

	Halfling.Geometry.RotRect IGameObjectToolTip.WorldRect
	{
		get
		{
			// A zero-size rectangle at Corner2 of the name label's world rectangle, so the tooltip
			// anchors to where the label was last drawn.
			Vector2 corner2 = _worldRect.Corner2;
			return new Halfling.Geometry.RotRect(ref corner2, ref Vector2.Zero, Direction.Zero);
		}
	}

	bool IGameObjectToolTip.IsValid => true;
}
