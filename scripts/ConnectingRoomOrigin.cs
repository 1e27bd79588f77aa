/*
 * Marks a room connection point carrying an editor-set properties dictionary.
 */
using Godot;
using System.Collections.Generic;

namespace Roguethief;

public partial class ConnectingRoomOrigin : Node3D
{
	[Export] public Godot.Collections.Dictionary properties;
}
