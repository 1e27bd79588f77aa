// The game's start on the stand-in engine: it does the engine's part (the start-up call, the
// scenes that the .tscn files would hold, Qodot's build, frames and the keyboard) and reads
// commands from standard input, one a line.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;
using Properties = Godot.Collections.Dictionary;

namespace Roguethief.Example;

public static class Game
{
	/// <summary>
	/// Keys under which Open registers the two scene builders; ChangeSceneToFile and
	/// ReloadCurrentScene later look scenes up by these exact strings.
	/// </summary>
	public const string MainMenuPath = "res://scenes/main_menu.tscn", WorldPath = "res://scenes/game_world.tscn";
	/// <summary>
	/// Each layer is its own power of two, so layers combine with |. For example, WorldLayer |
	/// PlayerLayer is 5, and it matches the world and the player but not items, guards or noises.
	/// </summary>
	public const uint WorldLayer = 1, ItemLayer = 2, PlayerLayer = 4, GuardLayer = 8, NoiseLayer = 16;

	/// <summary>
	/// Action names come from the embedded project.godot. From the "[input]" line on, each line
	/// that ends in "={" gives a name with those two characters cut, so a line "x={" yields "x".
	/// "ui_cancel" is then appended. Main rejects press, release and tap commands whose action is
	/// not in this list.
	/// </summary>
	public static readonly string[] Actions = new StreamReader(typeof(Game).Assembly.GetManifestResourceStream("project.godot")).ReadToEnd()
		.Split('\n').SkipWhile(line => line != "[input]").Where(line => line.EndsWith("={")).Select(line => line[..^2]).Append("ui_cancel").ToArray();

