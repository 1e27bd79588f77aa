/*
 * A first-person player controller for a Godot character body. _Input and _Process turn mouse and
 * stick input into yaw (on the body) and pitch (on CameraHolder). _PhysicsProcess handles
 * crouching, gravity, jumping with coyote time, capped acceleration and friction, and stepping up
 * small ledges, then calls MoveAndSlide. PlayerShapeCast is shared scratch space: the crouch and
 * step checks reposition it, and it is reset to zero each physics frame. Arrest stops movement and
 * jumping and turns the view toward the arrestor.
 */
using Godot;
using System;

namespace Roguethief;

public partial class PlayerChar : CharacterBody3D {
	[ExportGroup("Movement speeds")]
	[Export] public float Speed = 5.0f;
	[Export] public float SprintSpeed = 10.0f;
	[Export] public float CrouchSpeed = 3.0f;

	[Export] public float Acceleration = 11.0f;
	[Export] public float Friction = 3.0f;
	[Export] public float AirFriction = 1.0f;
	[Export] public float BrakeSpeed = 3.0f;

	[ExportGroup("Vertical stuff")]
	[Export] public float JumpVelocity = 4.5f;
	[Export] public float StepHeight = 0.3f;
	[Export] public float CoyoteSeconds = 0.1f;
	private float gravity = 20.0f;
	private Vector3 groundNormal = Vector3.Up;

	[ExportGroup("Player parts")]
	[Export] public Node3D CameraHolder;
	[Export] public ShapeCast3D PlayerShapeCast;
	[Export] public CollisionShape3D PlayerShape;
	[Export] public AnimationPlayer Animator;
	[Export] public Node3D Feet;
	[Export] public EyePicker EyePicker;
	[Export] public ShadowRaycaster ShadowRaycaster;

	public bool Sprinting = false;
	public bool Crouched = false;
	private float yawRads = 0f;
	private float pitchRads = 0f;

	/// <summary>
	/// Refilled to CoyoteSeconds on every physics frame on the floor, then counts down; Grounded()
	/// stays true until it reaches zero, so a jump still works briefly after walking off an edge.
	/// </summary>
	private float coyoteTimeLeft = 0f;
	/// <summary>
	/// Result of the previous frame's MoveAndSlide, so the choice between ground and air friction
	/// lags one frame behind.
	/// </summary>
	private bool wasColliding = false;

	private Vector2 acceleratedCameraRotation = Vector2.Zero;

	private bool arrested = false;
	private Vector3 arrestDirection;

	/// <summary>
	/// A crouched player in zero brightness is InShadow. Below 0.3 (crouched) or 0.05 (standing) is
	/// BarelyVisible. For example, brightness 0.2 is BarelyVisible when crouched but Visible when
	/// standing. A standing player is never InShadow.
	/// </summary>
	public VisibilityLevel Visibility {
		get {
			if (Crouched && ShadowRaycaster.ExposedBrightness == 0) {
				return VisibilityLevel.InShadow;
			}
			if (ShadowRaycaster.ExposedBrightness < (Crouched ? 0.3 : 0.05)) {
				return VisibilityLevel.BarelyVisible;
			}
			return VisibilityLevel.Visible;
		}
	}

	public override void _Ready() {
		Input.MouseMode = Input.MouseModeEnum.Captured;
		// Starts from the scene's yaw, because _Process overwrites Basis from yawRads every frame.
		yawRads = Rotation.Y;

		Animator.Play("wake_up");
	}

	public override void _Input(InputEvent ev) {
		if (ev is InputEventMouseMotion e && Input.MouseMode == Input.MouseModeEnum.Captured) {
			// While arrested the mouse cannot yaw, since _Process steers yaw toward the arrestor,
			// but pitch stays free.
			if (!arrested) {
				yawRads -= e.Relative.X * 0.002f;
			}
			pitchRads -= e.Relative.Y * 0.002f;
			pitchRads = Mathf.Clamp(pitchRads, -Mathf.Pi / 2, Mathf.Pi / 2);
		}
	}

	public bool Grounded() {
		return coyoteTimeLeft > 0;
	}

	/// <summary>
	/// Throws unless the shape is a cylinder, because crouching rewrites its Height.
	/// </summary>
	CylinderShape3D GetShapeCastCylinder() {
		if (PlayerShapeCast.Shape is CylinderShape3D c) {
			return c;
		} else {
			throw new Exception("PlayerShapeCast should be cylinder!");
		}
	}

	CylinderShape3D GetCollisionCylinder() {
		if (PlayerShape.Shape is CylinderShape3D c) {
			return c;
		} else {
			throw new Exception("PlayerShape should be cylinder!");
		}
	}

