using Godot;
using Godot.Collections;

namespace Roguethief;

// Node that identifies when its parent 3D node counts as being in shadow. It is
// possibly hilariously inefficient.
public partial class ShadowRaycaster : RayCast3D
{
	[Export(PropertyHint.Layers3DRender)]
	public uint LightMask;
	public float ExposedBrightness;
	private Array<OmniLight3D> omniLights = new();
	private Array<SpotLight3D> spotLights = new();
	private Array<DirectionalLight3D> directionalLights = new();

	public override void _Ready()
	{
		if (Util.ReadyNeedsToBeDeferredForQodotBuild(this))
		{
			return;
		}
		RefreshLightLists();
	}

	public override void _PhysicsProcess(double delta)
	{
		ExposedBrightness = 0f;
		foreach (SpotLight3D spotLight in spotLights)
		{
			if (spotLight.Visible)
			{
				Vector3 lightEmissionDir = spotLight.GlobalBasis * Vector3.Forward;
				Vector3 playerDir = GlobalPosition - spotLight.GlobalPosition;
				float distance = playerDir.Length();
				float coneCos = Mathf.Cos(Mathf.DegToRad(spotLight.SpotAngle));
				// "Attenuation " (normally between 0 and INF) can also be thought of as
				// "Focus" (normally 0 and 1), which is why it's inverted and I hate Godot.
				float attenuationAsFocus = 1f / spotLight.SpotAngleAttenuation;
				float omniAttenuation = GetOmniAttenuation(distance, spotLight.SpotRange, spotLight.SpotAttenuation);
				// The dot product is capped at the cosine of the cone angle, reached at the edge of the
				// cone, so (1 - dot) / (1 - coneCos) goes from 0 on the axis to 1 at the edge and beyond.
				float dot = Mathf.Max(playerDir.Normalized().Dot(lightEmissionDir), coneCos);
				float reciprocalDot = Mathf.Max(0.0001f, (1f - dot) / (1f - coneCos));
				// This formula is straightforwardly copied from Godot.
				float occlusion = omniAttenuation * (1f - Mathf.Pow(reciprocalDot, attenuationAsFocus));
				if (occlusion > 0f && !IsShadowed(spotLight, distance))
				{
					ExposedBrightness += spotLight.LightEnergy * occlusion;
				}
			}
		}
		foreach (OmniLight3D omni in omniLights)
		{
			if (omni.Visible)
			{
				Vector3 playerDir = GlobalPosition - omni.GlobalPosition;
				float distance = playerDir.Length();
				float occlusion = GetOmniAttenuation(distance, omni.OmniRange, omni.OmniAttenuation);
				if (occlusion > 0f && !IsShadowed(omni, distance))
				{
					ExposedBrightness += omni.LightEnergy * occlusion;
				}
			}
		}
		foreach (DirectionalLight3D directional in directionalLights)
		{
			if (directional.Visible)
			{
			}
		}
	}

	private static float GetOmniAttenuation(float distance, float lightRange, float lightAttenuation)
	// Replicates the formula Godot uses for omni lights in shader:
	// ```
	// float hdiv = grow > 0.0 ? dist / lights[light_idx].omni_range : dist / MAX(0.001, lights[light_idx].omni_range);
	// float normalized_distance = dist;
	// normalized_distance = (1.0 - hdiv * hdiv * hdiv * hdiv);
	// attenuation = MAX(normalized_distance, 0.0);
	// attenuation *= attenuation * pow(MAX(normalized_distance,0.0001), lights[light_idx].attenuation);
	// ```
	{
		float radiusInv = 1f / lightRange;
		float hdiv = distance * radiusInv;
		hdiv = Mathf.Max(1.0f - hdiv * hdiv * hdiv * hdiv, 0.0f);
		return hdiv * hdiv * Mathf.Pow(Mathf.Max(distance, 0.0001f), -lightAttenuation);
	}

	// Raycasts towards the light and returns whether the ray hits something.
	private bool IsShadowed(Light3D light, float distance)
	{
		if (!light.ShadowEnabled)
		{
			return false;
		}
		TargetPosition = GlobalBasis.Inverse() * ((light.GlobalPosition - GlobalPosition).Normalized() * distance);
		ForceRaycastUpdate();
		TargetPosition = Vector3.Zero;
		return IsColliding();
	}

	// This function exists because we collect the list of lights in a sadistic form
	// of reverse pattern-matching. This is called in `Ready` and may be called again
	// to push that responsibility onto the user — say, on Qodot rebuild.
	public void RefreshLightLists()
	{
		omniLights.Clear();
		spotLights.Clear();
		directionalLights.Clear();
		foreach (Node node in GetViewport().FindChildren("*", "Light3D", true, false))
		{
			// Yeesh. I miss algebraic data types. All the visible lights are also
			// all visual instances, but when possible it's better to discard
			// non-visible lights up front → if our downcast to `VisualInstance3D`
			// fails, skip the filtering for the sake of efficiency.
			if (!(node is VisualInstance3D instance) || (instance.Layers & LightMask) != 0)
			{
				if (node is DirectionalLight3D directional)
				{
					directionalLights.Add(directional);
				}
				else if (node is SpotLight3D spot)
				{
					spotLights.Add(spot);
				}
				else if (node is OmniLight3D omni)
				{
					omniLights.Add(omni);
				}
				else
				{
					GD.PrintErr($"Ignoring light of unhandled type {node.GetType()}: {node.Name}");
				}
			}
		}
	}
}
