/*
 * Scenario tests for the example game: start-up script registration, the main menu, the world
 * layout shuffle, movement, lighting and visibility, the guard's sight and hearing, the patrol,
 * chase and arrest cycle, and the guard's power switch. Each scenario drives the game through
 * Game.Frame and pressed input actions, then checks node state, the guard's debug label or the
 * animations playing. Most classes build on GameTest and still the guard, so only what a test
 * moves can change.
 */
using System.Linq;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;
using Roguethief.Example;
using Xunit;

namespace Roguethief.Tests;

public class StartUpTests
{
	[Fact]
	public void EnginesCallReturnsTrueAndRegistersTheScripts()
	{
		Assert.Equal(godot_bool.True, Game.Start());
		Assert.Contains(typeof(PlayerChar), ScriptManagerBridge.ScriptTypes);
		Assert.Contains(typeof(GuardChar), ScriptManagerBridge.ScriptTypes);
	}
}

public class MainMenuTests
{
	[Fact]
	public void IntroIsSkippedAndPlayOpensTheWorldAndQuitQuits()
	{
		var tree = Game.Open(Game.MainMenuPath);
		var menu = (MainMenu)tree.CurrentScene;
		var play = (Button)menu.FindChild("Play");
		// When the menu opens, Play has focus and the intro animation is playing.
		Assert.True(play.HasFocus());
		Assert.True(menu.Animator.IsPlaying());

		((Button)menu.FindChild("Quit")).GrabFocus();
		// Pressing jump during the intro stops the animation and moves focus back to Play, even
		// though Quit held it.
		Input.ActionPress("jump");
		Game.Frame(tree);
		Input.ActionRelease("jump");
		Assert.False(menu.Animator.IsPlaying());
		Assert.True(play.HasFocus());

		play.Click();
		Game.Frame(tree);
		Assert.Equal(Game.WorldPath, tree.CurrentScene.SceneFilePath);

		// A fresh tree is opened because the first one now shows the world, not the menu.
		tree = Game.Open(Game.MainMenuPath);
		((Button)tree.CurrentScene.FindChild("Quit")).Click();
		Assert.True(tree.Quitting);
	}
}

public class LayoutTests
{
	[Fact]
	public void ForcedConnectorGetsARoomAndTheRestIsCleared()
	{
		var tree = Game.Open(Game.WorldPath);
		var scene = tree.CurrentScene;
		var shuffler = (WorldLayoutShuffler)scene.FindChild("World");
		var guard = (GuardChar)scene.FindChild("entity_17_guard", true, false);
		PatrolPoint patrolAtLayout = null;
		bool done = false;
		// The callback saves the guard's patrol point at the moment shuffling ends. The test
		// expects null there, and entity_12_patrol only once the whole frame has run.
		shuffler.Connect(WorldLayoutShuffler.SignalName.ShufflingDone, Callable.From(() => (done, patrolAtLayout) = (true, guard.PatrolPoint)));
		var rooms = new[] { "RoomA", "RoomB" }.Select(name => (Node3D)shuffler.FindChild(name)).ToArray();
		// The replacers are collected before the frame. Afterwards the first is expected gone and
		// the second kept, and exactly one of the two rooms is placed, at (0, 0, -10).
		var replacers = scene.FindChildren("*RoomConnectorReplacer", "", true, false);

		Game.Frame(tree);

		Assert.True(done);
		var placed = Assert.Single(rooms, room => room.IsInsideTree());
		Assert.Equal(new Vector3(0, 0, -10), placed.GlobalPosition);
		Assert.Equal(Node.ProcessModeEnum.Inherit, placed.ProcessMode);
		Assert.Equal(Node.ProcessModeEnum.Inherit, ((Node)shuffler.FindChild("RootMap")).ProcessMode);
		Assert.False(replacers[0].IsInsideTree());
		Assert.True(replacers[1].IsInsideTree());
		Assert.Null(patrolAtLayout);
		Assert.Equal("entity_12_patrol", (string)guard.PatrolPoint.Name);
	}
}

public class MovingTests : GameTest
{
	public MovingTests()
	{
		StillGuard();
	}

	/// <summary>
	/// Horizontal speed must lie within 0.9 to 1.2 times the expected speed. For example, a speed
	/// of 4 accepts 3.6 up to 4.8.
	/// </summary>
	void AssertSpeed(float speed) => Assert.InRange(new Vector2(Player.Velocity.X, Player.Velocity.Z).Length(), speed * 0.9f, speed * 1.2f);

