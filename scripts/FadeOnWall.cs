/*
 * A decal tilted well away from upright fades out, along with every descendant decal. It slides
 * downward while fading and frees itself once any faded decal reaches zero alpha.
 */
using Godot;
namespace Roguethief;

public partial class FadeOnWall : Decal
{
    [Export] public float FadeSeconds = 0.5f;
    [Export] public float DroopDistance = 0.5f;

    public override void _Process(double delta)
    {
        float deltaF = (float)delta;

        // This is the cosine of the tilt from world up. Below 0.5 (over 60 degrees), walls and
        // ceilings fade while floors stay.
        float normalY = (GlobalBasis * Vector3.Up).Y;
        if (normalY < 0.5)
        {
            var allChildDecals = FindChildren("*", "Decal", true, false);
            allChildDecals.Add(this);
            bool shouldDestroy = false;
            foreach (Node child in allChildDecals)
            {
                if (child is Decal decal)
                {
                    var modulate = decal.Modulate;
                    // Starting from alpha 1 with FadeSeconds 0.5, alpha reaches zero after half a
                    // second.
                    modulate.A -= deltaF / FadeSeconds;
                    if (modulate.A <= 0)
                    {
                        modulate.A = 0;
                        shouldDestroy = true;
                    }
                    decal.Modulate = modulate;
                }
            }

            // Over a full fade from alpha 1, the decal drops a total of DroopDistance.
            GlobalPosition+= new Vector3(0, -DroopDistance * deltaF / FadeSeconds, 0);

            if (shouldDestroy)
            {
                QueueFree();
            }
        }
    }
}