	// The engine's call into the native export godotsharp_game_main_init.
	public static unsafe godot_bool Start()
	{
		// The pointer type (three IntPtr, an int, a godot_bool result) has to match
		// InitializeFromGameProject's parameters and return type exactly, since the call goes
		// through a raw function pointer with no checking.
		var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)typeof(GodotPlugins.Game.Main)
			.GetMethod("InitializeFromGameProject", BindingFlags.NonPublic | BindingFlags.Static).MethodHandle.GetFunctionPointer();
		return init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);
	}

	/// <summary>
	/// A new tree has no current scene until a frame runs, because SceneTree.Step swaps scenes only
	/// at the end of a frame. The single Frame here makes CurrentScene the requested scene before
	/// Open returns.
	/// </summary>
	public static SceneTree Open(string scene)
	{
		var tree = new SceneTree();
		tree.Scenes[MainMenuPath] = new PackedScene(MainMenu);
		tree.Scenes[WorldPath] = new PackedScene(World);
		tree.ChangeSceneToFile(scene);
		Frame(tree);
		return tree;
	}

	/// <summary>
	/// The name is set before AddChild so that _EnterTree and _Ready see it when the parent is
	/// already in a tree. In World and Player the parents are not yet in a tree, so those calls
	/// wait until the scene is added to the root.
	/// </summary>
	static T Add<T>(Node parent, string name, T node) where T : Node
	{
		node.Name = name;
		parent.AddChild(node);
		return node;
	}

	/// <summary>
	/// The shape is put into the body before the body goes into the parent. The box is centred on
	/// offset in the body's own space, so offset (0,-0.5,0) with a height of 1 puts the box's top
	/// at the body's origin.
	/// </summary>
	static T Box<T>(Node parent, string name, T body, Vector3 size, Vector3 offset = default) where T : Node3D
	{
		Add(body, "Shape", new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Position = offset });
		return Add(parent, name, body);
	}

	/// <summary>
	/// Arguments alternate key and value: Props("a", "1", "b", "2") gives {a: 1, b: 2}. An odd
	/// count makes pairs[i + 1] run past the end and throw. A repeated key throws from
	/// Dictionary.Add.
	/// </summary>
	public static Properties Props(params string[] pairs)
	{
		var properties = new Properties();
		for (int i = 0; i < pairs.Length; i += 2)
		{
			properties.Add(pairs[i], pairs[i + 1]);
		}
		return properties;
	}

	static Node MainMenu()
	{
		var menu = new MainMenu { Name = "MainMenu" };
		var play = Add(menu, "Play", new Button());
		Add(menu, "Quit", new Button()).Pressed += menu.ExitGame;
		play.Pressed += menu.PlayGame;
		menu.InitialSelection = play;
		menu.Animator = Add(menu, "Animator", new AnimationPlayer { Autoplay = "intro" });
		// "intro" is 3 seconds long and has no calls, so at 1/60 s a frame it ends after 180
		// frames. It starts from the Autoplay setting when the animator's _Ready runs as the menu
		// enters the tree.
		menu.Animator.Add("intro", 3);
		return menu;
	}

	// A map as Qodot builds it: held back from processing until it is laid out, with its worldspawn.
	public static Node3D Map(Node shuffler, string mapName, Properties worldspawn, Vector3 at, Vector3 floorSize, Vector3 floorCenter)
	{
		// ProcessMode Disabled stops this map, and every descendant left on Inherit, from getting
		// _Input, _PhysicsProcess and _Process until some code changes the map's mode.
		var map = Add(shuffler, mapName, new Node3D { Position = at, ProcessMode = Node.ProcessModeEnum.Disabled });
		map.Set("map_name", mapName);
		// The floor is a box of floorSize centred on floorCenter. The root map's 20×1×20 floor
		// centred at y -0.5 spans y -1 to 0, so walking height is y 0.
		Box(map, "entity_0_worldspawn", new Worldspawn { properties = worldspawn }, floorSize, floorCenter);
		return map;
	}

	static ItemThrowable Item(Node parent, string name, string displayName, Vector3 at)
	{
		// Each item is a 0.3 m cube on ItemLayer, with an empty mesh child named after the item.
		var item = new ItemThrowable { ItemDisplayName = displayName, Position = at, CollisionLayer = ItemLayer };
		Add(item, name, new MeshInstance3D());
		return Box(parent, name, item, Vector3.One * 0.3f);
	}

	static Node World()
	{
		var world = new Node3D { Name = "GameWorld" };
		var qodot = Add(world, "QodotMap", new QodotBuildWatcher());
		var shuffler = Add(world, "World", new WorldLayoutShuffler());
		// Game.Frame raises BuildComplete through BuildCompletedProxy, so the shuffler's Layout
		// runs only after the world's first complete frame.
		qodot.Connect(QodotBuildWatcher.SignalName.BuildComplete, Callable.From(shuffler.Layout));
		shuffler.Connect(WorldLayoutShuffler.SignalName.ShufflingDone, Callable.From(() => GD.Print("Layout done")));

		var root = Map(shuffler, "RootMap", Props("rngbucket", "", "max_connectors", "1"), Vector3.Zero, new Vector3(20, 1, 20), new Vector3(0, -0.5f, 0));
		// The wall is 3 m tall centred at y 1.5, so it spans the floor up to y 3, and 0.4 m thick,
		// spanning z -6.4 to -6.0.
		Box(root, "entity_1_wall", new StaticBody3D { Position = new Vector3(0, 1.5f, -6.2f) }, new Vector3(20, 3, 0.4f));
		Box(root, "entity_2_pillar", new StaticBody3D { Position = new Vector3(-4, 1.5f, 4) }, new Vector3(0.4f, 3, 2));
		// The shelf's top is at y 1.55 (1.5 plus half of 0.1). The items below sit at y 1.71, so
		// each 0.3 m cube's bottom is at 1.56, 0.01 above the shelf and within its z range of -3
		// to 3.
		Box(root, "entity_3_shelf", new StaticBody3D { Position = new Vector3(1.5f, 1.5f, 0) }, new Vector3(0.6f, 0.1f, 6));
		// The underside of this 1 m-thick box is at y 1.0, lower than the player's 1.9 m cylinder.
		Box(root, "entity_4_low_ceiling", new StaticBody3D { Position = new Vector3(-8, 1.5f, 8) }, new Vector3(4, 1, 4));
		// The step is 0.2 m high, so its top is at y 0.2.
		Box(root, "entity_5_step", new StaticBody3D { Position = new Vector3(8, 0.1f, -2) }, new Vector3(4, 0.2f, 4));
		Add(root, "entity_6_light", new OmniLight3D { Position = new Vector3(-6, 2.5f, 4), ShadowEnabled = true });
		// Turning by -π/2 about the X axis swings the light's forward -Z onto -Y, so the spot
		// points straight down. From y 3 its 6 m range reaches the floor.
		Add(root, "entity_7_spot", new SpotLight3D { Position = new Vector3(6, 3, 4), Basis = new Basis(Vector3.Right, -Mathf.Pi / 2), SpotAngle = 30, SpotRange = 6 });
		// Both connectors draw from the "rooms" bucket, which the two small maps declare as their
		// rngbucket below. Only conn_a carries forced_connector. Each replacer entity that follows
		// targets one connector by targetname.
		Add(root, "entity_8_RoomConnector", new ConnectingRoomOrigin { Position = new Vector3(0, 0, -10), properties = Props("targetname", "conn_a", "spawn_from_rngbucket", "rooms", "forced_connector", "true") });
		Add(root, "entity_9_RoomConnector", new ConnectingRoomOrigin { Position = new Vector3(0, 0, 10), properties = Props("targetname", "conn_b", "spawn_from_rngbucket", "rooms") });
		Add(root, "entity_10_RoomConnectorReplacer", new Node3D()).Set("properties", Props("target", "conn_a"));
		Add(root, "entity_11_RoomConnectorReplacer", new Node3D()).Set("properties", Props("target", "conn_b"));
		// p1 and p2 name each other as target, so PatrolPoint.Next never returns null along this
		// route: p1, p2, p1, and so on.
		Add(root, "entity_12_patrol", new PatrolPoint { Position = new Vector3(-4, 0, -3), properties = new() { { "targetname", "p1" }, { "target", "p2" } } });
		Add(root, "entity_13_patrol", new PatrolPoint { Position = new Vector3(4, 0, -3), properties = new() { { "targetname", "p2" }, { "target", "p1" } } });
		// The guard starts on p1's position, (-4, 0, -3), with p1 as its target.
		Guard(root);

		var paint = Item(root, "paint_can", "Paint can", new Vector3(1.5f, 1.71f, 0));
		paint.HitSpawnable = new PackedScene(() => new FadeOnWall { Name = "Paint", FadeSeconds = 2 });
		Item(root, "silver_key", "Silver key", new Vector3(1.5f, 1.71f, 1)).OpenSilverDoor = true;
		Item(root, "golden_key", "Golden key", new Vector3(1.5f, 1.71f, 2)).OpenGoldenDoor = true;
		Item(root, "diamond", "Diamond", new Vector3(1.5f, 1.71f, -1));
		// Doors are 0.2 m thick at z -5.8, spanning -5.9 to -5.7, which leaves a 0.1 m gap to the
		// wall's front face at z -6.0.
		Box(root, "entity_14_silver_door", new Door { IsSilver = true, Freeze = true, Position = new Vector3(-3, 1.5f, -5.8f) }, new Vector3(2, 3, 0.2f));
		Box(root, "entity_15_golden_door", new Door { IsGolden = true, Freeze = true, Position = new Vector3(-7, 1.5f, -5.8f) }, new Vector3(2, 3, 0.2f));
		// The receiver's mask is ItemLayer alone, so only item bodies can be detected by this 2 m
		// cube.
		var receiver = Box(root, "entity_16_receiver", new DiamondReceiver { Position = new Vector3(4, 1, -5), CollisionMask = ItemLayer }, Vector3.One * 2);

		foreach (var (name, x) in new[] { ("RoomA", 100), ("RoomB", 200) })
		{
			// The rooms are placed at x 100 and 200, far from the root map's 20 m floor. Each
			// floor spans local z -4 to 0 because its centre is shifted by -2.
			Map(shuffler, name, Props("rngbucket", "rooms"), new Vector3(x, 0, 0), new Vector3(4, 1, 4), new Vector3(0, -0.5f, -2));
		}

		var player = Player(world);
		// Reaching the receiver's WinGame starts the player's fade-out, and fade_out's call at 2 s
		// then runs Faded.
		receiver.Connect(DiamondReceiver.SignalName.WinGame, Callable.From(player.FadeOut));
		return world;
	}

	static void Guard(Node map)
	{
		var guard = Add(map, "entity_17_guard", new GuardChar { Position = new Vector3(-4, 0, -3), Freeze = true, CollisionLayer = GuardLayer, properties = new() { { "target", "p1" } } });
		// The 1.8 m cylinder is raised by half its height, 0.9, so its base sits at the guard's
		// origin on the floor.
		Add(guard, "Shape", new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.4f, Height = 1.8f }, Position = new Vector3(0, 0.9f, 0) });
		guard.CharacterVisual = Add(guard, "CharacterVisual", new Node3D());
		// Eyes and EyeCast hang under CharacterVisual, so they turn with it. Eyes detect only
		// PlayerLayer bodies, and the three ranges run 10, 6 and 4 m.
		guard.Eyes = Add(guard.CharacterVisual, "Eyes", new PlayerWatcher { Position = new Vector3(0, 1.2f, 0), CollisionMask = PlayerLayer, VisiblePlayerRange = 10, BarelyVisiblePlayerRange = 6, InShadowPlayerRange = 4 });
		Add(guard.Eyes, "Sight", new CollisionShape3D { Shape = new SphereShape3D() });
		// The mask WorldLayer | PlayerLayer is 5, so this ray can be stopped by either walls or
		// the player.
		Add(guard.Eyes, "EyeRay", new RayCast3D { TargetPosition = Vector3.Zero, CollisionMask = WorldLayer | PlayerLayer });
		guard.EyeCast = Add(guard.CharacterVisual, "EyeCast", new RayCast3D { Position = new Vector3(0, 1.2f, 0), TargetPosition = Vector3.Forward });
		guard.GroundCast = Add(guard, "GroundCast", new RayCast3D { TargetPosition = Vector3.Down });
		guard.NavAgent = Add(guard, "NavAgent", new NavigationAgent3D());
		guard.Animator = Add(guard, "Animator", new AnimationPlayer());
		foreach (var animation in new[] { "relaxedwalk", "relaxedidle", "combatwalk", "combatidle" })
		{
			// The four looping 1-second clips are named "guard_skeleton|guard" plus the suffix,
			// for example "guard_skeleton|guardcombatidle".
			guard.Animator.Add("guard_skeleton|guard" + animation, 1, true);
		}
		guard.PowerOffAnimator = Add(guard, "PowerOffAnimator", new AnimationPlayer());
		guard.PowerOffAnimator.Add("power_off_guard", 1);
		// Only the two walk clips have a ratio entry; the idle clips have none.
		guard.AnimationSpeedToMovementSpeedRatios = new() { { "guard_skeleton|guardrelaxedwalk", 1 }, { "guard_skeleton|guardcombatwalk", 0.5f } };
		guard.DebugLabel = Add(guard, "DebugLabel", new Label3D { Position = new Vector3(0, 2.2f, 0) });
		// Layer 0 means nothing detects the ears, while the NoiseLayer mask lets them detect Noise
		// areas, which sit on that layer. Each one entering calls OnNoiseHeard.
		var ears = Add(guard, "Ears", new Area3D { Position = new Vector3(0, 1.2f, 0), CollisionLayer = 0, CollisionMask = NoiseLayer });
		Add(ears, "Shape", new CollisionShape3D { Shape = new SphereShape3D() });
		ears.AreaEntered += guard.OnNoiseHeard;
	}

	static PlayerChar Player(Node world)
	{
		var hud = Add(world, "HUD", new Control());
		var hover = Add(hud, "HoverGroup", new Control());
		// The picker is filled in before it has a parent; it is attached under the world camera
		// further down, once that camera exists.
		var picker = new EyePicker
		{
			Crosshair = Add(hud, "Crosshair", new Control()),
			HoverGroup = hover,
			HoverText = Add(hover, "HoverText", new Label()),
			GuardToggleGroup = Add(hud, "GuardToggleGroup", new Control()),
			HoverDistanceXZ = 2,
			GuardToggleDistXZ = 1.5f,
		};
		// With the origin at y 0.95, half of the 1.9 m cylinder, the player's base rests on the
		// floor top at y 0.
		var player = new PlayerChar { Position = new Vector3(0, 0.95f, 0), CollisionLayer = PlayerLayer, EyePicker = picker };
		player.PlayerShape = Add(player, "PlayerShape", new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.4f, Height = 1.9f } });
		player.PlayerShapeCast = Add(player, "PlayerShapeCast", new ShapeCast3D { Shape = new CylinderShape3D { Radius = 0.4f, Height = 1.9f }, TargetPosition = Vector3.Zero });
		player.Feet = Add(player, "Feet", new Node3D { Position = new Vector3(0, -0.9f, 0) });
		// Each Instantiate runs this function, so every footstep gets a fresh Noise with its own
		// Fx and Sphere children. Instantiate then sets their Owner to the Noise.
		var noise = new PackedScene(() =>
		{
			var fx = new GpuParticles3D { Name = "Fx", Lifetime = 0.5, ProcessMaterial = new ParticleProcessMaterial() };
			var sphere = new CollisionShape3D { Name = "Sphere", Shape = new SphereShape3D() };
			// Mask 0 means a noise detects nothing, while its NoiseLayer layer lets the guard's
			// ears detect it.
			var made = new Noise { Name = "Noise", CollisionLayer = NoiseLayer, CollisionMask = 0, NoiseVisualFx = fx, NoiseSphere = sphere };
			made.AddChild(fx);
			made.AddChild(sphere);
			return made;
		});
		var stepper = Add(player.Feet, "Footstepper", new Footstepper { Noise = noise, Player = player, StepDistance = 1.5f, WalkingNoiseRadius = 3, SprintingNoiseRadius = 6, FootstepSounds = new[] { new AudioStreamWav(), new AudioStreamWav() } });
		stepper.FootstepPlayer = Add(stepper, "FootstepPlayer", new AudioStreamPlayer3D());

		// The holder sits 0.75 above the player's origin, so with the player at y 0.95 the eye
		// height is 1.7.
		player.CameraHolder = Add(player, "CameraHolder", new Node3D { Position = new Vector3(0, 0.75f, 0) });
		var leaner = Add(player.CameraHolder, "CameraLeaner", new CameraLeaner());
		picker.WorldCamera = Add(leaner, "WorldCamera", new Camera3D());
		Add(picker.WorldCamera, "EyePicker", picker);
		// The ray reaches 3 m straight ahead of the view. Its mask is 1 | 2 | 8 = 11: world, items
		// and guards, but not the player.
		picker.EyeCast = Add(picker, "EyeCast", new RayCast3D { TargetPosition = new Vector3(0, 0, -3), CollisionMask = WorldLayer | ItemLayer | GuardLayer });
		picker.HudCamera = Add(player, "HudCamera", new NodeFollower { target = picker.WorldCamera });
		// The picker and the leaner share one item holder. It hangs under the HUD camera, which is
		// a child of the player rather than of the leaner.
		picker.ItemHolder = leaner.ItemHolder = Add(picker.HudCamera, "ItemHolder", new Node3D { Position = new Vector3(0.4f, -0.3f, -0.6f) });

		player.ShadowRaycaster = Add(player, "ShadowRaycaster", new ShadowRaycaster { LightMask = 1 });
		var skeleton = Add(player, "Skeleton", new Skeleton3D());
		// The head bone is posed at 0.75, the same height as CameraHolder.
		skeleton.SetBonePosePosition(skeleton.AddBone("head"), new Vector3(0, 0.75f, 0));
		Add(player, "HeadFollower", new BoneFollower { Skeleton = skeleton, BoneName = "head" });
		player.Animator = Add(player, "Animator", new AnimationPlayer());
		player.Animator.Add("wake_up", 2);
		player.Animator.Add("enter_sneak", 0.3);
		player.Animator.Add("exit_sneak", 0.3);
		// Calls fire when their time lies in (previous position, new position], so a call at
		// exactly the length, 2 s, fires on the frame that ends the animation.
		player.Animator.Add("arrested", 2, false, (2, player.Release));
		player.Animator.Add("fade_out", 2, false, (2, player.Faded));
		return Add(world, "Player", player);
	}

	// Qodot's build completes at the end of the scene's first frame, once every map's entities are in place.
	public static void Frame(SceneTree tree)
	{
		// The scene is captured before stepping. If Step swaps in a new scene, the comparison
		// below fails, so a world's build fires only at the end of its first complete frame, the
		// frame after it appeared.
		var scene = tree.CurrentScene;
		tree.Step(1 / 60.0);
		// The watcher must be a direct child named QodotMap. HashSet.Add returns false for a
		// watcher already built, so each world instance builds once. A reloaded world is a new
		// instance and builds again.
		if (scene == tree.CurrentScene && scene?.FindChild("QodotMap", false) is QodotBuildWatcher qodot && built.Add(qodot))
		{
			qodot.BuildCompletedProxy();
		}
	}

	/// <summary>
	/// Every built watcher stays here; the set is never cleared.
	/// </summary>
	static readonly System.Collections.Generic.HashSet<QodotBuildWatcher> built = new();

	static string Status(SceneTree tree)
	{
		var scene = tree.CurrentScene;
		if (scene is MainMenu menu)
		{
			// Control.focused is static, so at most one control in the whole program reports
			// HasFocus.
			var focus = scene.GetChildren().OfType<Control>().FirstOrDefault(control => control.HasFocus());
			return $"main menu: focus on {focus?.Name}{(menu.Animator.IsPlaying() ? ", intro playing" : "")}";
		}
		var player = (PlayerChar)scene.FindChild("Player", false);
		var picker = player.EyePicker;
		var held = picker.ItemHolder.GetChildren().OfType<ItemThrowable>().FirstOrDefault();
		// owned is false here, so guards matched by "*guard" are listed even if they were added at
		// run time without an owner.
		var guards = string.Join("; ", scene.FindChildren("*guard", "", true, false).OfType<GuardChar>()
			.Select(guard => $"guard {guard.DebugLabel.Text} at {guard.GlobalPosition.ToString("F1")}"));
		return $"player at {player.GlobalPosition.ToString("F2")} velocity {player.Velocity.ToString("F2")}"
			+ $"{(player.Crouched ? " crouched" : "")}{(player.IsOnFloor() ? " on floor" : " in air")}, {player.Visibility} ({player.ShadowRaycaster.ExposedBrightness:F2})\n"
			+ $"hud:{(picker.Crosshair.Visible ? " +" : "")}{(picker.HoverGroup.Visible ? $" [{picker.HoverText.Text}]" : "")}"
			+ $"{(picker.GuardToggleGroup.Visible ? " [switch off]" : "")}{(held != null ? $" holding {held.ItemDisplayName}" : "")}; {guards}; doors:"
			+ string.Concat(scene.FindChildren("*door", "Door", true, false).Select(door => $" {door.Name}"))
			+ string.Concat(scene.FindChildren("*", "FadeOnWall", true, false).Cast<FadeOnWall>().Select(paint => $"; paint at {paint.GlobalPosition.ToString("F1")} alpha {paint.Modulate.A:F2}"));
	}

	public static void Main()
	{
		var result = Start();
		Console.WriteLine($"godotsharp_game_main_init: {result}, {ScriptManagerBridge.ScriptTypes.Count} script classes");
		if (result != godot_bool.True)
		{
			Environment.Exit(1);
		}
		var tree = Open(MainMenuPath);
		Node shown = null;
		// Scenes are instantiated and readied inside SceneTree.Step, before this code can hook
		// AnimationStarted. Autoplayed clips have therefore already started, so players already
		// running are printed by hand.
		void Frame()
		{
			Game.Frame(tree);
			if (tree.CurrentScene != shown)
			{
				shown = tree.CurrentScene;
				Console.WriteLine($"scene {shown.SceneFilePath}");
				foreach (var animator in shown.FindChildren("*", "AnimationPlayer", true, false).Cast<AnimationPlayer>())
				{
					animator.AnimationStarted += name => Console.WriteLine($"{animator.GetParent().Name} plays {name}");
					if (animator.IsPlaying())
					{
						Console.WriteLine($"{animator.GetParent().Name} plays {animator.CurrentAnimation}");
					}
				}
			}
		}
		Frame();
		// The loop ends on end of input or once SceneTree.Quit has set Quitting.
		for (string line; !tree.Quitting && (line = Console.ReadLine()) != null;)
		{
			var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0)
			{
				continue;
			}
			if (words[0] is "press" or "release" or "tap" && (words.Length < 2 || !Actions.Contains(words[1])))
			{
				Console.WriteLine($"unknown action: {line}");
				continue;
			}
			switch (words[0])
			{
				case "press":
					Input.ActionPress(words[1]);
					break;
				case "release":
					Input.ActionRelease(words[1]);
					break;
				// ActionPress stamps the press with the next frame numbers, so IsActionJustPressed
				// is true during that one frame. Release then comes before any later frame.
				case "tap":
					Input.ActionPress(words[1]);
					Frame();
					Input.ActionRelease(words[1]);
					break;
				// Mouse motion is only queued; SceneTree.Step hands it to _Input at the start of
				// the next frame. The same holds for press and release, which run no frame of
				// their own.
				case "mouse" when words.Length == 3 && float.TryParse(words[1], out float dx) && float.TryParse(words[2], out float dy):
					Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(dx, dy) });
					break;
				// FindChild keeps its default owned true, and the menu's buttons have an owner
				// because PackedScene.Instantiate set the menu as their owner.
				case "click" when words.Length == 2 && tree.CurrentScene.FindChild(words[1]) is Button button:
					button.Click();
					break;
				// Stepping stops early if the game quits. A count that is not a number falls
				// through to "unknown command".
				case "wait" when words.Length == 2 && int.TryParse(words[1], out int frames):
					for (int i = 0; i < frames && !tree.Quitting; i++)
					{
						Frame();
					}
					Console.WriteLine(Status(tree));
					break;
				default:
					Console.WriteLine($"unknown command: {line}");
					break;
			}
		}
	}
}
