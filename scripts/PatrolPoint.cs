/*
 * A point on a guard's patrol route, built by Qodot from the map. Its "target" names the
 * "targetname" of the next point; a point with no "target" ends the route.
 */
using Godot;

namespace Roguethief;

public partial class PatrolPoint : Node3D
{
	[Export]
	public Godot.Collections.Dictionary<string, string> properties;

	public PatrolPoint Next
	{
		get
		{
			if (!properties.TryGetValue("target", out string target))
			{
				return null;
			}
			foreach (Node candidate in GetTree().GetNodesInGroup("patrolpoints"))
			{
				if (candidate is PatrolPoint point && point.properties.TryGetValue("targetname", out string name) && name == target)
				{
					return point;
				}
			}
			return null;
		}
	}

	public override void _EnterTree()
	{
		AddToGroup("patrolpoints");
	}
}
