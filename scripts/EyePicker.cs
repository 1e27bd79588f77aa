/*
 * Each frame, the eye raycast decides what the player can interact with. Hover and toggle prompts
 * are hidden at the start of the frame and shown again only if this frame's hit qualifies by
 * horizontal distance to this node. On "grab", a static throwable is moved under ItemHolder,
 * remapped from world-camera to HUD-camera space, frozen and marked ready to throw. A guard whose
 * back faces this node gets its power switch toggled instead. A freshly grabbed item then glides
 * to the holder's origin over later frames.
 */
using Godot;


namespace Roguethief;

public partial class EyePicker : Node3D
{
    [Export] public RayCast3D EyeCast;

    [Export] public Control HoverGroup;
    [Export] public Label HoverText;
    [Export] public Control GuardToggleGroup;

    [Export] public Control Crosshair;

    [Export] public float HoverDistanceXZ;
    [Export] public float GuardToggleDistXZ;

    [Export] public Node3D ItemHolder;
    [Export] public Camera3D WorldCamera;
    [Export] public Camera3D HudCamera;

    [Export] public Node3D DebuggingEyeTracker;

    public Node3D HoveredItem;
    private Node3D heldItem;
    private bool pullingItemBack;
    public override void _Process(double delta)
    {
        float deltaF = (float)delta;

        // Resetting every frame means prompts disappear as soon as the ray leaves a target.
        Crosshair.Visible = true;
        HoverGroup.Visible = false;
        HoveredItem = null;
        GuardToggleGroup.Visible = false;

        if (EyeCast.IsColliding())
        {
            var collider = EyeCast.GetCollider();
            var ownPos = GlobalPosition;
            var collPos = EyeCast.GetCollisionPoint();
            if (DebuggingEyeTracker != null)
            {
                DebuggingEyeTracker.GlobalPosition = collPos;
            }
            // Height is ignored: own position (0,2,0) and hit (3,0,4) give a distance of 5.
            var distXZ = (
                new Vector3(ownPos.X - collPos.X, 0, ownPos.Z - collPos.Z)
            ).Length();

            // Requiring Static keeps items that are already held or thrown from being grabbed
            // again.
            if (collider is ItemThrowable item
                && item.State == ItemThrowable.ThrowState.Static
                && distXZ < HoverDistanceXZ)
            {
                HoveredItem = item;
                HoverGroup.Visible = true;
                HoverText.Text = item.ItemDisplayName;

                if (Input.IsActionJustPressed("grab"))
                {
                    // The world position is read before reparenting, then converted so the item
                    // keeps its screen spot under the HUD camera.
                    var oldItemPos = item.GlobalPosition;
                    item.GetParent().RemoveChild(item);
                    ItemHolder.AddChild(item);
                    item.GlobalPosition = Util.TransferCameraSpace(
                        oldItemPos, WorldCamera, HudCamera);
                    item.Basis = new Basis(Vector3.Up, 0);
                    item.Picker = this;
                    item.Freeze = true;
                    item.State = ItemThrowable.ThrowState.ReadyToThrow;
                    this.heldItem = item;
                    this.pullingItemBack = true;
                    // The held item is drawn only on the first-person layer.
                    Util.SetVisualInstanceLayerMasks(
                        item, Layer.MaskForOnly(Layer.FIRST_PERSON));
                }
            }

            if (collider is GuardChar character && distXZ < GuardToggleDistXZ)
            {
                var characterFacing3 = character.GazeDirection();
                var toCamera3 = this.GlobalPosition - character.GlobalPosition;
                // Get rid of vertical component
                characterFacing3.Y = 0;
                toCamera3.Y = 0;
                var characterFacing =
                    new Vector2(characterFacing3.X, characterFacing3.Z);
                var toCamera = new Vector2(toCamera3.X, toCamera3.Z);

                // The dot of the two unit vectors is the cosine of their angle. Below -0.7 (about
                // 134 degrees), the guard looks away from this node, so the prompt shows only from
                // behind. For example, facing (0,1) with toCamera (0,-1) gives -1.
                var dot = characterFacing.Normalized().Dot(toCamera.Normalized());
                if (dot < -0.7f)
                {
                    GuardToggleGroup.Visible = true;
                    if (Input.IsActionJustPressed("grab"))
                    {
                        character.TogglePowerSwitch();
                    }
                }
            }
        }

        if (pullingItemBack)
        {
            // The item moves 10 units per second toward the holder's origin. At 60 fps that is
            // about 0.167 per frame, so an item 1 unit away arrives in 6 frames, and the flag then
            // clears.
            heldItem.Position = heldItem.Position.MoveToward(
                Vector3.Zero, 10 * deltaF);
            pullingItemBack = heldItem.Position != Vector3.Zero;
        }
    }
}
