/*
 * Shifts this node each frame by the world-space motion of a named skeleton bone on each enabled
 * axis. On those axes it cancels any movement inherited from its parent, so only the bone's motion
 * counts. _Ready finds the bone and stores both starting positions, which _Process then refreshes
 * every frame.
 */
using Godot;

namespace Roguethief;

public partial class BoneFollower : Node3D
{

	[Export] public bool FollowX = true;
	[Export] public bool FollowY = true;
	[Export] public bool FollowZ = true;
	[Export] public Skeleton3D Skeleton;
	[Export] public string BoneName;

	private int boneIndex;
	private Vector3 prevBonePosition;
	private Vector3 prevOwnPosition;

	public override void _Ready()
	{
		boneIndex = Skeleton.FindBone(BoneName);
		// Bone pose is skeleton-local; the skeleton's global transform puts it in world space.
		prevBonePosition = Skeleton.GlobalTransform * Skeleton.GetBonePosePosition(boneIndex);
		prevOwnPosition = GlobalPosition;
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta)
	{
		// Get the total delta of both the bone and the parent node
		Vector3 bonePosition = Skeleton.GlobalTransform * Skeleton.GetBonePosePosition(boneIndex);
		Vector3 deltaBone = bonePosition - prevBonePosition;
		prevBonePosition = bonePosition;

		Vector3 ownPosition = GlobalPosition;
		Vector3 deltaOwn = ownPosition - prevOwnPosition;

		// Example: bone moved +0.2, parent carried node +0.5, so X gains -0.3, netting +0.2.
		if (FollowX)
			ownPosition.X += deltaBone.X - deltaOwn.X;

		if (FollowY)
			ownPosition.Y += deltaBone.Y - deltaOwn.Y;

		if (FollowZ)
			ownPosition.Z += deltaBone.Z - deltaOwn.Z;

		GlobalPosition = ownPosition;

		// Storing the adjusted position makes next frame's deltaOwn measure only outside movement.
		prevOwnPosition = ownPosition;
	}
}
