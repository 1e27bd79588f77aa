/*
 * Tests the items the player picks up from the shelf. A thrown paint can leaves paint that slides
 * down and fades on a wall but stays on the floor. A key opens only the door it matches. The
 * receiver starts the player's fade_out only for the diamond. HandTest stills the guard and adds
 * grab and throw helpers that the item and key tests share.
 */
using System.Linq;
using Godot;
using Xunit;

namespace Roguethief.Tests;

public abstract class HandTest : GameTest
{
	protected HandTest()
	{
		StillGuard();
	}

	// From the shelf east of the player, then facing north again.
	protected ItemThrowable Grab(string name)
	{
		var item = Get<ItemThrowable>(name);
		// The player stands at x 0 on the item's z. A yaw of -π/2 turns from north to the shelf in
		// the east, and the later +π/2 turns back.
		Player.GlobalPosition = new Vector3(0, 0.95f, item.GlobalPosition.Z);
		Look(-Mathf.Pi / 2);
		Hold("grab", 1);
		Frames(30);
		Look(Mathf.Pi / 2);
		return item;
	}

	protected ItemThrowable ThrowFrom(string name, Vector3 at, float pitch = 0)
	{
		var item = Grab(name);
		Player.GlobalPosition = at;
		Look(0, pitch);
		Hold("use_item", 1);
		return item;
	}
}

public class ItemTests : HandTest
{
	/// <summary>
	/// Single throws unless the item has exactly one MeshInstance3D child. The tests expect its
	/// render layers to be 2 while held and 1 once thrown.
	/// </summary>
	uint Layers(ItemThrowable item) => item.GetChildren().OfType<MeshInstance3D>().Single().Layers;

	[Fact]
	public void HoverGrabThrowAndPaintOnAWall()
	{
		var hover = Get<Control>("HoverGroup");
		Player.GlobalPosition = new Vector3(-1, 0.95f, 0);
		Look(-Mathf.Pi / 2);
		Assert.False(hover.Visible);
		Player.GlobalPosition = new Vector3(0, 0.95f, 0);
		Frames(2);
		Assert.True(hover.Visible);
		Assert.Equal("Paint can", Get<Label>("HoverText").Text);

		var can = Get<ItemThrowable>("paint_can");
		var at = can.GlobalPosition;
		Hold("grab", 1);
		Assert.Same(Get<Node3D>("ItemHolder"), can.GetParent());
		Assert.True(can.GlobalPosition.DistanceTo(at) < 0.2f);
		Assert.Equal(2u, Layers(can));
		Frames(30);
		Look(Mathf.Pi / 2);

		Hold("use_item", 1);
		Assert.Equal(ItemThrowable.ThrowState.Flying, can.State);
		Assert.Equal(1u, Layers(can));
		Frames(10);
		Assert.True(can.GlobalPosition.Z < -1.5f);
		// The can flies north (toward -z) from x 0 but is expected to have drifted to about x 0.4,
		// within 0.05.
		Assert.Equal(0.4f, can.GlobalPosition.X, 0.05f);
		Frames(30);
		Assert.False(can.IsInsideTree());
		var paint = Get<FadeOnWall>("Paint");
		// The basis times Up gives the paint's facing. Back is (0, 0, 1), so the paint lies on a
		// wall facing south, toward where the can came from.
		Assert.Equal(Vector3.Back, (paint.GlobalBasis * Vector3.Up).Round());
		float y = paint.GlobalPosition.Y;
		Frames(60);
		// After 60 frames the paint has faded below 0.7 alpha and slid more than 0.1 down. After
		// 90 more it is removed.
		Assert.True(paint.Modulate.A < 0.7f);
		Assert.True(paint.GlobalPosition.Y < y - 0.1f);
		Frames(90);
		Assert.False(paint.IsInsideTree());
	}

	[Fact]
	public void PaintOnTheFloorStays()
	{
		// A pitch of -1.2 radians looks steeply down, so the can hits the floor in front of the
		// player.
		ThrowFrom("paint_can", new Vector3(0, 0.95f, 0), -1.2f);
		Frames(200);
		var paint = Get<FadeOnWall>("Paint");
		Assert.Equal(Vector3.Up, (paint.GlobalBasis * Vector3.Up).Round());
		// Unlike paint on a wall, floor paint is still fully opaque after 200 frames.
		Assert.Equal(1, paint.Modulate.A);
	}
}

public class KeyTests : HandTest
{
	[Fact]
	public void SilverKeyOpensTheSilverDoor()
	{
		var key = ThrowFrom("silver_key", new Vector3(-3.4f, 0.95f, -2));
		var door = Get<Door>("entity_14_silver_door");
		Frames(40);
		Assert.False(key.IsInsideTree());
		Assert.False(door.IsInsideTree());
	}

	[Fact]
	public void SilverKeyDoesNotOpenTheGoldenDoor()
	{
		var key = ThrowFrom("silver_key", new Vector3(-7.4f, 0.95f, -2));
		var door = Get<Door>("entity_15_golden_door");
		Frames(40);
		Assert.True(key.IsInsideTree());
		Assert.True(door.IsInsideTree());
		// The wrong key is not used up. It stays in the tree and settles back to Static.
		Assert.Equal(ItemThrowable.ThrowState.Static, key.State);
	}
}

public class WinningTests : GameTest
{
	[Fact]
	public void OnlyTheDiamondWins()
	{
		StillGuard();
		Frames(130);
		var receiver = Get<DiamondReceiver>("entity_16_receiver").GlobalPosition;
		// Each item is dropped straight onto the receiver. Only the diamond starts fade_out on the
		// player's animator within two frames.
		Get<ItemThrowable>("paint_can").GlobalPosition = receiver;
		Frames(2);
		Assert.NotEqual("fade_out", Player.Animator.CurrentAnimation);
		Get<ItemThrowable>("diamond").GlobalPosition = receiver;
		Frames(2);
		Assert.Equal("fade_out", Player.Animator.CurrentAnimation);
	}
}
