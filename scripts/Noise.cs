/*
 * Keeps a detection sphere and a one-shot particle burst sized to NoiseRadius on every frame, and
 * during play frees the node once the burst stops.
 */
namespace Roguethief
{
    using Godot;

    [Tool]
    public partial class Noise : Area3D
    {
        [Export]
        public GpuParticles3D NoiseVisualFx;
        [Export]
        public CollisionShape3D NoiseSphere;
        [Export]
        public float NoiseRadius = 5;

        public override void _Ready()
        {
            // Called when the node is added to the scene for the first time.
            // Initialization here.
            UpdateNoiseRadius();
            
            // Launch NoiseVisualFx
            NoiseVisualFx.Emitting = true;
            NoiseVisualFx.OneShot = true;
        }

        public override void _Process(double delta)
        {
            // Also runs in the editor, because of the Tool attribute.
            UpdateNoiseRadius();

            // In the editor the node is never freed.
            if (!Engine.IsEditorHint() && !NoiseVisualFx.Emitting)
                QueueFree();
        }

        private void UpdateNoiseRadius() {
            // NoiseRadius 9 gives sqrt 9 / 3 = 1, so particles scale between 0.9 and 1.1.
            float visualRadius = (Mathf.Sqrt(NoiseRadius)/3f);
            NoiseVisualFx.ProcessMaterial.Set("scale_min", visualRadius * 0.9f);
            NoiseVisualFx.ProcessMaterial.Set("scale_max", visualRadius * 1.1f);
            // Any other shape keeps its size and logs this error on every frame.
            if (NoiseSphere.Shape is SphereShape3D sphere)
                sphere.Radius = NoiseRadius;
            else
                GD.PrintErr("Noise sphere of ", this, " is not a sphere");
        }
    }
}