	/// <summary>
	/// The bottom of the collision cylinder in world Y, assuming the cylinder is centred on
	/// PlayerShape.
	/// </summary>
	public float FeetY() {
		return PlayerShape.GlobalPosition.Y - (GetCollisionCylinder().Height / 2);
	}

	public override void _Process(double delta) {
		float deltaF = (float)delta;

		float cameraSpeed = 0.03f;
		if (EyePicker.HoveredItem != null) {
			cameraSpeed /= 2;
		}

		Vector2 cameraVelocity = Input.GetVector("look_left", "look_right", "look_up", "look_down") * cameraSpeed;
		if (arrested) {
			Vector3 forward = GlobalBasis * Vector3.Forward;
			forward.Y = 0;
			forward = forward.Normalized();
			// Steers at most 0.03 rad per frame toward the arrestor and stops steering within 0.01
			// rad.
			float rot = forward.SignedAngleTo(arrestDirection, Vector3.Up);
			float strength = Mathf.Abs(rot);
			if (strength > 0.01) {
				cameraVelocity.X = -Mathf.Sign(rot) * Mathf.Min(strength, 0.03f);
			}
		}
		// Eases toward the stick rate by 0.5*delta per frame; at 60 fps that is about 0.0083, so
		// full speed 0.03 takes about four frames.
		acceleratedCameraRotation = acceleratedCameraRotation.MoveToward(cameraVelocity, 0.5f * deltaF);

		// Once stick input falls under 2% of cameraSpeed, the smoothed value snaps to it, so
		// looking stops at once instead of easing out.
		if (cameraVelocity.Length() < cameraSpeed * 0.02f) {
			acceleratedCameraRotation = cameraVelocity;
		}

		pitchRads -= acceleratedCameraRotation.Y * 0.6f;
		pitchRads = Mathf.Clamp(pitchRads, -Mathf.Pi / 2, Mathf.Pi / 2);
		yawRads -= acceleratedCameraRotation.X;
		CameraHolder.Basis = new Basis(Vector3.Right, pitchRads);
		// Replacing Basis discards any other rotation or scale on the body.
		Basis = new Basis(Vector3.Up, yawRads);

		Sprinting = Input.IsActionPressed("sprint");
	}

