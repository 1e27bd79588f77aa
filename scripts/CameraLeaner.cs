/*
 * Eases a lean value toward left/right input, rolling and sliding this node by it, and glides the
 * item holder toward its start offset, mirrored when leaning left.
 */
using Godot;

namespace Roguethief;

public partial class CameraLeaner : Node3D
{
	[Export] public Node3D ItemHolder;
	
	private float lean;
	private Vector3 itemHolderPosition;

	public override void _Ready()
	{
		itemHolderPosition = ItemHolder.Position;
	}
	
	public override void _Process(double delta)
	{
		float dt = (float)delta;
		float leanAmount = Input.GetActionStrength("lean_right") - Input.GetActionStrength("lean_left");
		// Weight 10*dt: at 60 fps about 0.17 of the remaining gap closes per frame.
		lean = Mathf.Lerp(lean, leanAmount, 10.0f * dt);
		Basis = new Basis(Vector3.Forward, lean * .05f);
		Position = new Vector3(lean * .5f, 0.0f, 0.0f);

		Vector3 target = itemHolderPosition;
		if (lean < 0.0f) target.X *= -1.0f;
		ItemHolder.Position = ItemHolder.Position.MoveToward(target, 2.0f * dt);
	}
}
