/*
 * A camera that copies the target node's whole global transform every frame.
 */
using Godot;
namespace Roguethief;


public partial class NodeFollower : Camera3D
{
	[Export]
	public Node3D target;
	public override void _Process(double delta)
	{
		// target must be assigned, since it is read every frame.
		GlobalTransform = target.GlobalTransform;
	}
}
