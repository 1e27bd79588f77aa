/*
 * Emits a footstep whenever this node travels StepDistance on the ground or lands, spawning a
 * Noise child whose radius follows the player's crouch or sprint state and playing a random
 * footstep sound at a matching volume.
 */
using Godot;

namespace Roguethief;
public partial class Footstepper : Node3D
{
	[Export]
	public float StepDistance = 1f, CrouchingNoiseRadius = 1f;
	[Export]
	public float WalkingNoiseRadius = 1f, SprintingNoiseRadius = 1f;
	[Export]
	public PackedScene Noise;
	[Export]
	public PlayerChar Player;
	[Export]
	public AudioStreamPlayer3D FootstepPlayer;
	[Export]
	public AudioStreamWav[] FootstepSounds;
	private Vector3 lastFootstepPosition,lastPosition;
	private bool wasInAir;
	private RandomNumberGenerator rand;
	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		lastFootstepPosition = GlobalPosition;
		rand = new RandomNumberGenerator();
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _PhysicsProcess(double delta)
	{
		var playerdisp = GlobalPosition - lastFootstepPosition;
		if(Player.Grounded() == false)
		{
			// While airborne the anchor follows the node, so distance covered in the air never
			// counts toward a step; landing then forces one step through wasInAir.
			lastFootstepPosition = GlobalPosition;
			wasInAir = true;
		}
		else if(wasInAir || playerdisp.Length() >= StepDistance)
		{
			wasInAir = false;
			// Advancing by exactly StepDistance keeps leftover distance: with StepDistance 1 and a
			// 1.3 move, the anchor moves 1 and 0.3 carries into the next step.
			lastFootstepPosition += playerdisp.Normalized() * StepDistance;
			var noise = Noise.Instantiate<Noise>();
			if(Player.Crouched)
				noise.NoiseRadius = CrouchingNoiseRadius;
			else if(Player.Sprinting)
				noise.NoiseRadius = SprintingNoiseRadius;
			else
				noise.NoiseRadius = WalkingNoiseRadius;
			AddChild(noise);
			// The modulo keeps the index within 0 to Length minus 1.
			FootstepPlayer.Stream =  FootstepSounds[rand.Randi() % FootstepSounds.Length];
			// Crouching wins over sprinting here, the same order used for the noise radius.
			FootstepPlayer.VolumeDb = Player.Crouched ? -18 : Player.Sprinting ? 18 : 0;
			FootstepPlayer.Play();
		}
		lastPosition = GlobalPosition;
	}
	
}
