/*
 * Rigid-body node exposing two independent boolean key flags to the editor.
 */
using Godot;

namespace Roguethief;

public partial class Door : RigidBody3D
{
	/// <summary>
	/// Not exclusive with IsGolden; both or neither may be set.
	/// </summary>
	[Export] public bool IsSilver;
	[Export] public bool IsGolden;

	public override void _Ready()
	{
	}
}
