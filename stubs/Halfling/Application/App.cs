// Stands in for the missing Halfling engine: the static facade App that reaches the running app's services.
using Halfling.Application;
using Halfling.Audio;
using Halfling.Developer;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.ObjectBits;
using Halfling.Random;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using Halfling.Windows;

namespace Halfling;

/// <summary>
/// The services of the running application. GenericAppWithSettings fills them in as it starts;
/// a test can fill them in itself through <see cref="Setters"/> without starting an app.
/// </summary>
public static class App
{
	public static GraphicsManager Graphics { get; private set; } = null!;
	public static Director Director { get; private set; } = null!;
	/// <summary>Made with the class, as <see cref="Input"/> is: the game's static input bindings time double clicks by it.</summary>
	public static Clock Clock { get; private set; } = new Clock();
	public static AudioManager Audio { get; private set; } = null!;
	/// <summary>Made with the class, so that the game's static input bindings can be made before the app starts.</summary>
	public static InputManager Input { get; private set; } = new InputManager();
	public static MouseInput Mouse => Input.Mouse;
	public static KeyboardInput Keyboard => Input.Keyboard;
	public static Window Window { get; private set; } = null!;
	public static Platform Platform { get; private set; } = null!;
	public static Rand Rand { get; private set; } = null!;
	public static Preferences Preferences { get; private set; } = null!;
	public static UserSettings? UserSettings { get; private set; }
	public static DeveloperTools Dev { get; private set; } = null!;
	public static ObjectTextSerializer ObjectTextSerializer { get; private set; } = null!;
	public static ObjectBitsSerializer ObjectBitsSerializer { get; private set; } = null!;
	public static BinarySerializer BinarySerializer { get; private set; } = null!;
	public static ScriptManager Scripts { get; private set; } = new ScriptManager();

	/// <summary>Sets the services (the app while it starts, or a test).</summary>
	public static AppSetters Setters { get; } = new AppSetters();

	public sealed class AppSetters
	{
		internal AppSetters() { }

		public GraphicsManager Graphics { get => App.Graphics; set => App.Graphics = value; }
		public Director Director { get => App.Director; set => App.Director = value; }
		public Clock Clock { get => App.Clock; set => App.Clock = value; }
		public AudioManager Audio { get => App.Audio; set => App.Audio = value; }
		public InputManager Input { get => App.Input; set => App.Input = value; }
		public Window Window { get => App.Window; set => App.Window = value; }
		public Platform Platform { get => App.Platform; set => App.Platform = value; }
		public Rand Rand { get => App.Rand; set => App.Rand = value; }
		public Preferences Preferences { get => App.Preferences; set => App.Preferences = value; }
		public UserSettings? UserSettings { get => App.UserSettings; set => App.UserSettings = value; }
		public DeveloperTools Dev { get => App.Dev; set => App.Dev = value; }
		public ObjectTextSerializer ObjectTextSerializer { get => App.ObjectTextSerializer; set => App.ObjectTextSerializer = value; }
		public ObjectBitsSerializer ObjectBitsSerializer { get => App.ObjectBitsSerializer; set => App.ObjectBitsSerializer = value; }
		public BinarySerializer BinarySerializer { get => App.BinarySerializer; set => App.BinarySerializer = value; }
		public ScriptManager Scripts { get => App.Scripts; set => App.Scripts = value; }
	}
}
