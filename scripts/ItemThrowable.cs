/*
 * A held item that is thrown from the first-person view when the use action is pressed while it is
 * ReadyToThrow. It is moved back under its original parent at the matching world position and
 * launched on the next physics step. Contacts set hitSomething, and _IntegrateForces then records
 * the contact normal. The next physics step after that settles the item: a door item frees itself
 * and the matched door, and any HitSpawnable is placed at the hit, aligned to the surface.
 */
using Godot;
namespace Roguethief;


public partial class ItemThrowable : RigidBody3D
{
	[Export]
	public string ItemDisplayName;
	[Export]
	public PackedScene HitSpawnable;
	[Export]
	public bool OpenSilverDoor = false;
	[Export]
	public bool OpenGoldenDoor = false;

	public Node3D OriginalParent;
	public EyePicker Picker;

	public enum ThrowState { Static, ReadyToThrow, Flying }
	public ThrowState State = ThrowState.Static;
	Vector3? throwImpulse = null;
	Vector3? hitNormal = null;
	bool hitSomething = false;
	Door openedDoor;
	public override void _Ready()
	{
		OriginalParent = GetParent<Node3D>();

		BodyEntered += OnBodyEntered;
	}

	public override void _Process(double delta)
	{
		if (State == ThrowState.ReadyToThrow && Input.IsActionJustPressed("use_item"))
		{
			// Sign of the parent's local X picks which side the 0.02 rad yaw nudge below goes.
			float sideSign = Mathf.Sign(GetParentNode3D().Position.X);
			// The global pose is captured before reparenting, because RemoveChild/AddChild would
			// otherwise change it.
			Vector3 initGlobalPos = GlobalPosition;
			Quaternion initQuat = GlobalBasis.GetRotationQuaternion();
			Util.SetVisualInstanceLayerMasks(this, Layer.MaskForOnly(Layer.WORLD));

			GetParent().RemoveChild(this);
			OriginalParent.AddChild(this);
			GlobalPosition = Util.TransferCameraSpace(initGlobalPos, Picker.HudCamera, Picker.WorldCamera);
			GlobalBasis = new Basis(initQuat);

			var pickerRot = Picker.GlobalRotation;
			Picker = null;
			Freeze = false;
			ContactMonitor = true;

			// The pitch is raised 0.2 rad and clamped to ±π/2, so a pitch of 1.5 becomes π/2.
			float cappedXRot = Mathf.Clamp(pickerRot.X + 0.2f, -Mathf.Pi / 2, Mathf.Pi / 2);
			Quaternion xAdjust = new Quaternion(Vector3.Right, cappedXRot);
			Quaternion yAdjust = new Quaternion(Vector3.Up, pickerRot.Y + 0.02f * sideSign);
			// Yaw is applied after pitch, giving a 15-unit impulse along the aimed forward.
			throwImpulse = yAdjust * xAdjust * Vector3.Forward * 15;
			State = ThrowState.Flying;
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		// The impulse is applied once, in the physics step, then cleared.
		if (throwImpulse is Vector3 impulse)
		{
			ApplyImpulse(impulse);
			ApplyTorqueImpulse(GlobalBasis * Vector3.Left * 0.2f);
			throwImpulse = null;
		}

		// hitNormal is only filled by _IntegrateForces after hitSomething is set, so the spawn
		// waits a step for the contact.
		if (hitSomething && this.hitNormal is Vector3 hitNormal)
		{
			State = ThrowState.Static;
			ContactMonitor = false;
			hitSomething = false;
			// A door item that hit no matching door returns here, staying in the world without
			// spawning.
			if (OpenGoldenDoor)
			{
				if (openedDoor is not null)
				{
					QueueFree();
					openedDoor.QueueFree();
				}

				else return;
			}
			else if (OpenSilverDoor)
			{
				if (openedDoor is not null)
				{
					QueueFree();
					openedDoor.QueueFree();
				}

				else return;
			}


			if (HitSpawnable != null)
			{
				var spawned = HitSpawnable.Instantiate();
				GetParent().AddChild(spawned);
				if (spawned is Node3D spawnedAsNode3D)
				{
					spawnedAsNode3D.GlobalPosition = GlobalPosition;
					// This gives the velocity's direction along the surface: velocity (0,0,-1) on
					// normal (0,1,0) gives side (1,0,0) and lookDir (0,0,-1).
					Vector3 oldVelocityDir = LinearVelocity.Normalized();
					Vector3 sideAxis = oldVelocityDir.Cross(hitNormal);
					Vector3 lookDir = -sideAxis.Cross(hitNormal);
					spawnedAsNode3D.LookAt(spawnedAsNode3D.GlobalPosition + lookDir, hitNormal);
				}

				QueueFree();
			}
		}
	}

	public override void _IntegrateForces(PhysicsDirectBodyState3D state)
	{
		if (state.GetContactCount() > 0 && hitSomething)
		{
			hitNormal = state.GetContactLocalNormal(0);
		}
	}

	void OnBodyEntered(Node body)
	{
		// The door is recorded even outside flight, and hits on the player never count.
		if (State == ThrowState.Flying && body is not PlayerChar)
		{
			hitSomething = true;
		}

		if (body is Door door)
		{
			if (door.IsSilver && OpenSilverDoor || door.IsGolden && OpenGoldenDoor)
			{
				openedDoor = door;
			}
		}
	}
}