	[Fact]
	public void WalkSprintCrouchAndJump()
	{
		Hold("move_back", 1);
		// After a single frame the player is still below half speed, so speed builds up over time.
		Assert.True(Player.Velocity.Length() < Player.Speed / 2);
		Hold("move_back", 60);
		AssertSpeed(Player.Speed);
		Input.ActionPress("sprint");
		Hold("move_forward", 60);
		Input.ActionRelease("sprint");
		AssertSpeed(Player.SprintSpeed);
		Frames(90);
		Hold("crouch", 1);
		Hold("move_back", 60);
		Assert.True(Player.Crouched);
		AssertSpeed(Player.CrouchSpeed);
		Hold("crouch", 1);
		Frames(60);
		Assert.False(Player.Crouched);

		float floorY = Player.GlobalPosition.Y;
		Hold("jump", 10);
		Assert.False(Player.IsOnFloor());
		Assert.True(Player.GlobalPosition.Y > floorY + 0.3f);
		Frames(60);
		Assert.True(Player.IsOnFloor());
		Assert.Equal(floorY, Player.GlobalPosition.Y, 0.01f);
	}

	[Fact]
	public void UncrouchingUnderALowCeilingIsRefused()
	{
		Hold("crouch", 1);
		// A crouched player stands at y 0.45, as in the guard tests. At (-8, 8) the ceiling is too
		// low to stand, so the second crouch toggle must leave Crouched on.
		Player.GlobalPosition = new Vector3(-8, 0.45f, 8);
		Frames(5);
		Hold("crouch", 1);
		Frames(5);
		Assert.True(Player.Crouched);
	}

	[Fact]
	public void ASmallStepIsClimbed()
	{
		Player.GlobalPosition = new Vector3(4.5f, 0.95f, -2);
		Hold("move_right", 60);
		Assert.True(Player.GlobalPosition.X > 6.5f);
		// The player ends 0.2 above the standing floor height of 0.95, on top of the step.
		Assert.Equal(1.15f, Player.GlobalPosition.Y, 0.01f);
	}
}

public class LightTests : GameTest
{
	public LightTests()
	{
		StillGuard();
	}

	float BrightnessAt(Vector3 at)
	{
		Player.GlobalPosition = at;
		Frames(2);
		return Player.ShadowRaycaster.ExposedBrightness;
	}

	[Fact]
	public void OmniAndSpotLightsAndVisibility()
	{
		// Standing at the start counts as BarelyVisible, and crouching there drops to InShadow.
		Assert.Equal(VisibilityLevel.BarelyVisible, Player.Visibility);
		Hold("crouch", 1);
		Assert.Equal(VisibilityLevel.InShadow, Player.Visibility);
		Hold("crouch", 1);

		// Each sample moves the player and lets two frames pass before reading the brightness. Two
		// spots are lit above 0.05 and two are fully dark at 0.
		Assert.True(BrightnessAt(new Vector3(-6, 0.95f, 2.5f)) > 0.05f);
		Assert.Equal(VisibilityLevel.Visible, Player.Visibility);
		Assert.Equal(0, BrightnessAt(new Vector3(-2, 0.95f, 4)));
		Assert.True(BrightnessAt(new Vector3(6, 0.95f, 4)) > 0.05f);
		Assert.Equal(0, BrightnessAt(new Vector3(8, 0.95f, 4)));
	}
}

public class GuardEyesTests : GameTest
{
	public GuardEyesTests()
	{
		StillGuard();
		// Always keeps the eyes working even though the guard node itself is disabled.
		Guard.Eyes.ProcessMode = Node.ProcessModeEnum.Always;
	}

	bool SeenAt(Vector3 guard, Vector3 player)
	{
		Guard.GlobalPosition = guard;
		Player.GlobalPosition = player;
		Frames(2);
		return Guard.Eyes.SeesPlayer;
	}

	[Fact]
	public void ConeRangeWallsAndShadow()
	{
		// With the guard at z 4, a player at z 0 is seen and one at z 6 is not. From z -3 a player
		// at z -7 is not seen. Crouched, the player goes unseen 4.5 away but is seen 2.5 away.
		Assert.True(SeenAt(new Vector3(0, 0, 4), new Vector3(0, 0.95f, 0)));
		Assert.False(SeenAt(new Vector3(0, 0, 4), new Vector3(0, 0.95f, 6)));
		Assert.False(SeenAt(new Vector3(0, 0, -3), new Vector3(0, 0.95f, -7)));
		Hold("crouch", 1);
		Assert.False(SeenAt(new Vector3(0, 0, 4), new Vector3(0, 0.45f, -0.5f)));
		Assert.True(SeenAt(new Vector3(0, 0, 4), new Vector3(0, 0.45f, 1.5f)));
	}
}

