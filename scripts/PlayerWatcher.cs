/*
 * Decides each physics frame whether a player inside this area can be seen. Body enter and exit
 * events set the tracked player. _PhysicsProcess then picks a cone half-angle and range from that
 * player's visibility level and checks the angle from the eye ray's forward axis. If the player is
 * inside the cone, it casts the ray toward the player. A ray hit on the player resets
 * TimeSincePlayerSeen to zero, which is what SeesPlayer reports.
 */
using Godot;

namespace Roguethief;

public partial class PlayerWatcher : Area3D
{
	[Export]
	public float VisiblePlayerRange = 2.0f, BarelyVisiblePlayerRange = 1.0f, InShadowPlayerRange = 0.5f;
	[Export]
	public float VisibleConeDegrees = 60.0f, BarelyVisibleConeDegrees = 45.0f, InShadowConeDegrees = 20.0f;
	public bool SeesPlayer
	{
		get { return TimeSincePlayerSeen == 0.0f; }
	}
	// If time since player seen = 0, then the watcher sees the player right now.
	public float TimeSincePlayerSeen;
	public Vector3 PlayerPosition;
	public PlayerChar TrackedPlayer;
	private SphereShape3D areaShape;
	private RayCast3D eyeRay;

	public override void _Ready()
	{
		// When several nodes match, the last one found wins, both here and for the ray below.
		foreach (Node node in FindChildren("*", "CollisionShape3D", true, true))
		{
			if (node is CollisionShape3D collShape && collShape.Shape is SphereShape3D sphere)
			{
				areaShape = sphere;
			}
		}
		foreach (Node node in FindChildren("*", "RayCast3D", true, true))
		{
			if (node is RayCast3D ray)
			{
				eyeRay = ray;
			}
		}

		BodyEntered += (Node3D body) => { if (body is PlayerChar player) TrackedPlayer = player; };
		BodyExited += (Node3D body) => { if (body == TrackedPlayer) TrackedPlayer = null; };
	}

	public override void _PhysicsProcess(double delta)
	{
		// The area sphere always uses the Visible range, so bodies beyond it never become tracked.
		areaShape.Radius = VisiblePlayerRange;
		// The timer grows before the check, so SeesPlayer stays true only until the next physics
		// step adds delta.
		TimeSincePlayerSeen += (float)delta;
		if (TrackedPlayer != null)
		{
			float coneDegrees = 0.0f, rangeUnits = 0.0f;
			switch (TrackedPlayer.Visibility)
			{
				case VisibilityLevel.InShadow:
					coneDegrees = InShadowConeDegrees;
					rangeUnits = InShadowPlayerRange;
					break;
				case VisibilityLevel.BarelyVisible:
					coneDegrees = BarelyVisibleConeDegrees;
					rangeUnits = BarelyVisiblePlayerRange;
					break;
				case VisibilityLevel.Visible:
					coneDegrees = VisibleConeDegrees;
					rangeUnits = VisiblePlayerRange;
					break;
			}
			// Note that the eye direction is the eyeRay's local -Z direction
			Vector3 playerDirectionNorm = (TrackedPlayer.GlobalPosition - eyeRay.GlobalPosition).Normalized();
			Vector3 eyeDirectionNorm = eyeRay.GlobalBasis * Vector3.Forward;
			// AngleTo measures from the axis, so a 60-degree setting gives a cone 120 degrees
			// wide.
			if (playerDirectionNorm.AngleTo(eyeDirectionNorm) <= Mathf.DegToRad(coneDegrees))
			{
				// TargetPosition is local to the ray, so the global direction is rotated back by
				// the inverse basis; in shadow the ray reaches only 0.5 units.
				eyeRay.TargetPosition = eyeRay.GlobalBasis.Inverse() * playerDirectionNorm * rangeUnits;
				eyeRay.ForceRaycastUpdate();
				if (eyeRay.IsColliding() && eyeRay.GetCollider() == TrackedPlayer)
				{
					TimeSincePlayerSeen = 0.0f;
				}
			}
			// This is updated whenever a player is tracked, even if the ray did not hit them.
			PlayerPosition = TrackedPlayer.GlobalPosition;
		}
		eyeRay.TargetPosition = Vector3.Zero;
	}
}
