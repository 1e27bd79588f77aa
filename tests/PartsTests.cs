/*
 * Exercises game components under xUnit in two ways. PartsTests drives a running game through the
 * GameTest helpers (held input, frame steps, mouse look) to check camera lean, a bone-following
 * node and HUD camera alignment. ErrorPathTests builds bare scene trees, captures what is written
 * to Console.Error, and checks the messages printed for malformed map layouts and a misconfigured
 * Noise node.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Roguethief.Example;
using Xunit;

namespace Roguethief.Tests;

public class PartsTests : GameTest
{
	public PartsTests()
	{
		StillGuard();
	}

	[Fact]
	public void LeanerBoneFollowerAndHudCamera()
	{
		var leaner = Get<CameraLeaner>("CameraLeaner");
		Hold("lean_left", 60);
		Assert.True(leaner.Position.X < -0.45f);
		Assert.Equal(0.05f, leaner.Basis.GetEuler().Z, 0.005f);
		Assert.Equal(-0.4f, Get<Node3D>("ItemHolder").Position.X, 0.01f);

		var skeleton = Get<Skeleton3D>("Skeleton");
		var follower = Get<BoneFollower>("HeadFollower");
		// The follower's X is recorded before the head bone is moved 0.2 along X, so after one
		// frame the follower must be exactly 0.2 further along.
		float x = follower.GlobalPosition.X;
		skeleton.SetBonePosePosition(skeleton.FindBone("head"), new Vector3(0.2f, 0.75f, 0));
		Frames(1);
		Assert.Equal(x + 0.2f, follower.GlobalPosition.X, 0.001f);

		Look(0.3f, -0.5f);
		Assert.True(Get<Camera3D>("HudCamera").GlobalTransform.IsEqualApprox(Get<Camera3D>("WorldCamera").GlobalTransform));
	}
}

public class ErrorPathTests
{
	/// <summary>
	/// A worldspawn with an empty rngbucket, which the layout tests treat as a root map.
	/// </summary>
	static readonly Godot.Collections.Dictionary Root = Game.Props("rngbucket", "");

	/// <summary>
	/// Swaps Console.Error for a StringWriter while the action runs and restores it in finally, so
	/// a throwing action cannot leave stderr redirected; returns the captured text.
	/// </summary>
	static string Errors(Action action)
	{
		var errors = new StringWriter();
		var stderr = Console.Error;
		Console.SetError(errors);
		try
		{
			action();
		}
		finally
		{
			Console.SetError(stderr);
		}
		return errors.ToString();
	}

	// Maps as Qodot builds them; the last is given the connectors.
	static (string Errors, Node[] Maps) Layout(Godot.Collections.Dictionary[] worldspawns, params Godot.Collections.Dictionary[] connectors)
	{
		// Each worldspawn becomes a map named map{i} under a shuffler in a fresh tree. The layout
		// run and one 1/60 s tree step are both captured by Errors.
		var tree = new SceneTree();
		var shuffler = new WorldLayoutShuffler();
		tree.Root.AddChild(shuffler);
		var maps = worldspawns.Select((properties, i) => (Node)Game.Map(shuffler, $"map{i}", properties, Vector3.Zero, Vector3.One, Vector3.Zero)).ToArray();
		foreach (var properties in connectors)
		{
			// Every connector goes on the last map, with the name the shuffler looks for.
			maps[^1].AddChild(new ConnectingRoomOrigin { Name = "entity_RoomConnector", properties = properties });
		}
		// The replacer targets "c", the targetname the connector tests use.
		var replacer = new Node3D { Name = "entity_RoomConnectorReplacer" };
		replacer.Set("properties", Game.Props("target", "c"));
		maps[^1].AddChild(replacer);
		return (Errors(() =>
		{
			shuffler.Layout();
			tree.Step(1 / 60.0);
		}), maps);
	}

	[Fact]
	public void LayoutReportsBadMaps()
	{
		var (errors, maps) = Layout(new[] { Game.Props(), Root });
		Assert.Contains("Map map0 does not have an rngbucket", errors);
		// A map with no rngbucket is reported and taken out of the tree.
		Assert.False(maps[0].IsInsideTree());

		(errors, maps) = Layout(new[] { Root, Root });
		// With two roots, map0 is removed and map1 is kept.
		Assert.Contains("multiple roots build, removing: map0", errors);
		Assert.False(maps[0].IsInsideTree());
		Assert.True(maps[1].IsInsideTree());

		var rooms = Game.Props("rngbucket", "rooms");
		(errors, maps) = Layout(new[] { rooms, Game.Props("rngbucket", "", "max_connectors", "1") }, Game.Props("targetname", "c", "spawn_from_rngbucket", "roms", "forced_connector", "true"));
		Assert.Contains("no rooms for bucket roms, typo?", errors);
		Assert.NotNull(maps[1].FindChild("entity_RoomConnectorReplacer", false, false));

		(errors, maps) = Layout(new[] { rooms, Game.Props("rngbucket", "", "max_connectors", "0") }, Game.Props("targetname", "c", "spawn_from_rngbucket", "rooms", "forced_connector", "true"));
		Assert.Contains("(1 needed), max_connectors (0) is too low", errors);
		Assert.NotNull(maps[1].FindChild("entity_RoomConnectorReplacer", false, false));
	}

	[Fact]
	public void NoiseSphereThatIsNotASphere()
	{
		var noise = new Noise
		{
			NoiseVisualFx = new GpuParticles3D { ProcessMaterial = new ParticleProcessMaterial() },
			NoiseSphere = new CollisionShape3D { Shape = new BoxShape3D() },
		};
		Assert.Contains("is not a sphere", Errors(() => new SceneTree().Root.AddChild(noise)));
	}
}