public class NoiseTests : GameTest
{
	[Fact]
	public void StepsMakeNoisesThatTheGuardHearsAndFollows()
	{
		Frames(40);
		var stepper = Get<Footstepper>("Footstepper");
		Player.GlobalPosition = new Vector3(-1.5f, 0.95f, -1.5f);
		Frames(1);
		// One step puts a single Noise with the walking radius under the stepper and plays the
		// footstep sound. The guard reacts a frame later.
		var noise = Assert.Single(stepper.GetChildren().OfType<Noise>());
		Assert.Equal(stepper.WalkingNoiseRadius, noise.NoiseRadius);
		Assert.True(stepper.FootstepPlayer.Playing);
		Frames(1);
		Assert.Equal("ScanningOddity", Guard.DebugLabel.Text);

		// Another 28 frames of walking add a second Noise. The first one is gone 40 frames later,
		// while the guard heads toward it.
		Hold("move_back", 28);
		Assert.Equal(2, stepper.GetChildren().OfType<Noise>().Count());
		Frames(1);
		Assert.Equal("MovingToOddity", Guard.DebugLabel.Text);
		Frames(40);
		Assert.False(noise.IsInsideTree());
		Assert.True(Guard.GlobalPosition.X > -3.5f);
	}
}

public class PatrolChaseArrestTests : GameTest
{
	[Fact]
	public void PatrolsThenChasesArrestsAndTheDayStartsAgain()
	{
		Player.GlobalPosition = new Vector3(0, 0.95f, 6);
		Frames(5);
		Assert.Equal("Scanning", Guard.DebugLabel.Text);
		Frames(395);
		Assert.Equal("MovingToNext", Guard.DebugLabel.Text);
		Assert.Equal(new Vector3(4, 0, -3), Guard.NavAgent.TargetPosition);
		Assert.True(Guard.GlobalPosition.X > -2);

		var scene = Tree.CurrentScene;
		// Puts the player 3 units along the guard's gaze, raised to standing height, so the guard
		// starts chasing.
		Player.GlobalPosition = Guard.GlobalPosition + Guard.GazeDirection() * 3 + new Vector3(0, 0.95f, 0);
		Frames(10);
		Assert.Equal("Chasing", Guard.DebugLabel.Text);
		// The player gets away: the guard runs to where it last saw them and gives up after ten seconds.
		Player.GlobalPosition = new Vector3(-5, 0.95f, 8);
		Frames(1);
		Player.GlobalPosition = new Vector3(0, 0.95f, 60);
		// Loops until more than ten seconds have passed since the guard last saw the player. One
		// more frame lets the guard leave Chasing.
		while (Guard.Eyes.TimeSincePlayerSeen <= 10)
		{
			Frames(1);
		}
		Frames(1);
		Assert.NotEqual("Chasing", Guard.DebugLabel.Text);

		Player.Velocity = Vector3.Zero;
		Player.GlobalPosition = Guard.GlobalPosition + Guard.GazeDirection() * 3 + new Vector3(0, 0.95f, 0);
		Frames(10);
		Assert.Equal("Chasing", Guard.DebugLabel.Text);
		Frames(120);
		Assert.Equal("Arresting", Guard.DebugLabel.Text);
		Assert.Equal("arrested", Player.Animator.CurrentAnimation);
		Frames(130);
		// Once the arrest plays out, the world scene is replaced, so the day starts again.
		Assert.NotSame(scene, Tree.CurrentScene);
	}
}

public class PowerSwitchTests : GameTest
{
	[Fact]
	public void SwitchesOffFromBehindOnly()
	{
		var prompt = Get<Control>("GuardToggleGroup");
		// Standing just behind the guard shows the prompt, and grab powers the guard off.
		Player.GlobalPosition = new Vector3(-4, 0.95f, -1.9f);
		Frames(3);
		Assert.True(prompt.Visible);
		Hold("grab", 1);
		Frames(1);
		Assert.Equal("dead", Guard.DebugLabel.Text);
		Assert.Equal("power_off_guard", ((AnimationPlayer)Guard.FindChild("PowerOffAnimator")).CurrentAnimation);

	}

	[Fact]
	public void NoPromptFromTheFront()
	{
		Player.GlobalPosition = new Vector3(-4, 0.95f, -4.1f);
		// Facing the guard from the front, from z -4.1 after a half turn, shows no prompt.
		Look(Mathf.Pi);
		Assert.False(Get<Control>("GuardToggleGroup").Visible);
	}
}
