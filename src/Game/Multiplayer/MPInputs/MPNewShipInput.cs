/*
 * Spawns a new ship for a player at a location. Execute rejects a sender whose index differs from
 * PlayerIndex unless forced, and rejects the input when the mode refuses a start there. It then
 * builds the ship from its rules, optionally replaces its roles and paint, adds it to the sim and
 * records it as the sender's cull lock. For the local sender it also sets the local cull lock, and
 * later selects the ship and opens the build toolbox.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "NewShip")]
class MPNewShipInput : MPInput
{
    [Serialize]
    public ID<ShipRules> RulesID {get; private set;}
    
    [Serialize]
    public string ShipName {get; private set;}
    
    [Serialize]
    public int PlayerIndex {get; private set;}
    
    [Serialize]
    public Vector2 Location {get; private set;}
    
    /// <summary>
    /// The paint scheme may be null, so it uses the nullable serializer in both directions.
    /// </summary>
    [Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
    public PaintScheme InitialPaintScheme {get; private set;}
    
    [Serialize(ReadContentOnly = true)]
    public List<Role> InitialRoles {get; } = new();

    private MPNewShipInput() { }

    public MPNewShipInput(ID<ShipRules> rulesID, string shipName, int playerIndex, Vector2 location, 
                          IEnumerable<Role> initialRoles, PaintScheme initPaintScheme)
    {
        RulesID = rulesID;
        ShipName = shipName;
        PlayerIndex = playerIndex;
        Location = location;
        InitialPaintScheme = initPaintScheme;
        
        if (initialRoles != null)
        {
            InitialRoles.AddRange(initialRoles);
        }
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        // Without force, a player can only spawn a ship for their own index.
        if (!force && PlayerIndex != playerIndex)
        {
            return;
        }

        if (!game.Sim.Mode.AllowStartNewShip(playerIndex, Location, out _))
        {
            return;
        }
        
        var rules = GameApp.Rules.GetShipRules(RulesID);
        var addedShip = new Ship(rules, ShipName, PlayerIndex);
        
        addedShip.Location = Location;
        
        if (InitialRoles.Count > 0)
        {
            // Default roles are replaced only when roles were supplied; an empty list keeps the
            // ship's defaults.
            addedShip.Roles.ClearRoles();
            
            foreach (var role in InitialRoles)
            {
                // Each clone gets int.MinValue plus the current role count: the first gets
                // int.MinValue, the second int.MinValue + 1, and so on.
                addedShip.Roles.AddRole(role.Clone(int.MinValue + addedShip.Roles.Count));
            }
        }
        
        if (InitialPaintScheme != null)
        {
            addedShip.Metadata.SetPaintScheme(InitialPaintScheme, true, true);
        }
        
        game.Sim.Ships.Add(addedShip);
        
        // The cull lock is keyed by the sender's ID, not by PlayerIndex.
        game.Sim.Mode.CullLocks[playerID] = addedShip;
        
        if (playerID == game.NetManager.LocalPlayerID)
        {
            game.Mode.LocalCullLock = addedShip;
            OpenBuildToolbox(game, addedShip);
        }
    }

    /// <summary>
    /// Runs as async void and resumes only once game.UntilInput(1) completes, so the selection and
    /// toolbox change happen after Execute has returned.
    /// </summary>
    private static async void OpenBuildToolbox(GameRoot game, Ship ship)
    {
        await game.UntilInput(1);
        
        game.Sim.PlayerInput.SelectSingleShip(ship);
        
        game.Gui.ShipGui.BuildToolbox.SelfActive = true;
    }
}
