/*
 * Runs a patrolling guard as a stack of states, and _Process acts each frame on whichever state is
 * on top. _Process turns the visual toward targetDirection, picks a relaxed or combat animation,
 * then runs the top state, which sets NavAgent.TargetPosition or pushes, pops or replaces states.
 * _PhysicsProcess walks the body along the navigation path and writes back idle, currentMoveSpeed
 * and targetDirection for the next _Process to read. OnNoiseHeard records where a noise came from
 * and can start an investigation, while TogglePowerSwitch sets dead, which halts both loops'
 * behaviour.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Roguethief;

public partial class GuardChar : RigidBody3D
{
	/// <summary>
	/// Chasing and ScanningOddity are pushed on top of the current state, so popping them resumes
	/// whatever the guard was doing underneath.
	/// </summary>
	enum GuardState
    {
		Initial,
		Scanning,
		MovingToNext,
		ScanningOddity,
		MovingToOddity,
		Chasing,
		Arresting
	}

	[Export]
	public float MoveSpeed = 1.0f;
	[Export]
	public float RunSpeed = 2.0f;
	[Export]
	public float TurnSpeed = 1.0f;
	[Export]
	public AnimationPlayer Animator;
	[Export]
	public AnimationPlayer PowerOffAnimator;
	[Export]
	public NavigationAgent3D NavAgent;
	[Export]
	public Node3D CharacterVisual;
	[Export]
	public RayCast3D GroundCast;
	[Export]
	public RayCast3D EyeCast;
	[Export]
	public Godot.Collections.Dictionary<string, float> AnimationSpeedToMovementSpeedRatios;
	[Export]
	public PlayerWatcher Eyes;
	[Export]
	public PatrolPoint PatrolPoint;
	/// <summary>
	/// Only the "target" key is read here: it is matched against the "targetname" property of nodes
	/// in the "patrolpoints" group.
	/// </summary>
	[Export]
	public Godot.Collections.Dictionary<string, string> properties;
	[Export]
	public Label3D DebugLabel;

	/// <summary>
	/// The first physics frame returns early and only sets this flag, so no navigation query runs
	/// on that frame.
	/// </summary>
	private bool navigationServerSynced = false;
	private bool relaxed = true;
	private bool running = false;
	private bool idle = true;

	private Vector3 targetDirection;
	private float currentMoveSpeed = 0.0f;

	/// <summary>
	/// Initial stays at the bottom because it pushes Scanning rather than replacing itself, so Peek
	/// has a state to return while the guard patrols.
	/// </summary>
	Stack<GuardState> stateStack;

	private Vector3 oddityPosition;
	/// <summary>
	/// Seconds spent in the current scanning state; it is reset to zero whenever a scanning state
	/// is entered.
	/// </summary>
	private float scannedFor;

	private bool dead = false;

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		// An early return here also leaves stateStack unassigned for this call.
		if (Util.ReadyNeedsToBeDeferredForQodotBuild(this))
        {
			return;
        }

        // The first matching patrol point wins; with no match, the exported PatrolPoint is kept.
        if (properties.TryGetValue("target", out string targetname))
        {
            foreach (GodotObject patrolpointCandidate in GetTree().GetNodesInGroup("patrolpoints"))
            {
                if (patrolpointCandidate is PatrolPoint candidatePatrolPoint)
                {
                    if (candidatePatrolPoint.properties.TryGetValue("targetname", out string candidateName) && candidateName == targetname)
                    {
                        PatrolPoint = candidatePatrolPoint;
                        break;
                    }
                }
            }
        }
		// Starting with the visual's own forward means the guard does not turn on its first frame.
		targetDirection = CharacterVisual.GlobalBasis * Vector3.Forward;
		stateStack = new Stack<GuardState>();
		stateStack.Push(GuardState.Initial);
    }

	public override void _Process(double delta)
	{
		float deltaF = (float)delta;

		if (GroundCast.IsColliding())
		{
			Vector3 newPosition = CharacterVisual.Position;
			// The visual eases toward the ground hit relative to the body at 3 units per second,
			// e.g. 0.05 per frame at 60 fps.
			newPosition.Y = Mathf.MoveToward(newPosition.Y, (GroundCast.GetCollisionPoint() - GlobalPosition).Y, 3.0f * deltaF);
			CharacterVisual.Position = newPosition;
        }

		if (DebugLabel != null)
        {
            // This runs before the dead check, so the label still updates after power-off.
            DebugLabel.Text = dead ? "dead" : $"{stateStack.Peek()}";
        }

		if (dead)
		{
			return;
        }

		Vector3 before = targetDirection;
		Vector3 after = CharacterVisual.GlobalBasis * Vector3.Forward;
		before.Y = 0.0f;
		after.Y = 0.0f;

		// Both directions are flattened, so this is the yaw from the current facing to the target;
		// rotating by its sign closes the gap.
		float angle = after.SignedAngleTo(before, Vector3.Up);
		float absAngle = Mathf.Abs(angle);

		bool isTurning = absAngle > 0.01f;
		if (isTurning)
		{
			// Clamping to the remaining angle prevents overshoot, e.g. TurnSpeed 1 at 0.016 s
			// turns at most 0.016 rad per frame.
			float remainingRotation = Mathf.Min(absAngle, (TurnSpeed) * deltaF);
			CharacterVisual.RotateY(remainingRotation * Mathf.Sign(angle));
		}

		// Put this after checking for turning, to make sure that turning happens in relaxed mode
		bool walking = (!idle) | isTurning;
		if (relaxed)
		{
			if (walking)
			{
				PlayAnimation("guard_skeleton|guardrelaxedwalk");
			}
			else
			{
				PlayAnimation("guard_skeleton|guardrelaxedidle");
			}
		}
		else
		{
			if (walking)
			{
				PlayAnimation("guard_skeleton|guardcombatwalk");
			}
			else
			{
				PlayAnimation("guard_skeleton|guardcombatidle");
			}
		}

		// Sight pre-empts every other state by pushing Chasing above it, so losing the player
		// later returns to that state.
		if (Eyes.SeesPlayer && CurrentState() != GuardState.Arresting && CurrentState() != GuardState.Chasing)
		{
			PushState(GuardState.Chasing);
		}

		// Both flags are cleared every frame and only the patrol and chase states set them again;
		// the animation above and OnNoiseHeard read the value left by the previous frame.
		relaxed = false;
		running = false;

		switch(stateStack.Peek())
        {
			case GuardState.Initial:
				PushState(GuardState.Scanning);
                scannedFor = 0;
				return;

			case GuardState.Scanning:
				relaxed = true;
				scannedFor += deltaF;

				// Leaves as soon as a patrol point exists that the agent is not already targeting.
				if (this.PatrolPoint != null && NavAgent.TargetPosition != this.PatrolPoint.GlobalPosition)
				{
					ReplaceState(GuardState.MovingToNext);
				}

				// After five seconds at a point that has a Next, the guard advances along the
				// chain.
				if (scannedFor > 5.0f && this.PatrolPoint != null && this.PatrolPoint.Next != null)
				{
					this.PatrolPoint = this.PatrolPoint.Next;
					ReplaceState(GuardState.MovingToNext);
				}

				return;

			case GuardState.ScanningOddity:
				// Faces the noise for five seconds, then pops back to the state underneath.
				targetDirection = (oddityPosition - GlobalPosition).Normalized();
				scannedFor += deltaF;

				if (scannedFor > 5.0f)
                {
					PopState();
					return;
                }

                return;

			case GuardState.MovingToNext:
				relaxed = true;

				// Arrival needs both the target set and the path finished, so the first frame here
				// only assigns the target.
				if (NavAgent.TargetPosition == PatrolPoint.GlobalPosition && NavAgent.IsNavigationFinished())
				{
					// On arrival the guard adopts the patrol point's facing.
					targetDirection = PatrolPoint.GlobalBasis * Vector3.Forward;
					ReplaceState(GuardState.Scanning);
					scannedFor = 0.0f;
				}
				else if (this.PatrolPoint != null)
				{
					NavAgent.TargetPosition = PatrolPoint.GlobalPosition;
				}
				else
				{
					// I don't think we should ever come up here, because we don't want the guard entering any other state without a patrol point to return to, but it's
					// a good escape valve just in case
					ReplaceState(GuardState.Scanning);
					scannedFor = 0.0f;
				}
				return;

			case GuardState.MovingToOddity:
				// Same pattern as patrolling: target first, then switch to scanning once the path
				// is finished.
				if (NavAgent.TargetPosition == oddityPosition && NavAgent.IsNavigationFinished())
				{
					ReplaceState(GuardState.ScanningOddity);
					scannedFor = 0.0f;
					return;
				}
				else
				{
					NavAgent.TargetPosition = oddityPosition;
				}

				return;

			case GuardState.Chasing:
				running = true;

				// After ten seconds without seeing the player the chase ends and the underlying
				// state resumes.
				if (Eyes.TimeSincePlayerSeen > 10.0f)
                {
					PopState();
					return;
                }

				// Arrest needs distance under 2, a finished path and a tracked player; otherwise
				// the target keeps following the last known player position.
				if (GlobalPosition.DistanceTo(Eyes.PlayerPosition) < 2.0f && NavAgent.IsNavigationFinished() && Eyes.TrackedPlayer != null)
				{
					PushState(GuardState.Arresting);
					Eyes.TrackedPlayer.Arrest(GlobalPosition);
				}
				else
				{
					NavAgent.TargetPosition = Eyes.PlayerPosition;
				}

				return;

			case GuardState.Arresting:

				// Right now we have an ad-hoc way to run the end of day sequence, which consists of throwing some guards into the arresting state, then getting them into position by this point.
				// Maybe we can find some better way to handle that, instead of doing it in this "hacky" way.
				targetDirection = (oddityPosition - GlobalPosition).Normalized();

				if (Eyes.SeesPlayer)
                {
					targetDirection = (Eyes.PlayerPosition - GlobalPosition).Normalized();
                }

				if (GlobalPosition.DistanceTo(Eyes.PlayerPosition) > 2.0f || Eyes.TimeSincePlayerSeen > 10.0f)
				{
					PopState();
				}
				return;
		}
    }

	/// <summary>
	/// Swaps only the top entry, keeping the stack depth so pushed-over states survive.
	/// </summary>
	private void ReplaceState(GuardState newState)
    {
		stateStack.Pop();
		stateStack.Push(newState);
    }

	private void PushState(GuardState newState)
    {
		stateStack.Push(newState);
    }

	private void PopState()
    {
		stateStack.Pop();
	}

	private GuardState CurrentState()
    {
		return stateStack.Peek();
    }

	private void PlayAnimation(String animation)
    {
		// Playback speed is currentMoveSpeed times the ratio, e.g. 1.5 × 0.8 = 1.2; animations
		// without a ratio play at default speed, both with a 0.5 blend.
		if (AnimationSpeedToMovementSpeedRatios.TryGetValue(animation, out float speedRatio))
		{
			Animator.Play(animation, 0.5f, currentMoveSpeed * speedRatio);
		}
		else
		{
			Animator.Play(animation, 0.5f);
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		float deltaF = (float)delta;

		Vector3 before = GlobalPosition;
		Vector3 after;

		if (!navigationServerSynced)
		{
			navigationServerSynced = true;
			return;
		}

		var navMap = NavAgent.GetNavigationMap();
		// Whoops, I don't understand how the projection works for this spherical navigation thing
		GroundCast.GlobalPosition = NavigationServer3D.MapGetClosestPoint(navMap, GlobalPosition) + new Vector3(0, 0.5f, 0);

        if (dead)
		{
			return;
        }

        if (!NavAgent.IsNavigationFinished())
		{
			float moveSpeed = running ? RunSpeed : MoveSpeed;
			float distance = moveSpeed * deltaF;
			Vector3 nextPathPosition = NavAgent.GetNextPathPosition();
			Vector3 toNextPathPosition = nextPathPosition - GlobalPosition;
			Vector3 straightDirection = toNextPathPosition.Normalized();
			Vector3 forwardTarget = GlobalPosition + straightDirection * distance;
			// Because the direction is normalized, this equals one step length, or zero when the
			// guard sits on the path point.
			float desiredDistance = (forwardTarget - before).Length();

			// Probe further and further ahead until the point projected onto the navigation mesh has moved far enough
			after = before;
			// Probe distances double, e.g. 0.02, 0.04, 0.08, until the projection moves more than
			// half a step, or the probe passes the path point and the guard snaps to it.
			for (int i = 0; i < 100; i++)
			{
				float probeDistance = distance * Mathf.Pow(2.0f, i);
				if (probeDistance > toNextPathPosition.Length())
				{
					after = nextPathPosition;
					break;
				}

				after = NavigationServer3D.MapGetClosestPoint(navMap, forwardTarget + straightDirection * probeDistance);
				if ((after - before).Length() > desiredDistance * 0.5)
				{
					break;
				}
			}

			// Eases toward the measured speed at 10 units per second, smoothing animation playback
			// rate.
			currentMoveSpeed = Mathf.MoveToward(currentMoveSpeed, (after - before).Length() / deltaF, 10.0f * deltaF);

			GlobalPosition = after;

			// Facing follows the actual movement, overriding any direction a state set that frame.
			targetDirection = (after - before).Normalized();
			idle = false;
		}
		else
		{
			idle = true;
		}
	}

	public void OnNoiseHeard(Area3D area)
    {
		if (area is Noise noise)
        {
			// We may want additional conditions to avoid "overhearing" a noise - does area monitoring always require line of sight?
			Vector3 noisePosition = noise.GlobalPosition;

			// This is computed before oddityPosition is overwritten, so it compares the new noise
			// with the previous one.
			Vector3 currentTargetDirection = (oddityPosition - GlobalPosition).Normalized();
			Vector3 comingDirection = (noisePosition - GlobalPosition).Normalized();

			float similarity = comingDirection.Dot(currentTargetDirection);

			if (CurrentState() == GuardState.ScanningOddity)
            {
				// A dot above 0.7, within about 45 degrees of the earlier noise, turns scanning
				// into walking to the noise.
				if (similarity > 0.7f)
                {
					ReplaceState(GuardState.MovingToOddity);
				}
            }
			else
            {
				// relaxed is true only after a frame in Scanning or MovingToNext, so only a
				// patrolling guard starts scanning a noise.
				if (CurrentState() != GuardState.MovingToOddity && relaxed)
                {
					PushState(GuardState.ScanningOddity);
					scannedFor = 0.0f;
                }
            }


			// Maybe we want to keep track of more than one noise?
			oddityPosition = noisePosition;
        }
    }

	public Vector3 GazeDirection()
    {
		// Gaze comes from EyeCast's orientation, not from the visual body.
		return EyeCast.GlobalBasis * Vector3.Forward;
    }

	public void TogglePowerSwitch()
    {
		// Layer 0 removes the guard from collision layers; the state machine and movement stop,
		// while the label and ground settling continue.
		dead = true;
		CollisionLayer = 0;
		PowerOffAnimator.Play("power_off_guard");
    }
}
