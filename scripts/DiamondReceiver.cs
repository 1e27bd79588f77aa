/*
 * Area that wins the game when a body whose first child is named "diamond" enters it.
 */
using Godot;

namespace Roguethief;

public partial class DiamondReceiver : Area3D
{
	[Signal]
	public delegate void WinGameEventHandler();

	public override void _Ready()
	{
		BodyEntered += OnBodyEntered;
	}
	
	void OnBodyEntered(Node3D body)
	{
		// The child count check keeps GetChild(0) from running on a childless body.
		if (body.GetChildCount() > 0 && body.GetChild(0).Name == "diamond")
		{
			GD.Print("Victory!");
			Input.MouseMode = Input.MouseModeEnum.Visible;
			EmitSignal(SignalName.WinGame);
		}
	}
}