	public override void _PhysicsProcess(double delta) {
		float deltaF = (float)delta;

		coyoteTimeLeft = Mathf.Max(0, coyoteTimeLeft - deltaF);

		if (IsOnFloor()) {
			coyoteTimeLeft = CoyoteSeconds;
			groundNormal = GetFloorNormal().Normalized();
		}

		if (!arrested && Input.IsActionJustPressed("crouch")) {
			// crouch/uncrouch
			if (!Crouched) {
				// crouch
				GetShapeCastCylinder().Height = 0.9f;
				GetCollisionCylinder().Height = 0.9f;
				Feet.Position = new Vector3(0.0f, -0.45f, 0.0f);
				CameraHolder.Position = new Vector3(0.0f, 0.25f, 0.0f);
				if (Grounded()) {
					Position -= new Vector3(0.0f, 0.5f, 0.0f);
				}

				Animator.Play("enter_sneak");
				Crouched = true;
			} else {
				// uncrouch
				PlayerShapeCast.Position = new Vector3(0.0f, SafeMargin + PlayerShapeCast.Margin, 0.0f);
				PlayerShapeCast.TargetPosition = new Vector3(0.0f, 1.0f, 0.0f);
				PlayerShapeCast.ForceShapecastUpdate();
				if (!PlayerShapeCast.IsColliding()) {
					GetShapeCastCylinder().Height = 1.9f;
					GetCollisionCylinder().Height = 1.9f;
					Feet.Position = new Vector3(0.0f, -0.9f, 0.0f);
					CameraHolder.Position = new Vector3(0.0f, 0.75f, 0.0f);
					Position += new Vector3(0.0f, 0.5f, 0.0f);

					Animator.Play("exit_sneak");
					Crouched = false;
				}
			}
		}

		if (Input.IsActionJustPressed("ui_cancel")) {
			Input.MouseMode = (Input.MouseMode == Input.MouseModeEnum.Captured) ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
		}

		// Handle Jump.
		Vector3 velocity = Velocity;
		if (!IsOnFloor()) {
			velocity.Y -= gravity * deltaF;
		}
		if (!arrested && Input.IsActionJustPressed("jump") && Grounded()) {
			velocity.Y = JumpVelocity;
			coyoteTimeLeft = 0.0f;
		}

		Vector3 horzVelocity = new Vector3(velocity.X, 0, velocity.Z);
		Vector2 inputDir = Input.GetVector("move_left", "move_right", "move_forward", "move_back");
		if (arrested) {
			inputDir = Vector2.Zero;
		}

		// Rotates input by yaw into world space. The length is kept so partial stick deflection
		// scales maxSpeed.
		Vector3 wishDir = new Basis(Vector3.Up, yawRads) * new Vector3(inputDir.X, 0, inputDir.Y);
		float wishMagnitude = wishDir.Length();
		wishDir = wishDir.Normalized();

		float maxSpeed = (Crouched) ? CrouchSpeed : (Sprinting) ? SprintSpeed : Speed;
		maxSpeed *= wishMagnitude;

		float hzSpeed = horzVelocity.Length();
		if (hzSpeed < maxSpeed) {
			// Uses pre-acceleration speed and caps the gain at maxSpeed - hzSpeed. At Speed 5,
			// full input and 60 fps, the gain is 11*5/60 ≈ 0.92 per frame.
			float acceleration = Mathf.Min(Acceleration * maxSpeed * deltaF, maxSpeed - hzSpeed);
			velocity += acceleration * wishDir;
		}

		if (horzVelocity.LengthSquared() > 0) {
			// BrakeSpeed sets a floor on the friction base, so slow drifting ends quickly. At 1
			// m/s grounded and 60 fps, 3*3/60 = 0.15 is removed. The slow-down is clamped so it
			// cannot reverse direction.
			float friction = Mathf.Max(hzSpeed, BrakeSpeed);
			float slow = Mathf.Min((wasColliding ? Friction : AirFriction) * friction * deltaF, horzVelocity.Length());
			velocity -= horzVelocity.Normalized() * slow;
		}

		Velocity = velocity;

		// Probes up by StepHeight, then along this frame's horizontal motion, then down twice
		// StepHeight. It lifts the body to the highest hit no more than StepHeight above the feet.
		if (Grounded() && StepHeight > 0) {
			// From "Advanced KinematicBody"

			Vector3 g = (Velocity - Vector3.Up * Vector3.Up.Dot(Velocity)) * deltaF;
			// Converts to the body's local frame, where the cast offsets are set.
			g = Basis.Inverse() * g;
			Vector3 stepHeightStep = new Vector3(0, StepHeight, 0);

			PlayerShapeCast.Position = Vector3.Up * SafeMargin;
			PlayerShapeCast.TargetPosition = stepHeightStep;
			PlayerShapeCast.ForceShapecastUpdate();

			if (!PlayerShapeCast.IsColliding()) {
				PlayerShapeCast.Position += PlayerShapeCast.TargetPosition;
				PlayerShapeCast.TargetPosition = g;
				PlayerShapeCast.ForceShapecastUpdate();

				if (!PlayerShapeCast.IsColliding()) {
					PlayerShapeCast.Position += PlayerShapeCast.TargetPosition;
					PlayerShapeCast.TargetPosition = -stepHeightStep * 2;
					PlayerShapeCast.ForceShapecastUpdate();

					if (PlayerShapeCast.IsColliding()) {

						// NegativeInfinity marks that no hit qualified.
						float stepHeight = Single.NegativeInfinity;
						for (int i = 0; i < PlayerShapeCast.GetCollisionCount(); ++i) {
							float colY = PlayerShapeCast.GetCollisionPoint(i).Y;
							float feetY = FeetY();

							if (colY <= feetY + StepHeight) {
								// A hit below the feet gives a negative value and lowers the body.
								stepHeight = Mathf.Max(stepHeight, colY - feetY);
							}
						}

						if (stepHeight != Single.NegativeInfinity) {
							GlobalPosition += new Vector3(0.0f, stepHeight, 0.0f);
						}
					}
				}
			}

		}

		// Clearing the offsets makes the next uncrouch or step check start from the body's origin.
		PlayerShapeCast.Position = Vector3.Zero;
		PlayerShapeCast.TargetPosition = Vector3.Zero;

		wasColliding = MoveAndSlide();
	}

	// externally callable
	public void Arrest(Vector3 fromPosition) {
		arrested = true;

		Vector3 directionToArrestor = fromPosition - GlobalPosition;
		directionToArrestor.Y = 0;
		// Flattened to the horizontal plane; _Process turns toward it each frame.
		arrestDirection = directionToArrestor.Normalized();

		Animator.Play("arrested");
	}
	public void Release() {
		// Release reloads the maps through Util.
		Util.ReloadMaps(this);
	}

	// externally callable
	public void FadeOut() {
		Animator.Play("fade_out");
	}

	public void Faded() {
	}
}
