/*
 * Holds the serialized form of a blueprint door, namely its rules ID and its location, built from
 * either a live door or a DoorInfo.
 */
using Garvetix.Data;
using Garvetix.Ships.Doors;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Blueprints
{
	[ReflectiveSerialization( Explicit = true )]
	record struct DoorSaveData
	{
		/// <summary>
		/// Optional, and also read under the alias "IDString" when loading.
		/// </summary>
		[Serialize( Optional = true, AlternateAliases = new[] { "IDString" } )]
		public ID<DoorRules>? ID;
		[Serialize( Alias = "" )]
		public DoorLocation Location;

		public DoorSaveData( CommonBaseDoor door )
		{
			// The door is dereferenced straight away, so null is rejected with an explicit
			// exception.
			if( door is null )
			{
				throw new ArgumentNullException( nameof( door ) );
			}

			ID = door.Rules.ID;
			Location = door.Location;
		}

		public DoorSaveData( DoorInfo di )
		{
			ID = di.Rules.ID;
			Location = di.Location;
		}
	}
}
