using System;
using Godot;
using Roguethief.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Roguethief.Tests;

// The game world as the example opens it, laid out, stepped and played the way the example does.
public abstract class GameTest : IDisposable
{
	protected readonly SceneTree Tree = Game.Open(Game.WorldPath);

	protected GameTest()
	{
		Frames(1);
	}

	// For the jobs that the guard takes no part in.
	protected void StillGuard()
	{
		Guard.ProcessMode = Node.ProcessModeEnum.Disabled;
	}

	protected PlayerChar Player => Get<PlayerChar>("Player");
	protected GuardChar Guard => Get<GuardChar>("entity_17_guard");

	protected T Get<T>(string name) where T : Node => (T)Tree.CurrentScene.FindChild(name, true, false);

	protected void Frames(int count)
	{
		for (int i = 0; i < count; i++)
		{
			Game.Frame(Tree);
		}
	}

	protected void Hold(string action, int frames)
	{
		Input.ActionPress(action);
		Frames(frames);
		Input.ActionRelease(action);
	}

	// Mouse motion that turns the player by these angles, in radians.
	protected void Look(float yaw, float pitch = 0)
	{
		Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(-yaw / 0.002f, -pitch / 0.002f) });
		Frames(2);
	}

	public void Dispose()
	{
		foreach (var action in Game.Actions)
		{
			Input.ActionRelease(action);
		}
	}
}
