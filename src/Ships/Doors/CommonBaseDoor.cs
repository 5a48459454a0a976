using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Ships.Doors;

/// <summary>
/// Shared base of Door, BlueprintDoor and DestroyedDoor: the door's rules and location, and the ship
/// whose door manager holds it. The manager sets Ship through ICommonBaseDoorMembers; the door hears
/// of it through OnAttached, after Ship is set, and OnDetaching, while Ship is still set.
/// </summary>
internal abstract class CommonBaseDoor : CommonBaseDoorsManager<CommonBaseDoor, CommonBasePart>.ICommonBaseDoorMembers
{
	public DoorRules Rules { get; }

	public DoorLocation Location { get; }

	/// <summary>
	/// Null while the door is in no door manager.
	/// </summary>
	public Ship? Ship { get; private set; }

	public SimRoot? Sim => Ship?.Sim;

	/// <summary>
	/// The middle of the door's edge, in ship coordinates.
	/// </summary>
	public Vector2 LocalCenter => Location.Center;

	public Vector2 DetWorldCenter => Ship!.DetTransformPointToWorld(LocalCenter);

	protected CommonBaseDoor(DoorRules rules, DoorLocation loc)
	{
		Rules = rules ?? throw new ArgumentNullException(nameof(rules));
		Location = loc;
	}

	Ship CommonBaseDoorsManager<CommonBaseDoor, CommonBasePart>.ICommonBaseDoorMembers.Ship
	{
		set
		{
			if (value is null)
			{
				if (Ship is not null)
				{
					OnDetaching();
					Ship = null;
				}
			}
			else
			{
				Ship = value;
				OnAttached();
			}
		}
	}

	protected abstract void OnAttached();

	protected abstract void OnDetaching();
}
