/*
 * A menu that focuses a set control on load and offers start and quit actions.
 */
using Godot;

namespace Roguethief;

public partial class MainMenu : Control
{
	[Export]
	public Control InitialSelection;
	[Export]
	public AnimationPlayer Animator;

	public override void _Ready()
	{
		SetInitialFocus();
	}

	public void SetInitialFocus()
	{
		InitialSelection.GrabFocus();
	}

	public override void _Process(double delta)
	{
		// Any input during the animation skips it 10 seconds ahead, then restores focus.
		if (Input.IsAnythingPressed() && Animator.IsPlaying())
		{
			Animator.Advance(10.0);
			SetInitialFocus();
		}
	}

	public void PlayGame()
	{
		GetTree().ChangeSceneToFile("res://scenes/game_world.tscn");
	}

	public void ExitGame()
	{
		GetTree().Quit();
	}
}
