/*
 * Describes one background style: its ID and name key, whether it is used in game or as a default,
 * colours, lighting, region size, plane distances, material and objects. Editing is explicit, so
 * only members marked Editable are offered to the editor; Reload applies the style to a running
 * game.
 */
using Garvetix.Data;
using Garvetix.Generators.Textures;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Backgrounds
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	class BackgroundStyleRules
	{
		[Serialize] 
		public ID<BackgroundStyleRules> ID;
		[Serialize]
		public Localization.KeyString NameKey;
		[Serialize] [Editable] 
		public bool InGameBackground;
		[Serialize(Optional = true)] [Editable] 
		public bool IsDefault;
		[Serialize(Optional = true), Editable(Nullable = true)]
		public Color? BaseColor;

		[Serialize(Optional = true), Editable(Nullable = true)]
		public TextureGenerator? StaticBackgroundTexture;

		[Serialize] 
		public Color GlobalAmbientLight;
		[Serialize] 
		public Color GlobalDiffuseLight;
		[Serialize] 
		public Color GlobalMinDiffuseLight;
		[Serialize] 
		public Color GlobalSpecularLight;

		[Serialize] [Editable] 
		public Vector2 RegionSize;

		[Serialize] [Editable] 
		public float NearPlaneDistance;
		[Serialize] [Editable] 
		public float FarPlaneDistance;

		[Serialize] [Editable] 
		public Material? Material;

		[Serialize] [ParallelDeserialize] [Editable]
		public BackgroundObjectRules[] Objects;

		//--------------------------------------------------------------------------------

		[GenericConstructor]
		BackgroundStyleRules(GenericSerialReader reader, ProgressTracker? pt)
		{
			using (var state = SerialState.BeginOperation(null))
			{
				// Registers this style on the serial state for the length of the read, so it can
				// be reached from the state while its own fields and objects are read.
				state.SetCustomObject<BackgroundStyleRules>(this);
				reader.ReflectiveRead(this, false, pt);
			}
		}

		//--------------------------------------------------------------------------------

		[Invokable]
		public void Reload()
		{
			// Does nothing unless the top state is a game root; there it sets this style as the
			// simulation's background, passing null as the second argument.
			if (App.Director.PeekState() is Game.GameRoot gameRoot)
			{
				gameRoot.Sim.Rendering.SetBackground(this, null);
			}
		}
	}
}
