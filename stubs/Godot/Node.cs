// Stand-in for the Godot engine: nodes, the scene tree and its frames, scenes and input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
	public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

	public StringName Name { get; set; } = "";
	public Node Owner { get; set; }
	public ProcessModeEnum ProcessMode { get; set; }
	public string SceneFilePath { get; set; } = "";

	private Node parent;
	private readonly List<Node> children = new();
	private readonly HashSet<string> groups = new();
	private SceneTree tree;
	private bool readied;

	public virtual void _EnterTree() { }
	public virtual void _Ready() { }
	public virtual void _Process(double delta) { }
	public virtual void _PhysicsProcess(double delta) { }
	public virtual void _Input(InputEvent @event) { }

	public Node GetParent() => parent;
	public T GetParent<T>() where T : class => parent as T;
	public Node GetChild(int idx) => children[idx];
	public int GetChildCount() => children.Count;
	public SceneTree GetTree() => tree;
	public Viewport GetViewport() => tree?.Root;
	public bool IsInsideTree() => tree != null;

	public Array<Node> GetChildren() => new(children);

	/// <summary>
	/// Unlike Godot, which refuses a child that already has a parent, this stub adds it regardless.
	/// </summary>
	public void AddChild(Node node)
	{
		node.parent = this;
		children.Add(node);
		if (tree != null)
		{
			node.Enter(tree);
			node.PropagateReady();
		}
	}

	public void RemoveChild(Node node)
	{
		children.Remove(node);
		node.parent = null;
		node.Exit();
	}

	internal void Enter(SceneTree sceneTree)
	{
		tree = sceneTree;
		_EnterTree();
		foreach (var child in children.ToArray())
		{
			child.Enter(sceneTree);
		}
	}

	private void Exit()
	{
		tree = null;
		children.ForEach(child => child.Exit());
	}

	internal void PropagateReady()
	{
		foreach (var child in children.ToArray())
		{
			child.PropagateReady();
		}
		if (!readied)
		{
			readied = true;
			_Ready();
		}
	}

	/// <summary>
	/// Outside a tree this frees the node at once, whereas Godot still defers a queued free to the
	/// end of the frame.
	/// </summary>
	public void QueueFree()
	{
		if (tree != null)
		{
			tree.DeleteQueue.Add(this);
		}
		else
		{
			Free();
		}
	}

	public override void Free()
	{
		parent?.RemoveChild(this);
		foreach (var node in Descendants().Prepend(this).ToArray())
		{
			node.MarkFreed();
		}
	}

	private void MarkFreed() => base.Free();

	public void AddToGroup(StringName group)
	{
		groups.Add(group);
	}

	internal bool IsInGroup(StringName group) => groups.Contains(group);

	internal IEnumerable<Node> Descendants() => children.ToArray().SelectMany(child => child.Descendants().Prepend(child));

	public Node FindChild(string pattern, bool recursive = true, bool owned = true) =>
		FindChildren(pattern, "", recursive, owned).FirstOrDefault();

	// Godot's pattern (* and ?), a class name that the node is or inherits, and nodes with an owner.
	public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
	{
		var match = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
		var result = new Array<Node>();
		void Collect(Node node)
		{
			foreach (var child in node.children)
			{
				if (owned && child.Owner == null)
				{
					continue;
				}
				if (match.IsMatch(child.Name) && (type == "" || IsClass(child, type)))
				{
					result.Add(child);
				}
				if (recursive)
				{
					Collect(child);
				}
			}
		}
		Collect(this);
		return result;
	}

	private static bool IsClass(Node node, string type)
	{
		for (var t = node.GetType(); t != null; t = t.BaseType)
		{
			if (t.Name == type)
			{
				return true;
			}
		}
		return false;
	}

	internal bool CanProcess()
	{
		for (var node = this; node != null; node = node.parent)
		{
			if (node.ProcessMode != ProcessModeEnum.Inherit)
			{
				return node.ProcessMode != ProcessModeEnum.Disabled;
			}
		}
		return true;
	}

	public double GetPhysicsProcessDeltaTime() => SceneTree.PhysicsDelta;

	public override string ToString() => $"{Name}:<{GetType().Name}>";
}

public partial class Viewport : Node { }

public partial class Window : Viewport { }

// Frames are stepped by the host: physics, then process, then the work deferred to the frame's end.
public class SceneTree : GodotObject
{
	internal static double PhysicsDelta;
	internal readonly List<Node> DeleteQueue = new();
	private string nextScene;

