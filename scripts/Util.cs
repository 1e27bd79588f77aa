/*
 * Helpers shared by the scripts: restarting the day, moving an item between the world and HUD
 * cameras, and waiting for Qodot to finish building the maps.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace Roguethief;

public static class Util
{
	private static readonly HashSet<Node> deferredReadies = new();

	public static void ReloadMaps(Node node)
	{
		node.GetTree().ReloadCurrentScene();
	}

	// The point that lies relative to `to` as `position` lies relative to `from`.
	public static Vector3 TransferCameraSpace(Vector3 position, Camera3D from, Camera3D to)
	{
		return to.GlobalTransform * (from.GlobalTransform.AffineInverse() * position);
	}

	public static void SetVisualInstanceLayerMasks(Node node, uint mask)
	{
		if (node is VisualInstance3D instance)
		{
			instance.Layers = mask;
		}
		foreach (Node child in node.GetChildren())
		{
			SetVisualInstanceLayerMasks(child, mask);
		}
	}

	// Qodot adds a map's entities while it is still building, so in a scene with a
	// QodotBuildWatcher the node's _Ready is run again once the build is complete.
	public static bool ReadyNeedsToBeDeferredForQodotBuild(Node node)
	{
		if (deferredReadies.Remove(node))
		{
			return false;
		}
		var watcher = node.GetTree().Root.FindChildren("*", "", true, false).OfType<QodotBuildWatcher>().FirstOrDefault();
		if (watcher == null)
		{
			return false;
		}
		deferredReadies.Add(node);
		watcher.Connect(QodotBuildWatcher.SignalName.BuildComplete, Callable.From(node._Ready), (uint)GodotObject.ConnectFlags.OneShot);
		return true;
	}
}
