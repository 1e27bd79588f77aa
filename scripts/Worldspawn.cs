/*
 * Static body whose exported properties dictionary holds the keys the shuffler reads.
 */
using Godot;

namespace Roguethief;

public partial class Worldspawn : StaticBody3D{
	[Export]
	public Godot.Collections.Dictionary properties;
}
