// Stand-in for the Godot engine: 3D nodes, lights, cameras, animation, audio and controls, as
// property holders with Godot's defaults that behave only where the scripts read them.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Node3D : Node
{
	public Transform3D Transform { get; set; } = Transform3D.Identity;
	public bool Visible { get; set; } = true;

	public Vector3 Position
	{
		get => Transform.Origin;
		set => Transform = new Transform3D(Transform.Basis, value);
	}

	public Basis Basis
	{
		get => Transform.Basis;
		set => Transform = new Transform3D(value, Transform.Origin);
	}

	public Vector3 Rotation => Basis.GetEuler();

	// Relative to the nearest Node3D ancestor.
	private Transform3D ParentSpace()
	{
		for (var ancestor = GetParent(); ancestor != null; ancestor = ancestor.GetParent())
		{
			if (ancestor is Node3D node3D)
			{
				return node3D.GlobalTransform;
			}
		}
		return Transform3D.Identity;
	}

	public Transform3D GlobalTransform
	{
		get => ParentSpace() * Transform;
		set => Transform = ParentSpace().AffineInverse() * value;
	}

	public Vector3 GlobalPosition
	{
		get => GlobalTransform.Origin;
		set => GlobalTransform = new Transform3D(GlobalTransform.Basis, value);
	}

	public Basis GlobalBasis
	{
		get => GlobalTransform.Basis;
		set => GlobalTransform = new Transform3D(value, GlobalTransform.Origin);
	}

	public Vector3 GlobalRotation => GlobalBasis.GetEuler();

	public Node3D GetParentNode3D() => GetParent() as Node3D;

	public void RotateY(float angle)
	{
		Basis = new Basis(Vector3.Up, angle) * Basis;
	}

	public void LookAt(Vector3 target, Vector3? up = null)
	{
		GlobalBasis = Basis.LookingAt(target - GlobalPosition, up ?? Vector3.Up);
	}
}

public partial class VisualInstance3D : Node3D
{
	public uint Layers { get; set; } = 1;
}

// Art is a blank placeholder: a mesh instance shows nothing.
public partial class MeshInstance3D : VisualInstance3D { }

public partial class Light3D : VisualInstance3D
{
	public float LightEnergy { get; set; } = 1;
	public bool ShadowEnabled { get; set; }
}

public partial class OmniLight3D : Light3D
{
	public float OmniRange { get; set; } = 5;
	public float OmniAttenuation { get; set; } = 1;
}

public partial class SpotLight3D : Light3D
{
	public float SpotRange { get; set; } = 5;
	public float SpotAttenuation { get; set; } = 1;
	public float SpotAngle { get; set; } = 45;
	public float SpotAngleAttenuation { get; set; } = 1;
}

public partial class DirectionalLight3D : Light3D { }

public partial class Camera3D : Node3D { }

public partial class Decal : VisualInstance3D
{
	public Color Modulate { get; set; } = new(1, 1, 1);
}

public partial class Label3D : VisualInstance3D
{
	public string Text { get; set; } = "";
}

public class Material : Resource { }

public class ParticleProcessMaterial : Material { }

// A one-shot emission stops after its Lifetime.
public partial class GpuParticles3D : VisualInstance3D
{
	private bool emitting;
	private double emittedFor;

	public bool OneShot { get; set; }
	public double Lifetime { get; set; } = 1;
	public Material ProcessMaterial { get; set; }

	public bool Emitting
	{
		get => emitting;
		set
		{
			emitting = value;
			emittedFor = 0;
		}
	}

	public override void _Process(double delta)
	{
		emittedFor += delta;
		if (emitting && OneShot && emittedFor >= Lifetime)
		{
			emitting = false;
		}
	}
}

public partial class Skeleton3D : Node3D
{
	private readonly List<(string Name, Vector3 Pose)> bones = new();

	public int AddBone(string name)
	{
		bones.Add((name, Vector3.Zero));
		return bones.Count - 1;
	}

	public int FindBone(string name) => bones.FindIndex(bone => bone.Name == name);
	public Vector3 GetBonePosePosition(int boneIdx) => bones[boneIdx].Pose;

	public void SetBonePosePosition(int boneIdx, Vector3 position)
	{
		bones[boneIdx] = (bones[boneIdx].Name, position);
	}
}

public class AudioStream : Resource { }

// A blank placeholder: no sound is made.
public class AudioStreamWav : AudioStream { }

public partial class AudioStreamPlayer3D : Node3D
{
	public AudioStream Stream { get; set; }
	public float VolumeDb { get; set; }
	public bool Playing { get; private set; }

	/// <summary>
	/// Godot clears Playing when the stream ends; here it stays true after the first Play.
	/// </summary>
	public void Play(float fromPosition = 0)
	{
		Playing = true;
	}
}

// The host gives each animation its length and the method calls that its tracks would make.
public partial class AnimationPlayer : Node
{
	private readonly Dictionary<string, (double Length, bool Loop, (double Time, Action Call)[] Calls)> animations = new();
	private double position;
	private float speed = 1;

	public string Autoplay { get; set; } = "";
	public string CurrentAnimation { get; private set; } = "";
	public event Action<StringName> AnimationStarted;

	public void Add(string name, double length, bool loop = false, params (double Time, Action Call)[] calls)
	{
		animations[name] = (length, loop, calls);
	}

	public bool IsPlaying() => CurrentAnimation != "";

	/// <summary>
	/// In this stub an animation is only a length plus timed calls, with no tracks, so playing
	/// changes no property; only the calls given to Add run.
	/// </summary>
	public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
	{
		speed = customSpeed;
		if (name == CurrentAnimation)
		{
			return;
		}
		if (!animations.ContainsKey(name))
		{
			GD.PrintErr($"ERROR: Animation not found: {name}.");
			return;
		}
		CurrentAnimation = name;
		position = 0;
		AnimationStarted?.Invoke(name);
	}

	public void Advance(double delta)
	{
		if (!IsPlaying())
		{
			return;
		}
		var (length, loop, calls) = animations[CurrentAnimation];
		double from = position;
		position += delta * speed;
		foreach (var (time, call) in calls)
		{
			if (time > from && time <= position)
			{
				call();
			}
		}
		if (position >= length)
		{
			position = loop ? position % length : 0;
			CurrentAnimation = loop ? CurrentAnimation : "";
		}
	}

	public override void _Ready()
	{
		if (Autoplay != "")
		{
			Play(Autoplay);
		}
	}

	public override void _Process(double delta) => Advance(delta);
}

public partial class Control : Node
{
	private static Control focused;

	public bool Visible { get; set; } = true;

	public void GrabFocus()
	{
		focused = this;
	}

	public bool HasFocus() => focused == this;
}

public partial class Label : Control
{
	public string Text { get; set; } = "";
}

public partial class Button : Control
{
	public event Action Pressed;

	// What a click on the button does.
	public void Click() => Pressed?.Invoke();
}
