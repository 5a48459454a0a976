using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Sensors;

internal class Sensor : OperationalPartComponent
{
    public SensorRules Rules { get; }

    public Sensor(SensorRules rules) : base(rules)
    {
        Rules = rules;
    }

    /// <summary>
    /// Subscribes only when the sight or radar radius can be buffed. Removal checks the same
    /// condition, so handlers stay balanced.
    /// </summary>
    protected override void OnAddedToPart2(Part part)
    {
        if (Rules.SightRadius.IsBuffable || Rules.RadarRadius.IsBuffable)
        {
            part.BuffAdded += OnBuffsChanged;
            part.BuffUpdated += OnBuffsChanged;
            part.BuffRemoved += OnBuffsChanged;
        }
    }

    protected override void OnRemovedFromPart2(Part part)
    {
        if (Rules.SightRadius.IsBuffable || Rules.RadarRadius.IsBuffable)
        {
            part.BuffAdded -= OnBuffsChanged;
            part.BuffUpdated -= OnBuffsChanged;
            part.BuffRemoved -= OnBuffsChanged;
        }
    }
    
    /// <summary>
    /// Only sight- and radar-radius buffs clear caches. A non-operational sensor is not in the
    /// manager, so its buffs do not matter.
    /// </summary>
    private void OnBuffsChanged(BuffType buffType, float buffValue)
    {
        if ((buffType == Rules.SightRadius.BuffType || buffType == Rules.RadarRadius.BuffType) && IsOperational)
        {
            Ship.Sensors.ClearCaches();
        }
    }

    /// <summary>
    /// Becoming operational or not is what adds the sensor to, or removes it from, the ship's range
    /// calculations.
    /// </summary>
    protected override void OnOperational()
    {
        ((ISensorManagerMembers)Ship.Sensors).AddSensor(this);
    }
    
    protected override void OnNonOperational()
    {
        ((ISensorManagerMembers)Ship.Sensors).RemoveSensor(this);
    }

    public interface ISensorManagerMembers
    {
        void AddSensor(Sensor s);
        void RemoveSensor(Sensor s);
    }
}