	public Window Root { get; } = new() { Name = "root" };
	public Node CurrentScene { get; private set; }
	public bool Quitting { get; private set; }
	// What the project's .tscn files would be: scenes that the host makes, by res:// path.
	public readonly System.Collections.Generic.Dictionary<string, PackedScene> Scenes = new();

	public SceneTree()
	{
		Root.Enter(this);
	}

	public void ChangeSceneToFile(string path)
	{
		nextScene = path;
	}

	public void ReloadCurrentScene()
	{
		nextScene = CurrentScene.SceneFilePath;
	}

	/// <summary>
	/// Unlike Godot, nothing stops here: the exit code is ignored and only Quitting is set for the
	/// host loop to see.
	/// </summary>
	public void Quit(int exitCode = 0)
	{
		Quitting = true;
	}

	public Array<Node> GetNodesInGroup(StringName group) => new(Root.Descendants().Where(node => node.IsInGroup(group)));

	private IEnumerable<Node> Processing() => Root.Descendants().Where(node => node.IsInsideTree() && node.CanProcess());

	public void Step(double delta)
	{
		while (Input.Events.TryDequeue(out var @event))
		{
			foreach (var node in Processing())
			{
				node._Input(@event);
			}
		}

		PhysicsDelta = delta;
		Engine.PhysicsFrames++;
		Engine.InPhysicsFrame = true;
		foreach (var node in Processing())
		{
			node._PhysicsProcess(delta);
		}
		PhysicsServer.Step(Root, (float)delta);
		Engine.InPhysicsFrame = false;

		Engine.ProcessFrames++;
		foreach (var node in Processing())
		{
			node._Process(delta);
		}

		foreach (var node in DeleteQueue.ToArray())
		{
			node.Free();
		}
		DeleteQueue.Clear();
		if (nextScene != null)
		{
			CurrentScene?.Free();
			// A path missing from Scenes throws KeyNotFoundException here, at the end of the
			// frame, where Godot's ChangeSceneToFile would instead report an error when called.
			CurrentScene = Scenes[nextScene].Instantiate();
			CurrentScene.SceneFilePath = nextScene;
			nextScene = null;
			Root.AddChild(CurrentScene);
		}
	}
}

// Built by the host from a function that makes the scene's node tree.
public class PackedScene : Resource
{
	private readonly Func<Node> make;

	public PackedScene(Func<Node> make)
	{
		this.make = make;
	}

	public Node Instantiate()
	{
		var root = make();
		foreach (var node in root.Descendants().Where(node => node.Owner == null))
		{
			node.Owner = root;
		}
		return root;
	}

	public T Instantiate<T>() where T : class => Instantiate() as T;
}

public class InputEvent : Resource { }

public class InputEventMouseMotion : InputEvent
{
	public Vector2 Relative { get; set; }
}

// Actions are pressed and released by the host, as the keyboard would.
public static class Input
{
	public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }

	private static readonly System.Collections.Generic.Dictionary<string, (ulong PhysicsFrame, ulong ProcessFrame)> pressed = new();
	internal static readonly Queue<InputEvent> Events = new();

	public static MouseModeEnum MouseMode { get; set; }

	public static void ActionPress(StringName action, float strength = 1)
	{
		pressed[action] = (Engine.GetPhysicsFrames() + 1, Engine.GetProcessFrames() + 1);
	}

	public static void ActionRelease(StringName action)
	{
		pressed.Remove(action);
	}

	public static bool IsActionPressed(StringName action, bool exactMatch = false) => pressed.ContainsKey(action);

	public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
		pressed.TryGetValue(action, out var frames)
		&& (Engine.IsInPhysicsFrame() ? frames.PhysicsFrame == Engine.GetPhysicsFrames() : frames.ProcessFrame == Engine.GetProcessFrames());

	/// <summary>
	/// The strength given to ActionPress and exactMatch are ignored, so a pressed action always
	/// reads 1 here, unlike Godot. GetVector likewise ignores its deadzone.
	/// </summary>
	public static float GetActionStrength(StringName action, bool exactMatch = false) => IsActionPressed(action) ? 1 : 0;

	public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1) =>
		new Vector2(GetActionStrength(positiveX) - GetActionStrength(negativeX), GetActionStrength(positiveY) - GetActionStrength(negativeY)).LimitLength();

	public static bool IsAnythingPressed() => pressed.Count > 0;

	public static void ParseInputEvent(InputEvent @event)
	{
		Events.Enqueue(@event);
	}
}
