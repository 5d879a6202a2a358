/*
 * A physics-driven tripod camera that the player can carry and then look through to take a scored
 * photo. While held, a spring force pulls it toward a point ahead of and below the player's head,
 * and its rotation eases toward the player's rotation. While its own camera is current, mouse
 * motion turns the view within 20 degrees either way, and the secondary action takes the shot.
 * Taking the shot finds the rigid bodies inside the view, scores them by height, stores the
 * screenshot and passes it to the game-over screen.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class CameraTripod : RigidBody3D
{
    [ExportCategory("Nodes")]
    [Export] public Node3D CameraPivot { get; set; }
    [Export] public Camera3D Camera { get; set; }
    [Export] public AudioStreamPlayer3D CameraSound { get; set; }

    float _cameraXRotation = 0;
    float _cameraYRotation = 0;
    Vector2 _relativeMouseMotion = Vector2.Zero;
    float _delayAfterActivation = 0;

    [Export] public float ElasticForce = 5;
    [Export] public float RotationSlerpRate = 1f;
    public List<(Image Image, int Score)> Images { get; private set; } = new();

    bool _isHeld = false;
    public bool IsHeld
    {
        get => _isHeld;
        set
        {
            _isHeld = value;
            // While held, the body stops detecting collision layer 2, and both velocities are
            // cleared so that picking it up or dropping it leaves no momentum behind.
            SetCollisionMaskValue(2, !_isHeld);
            AngularVelocity = Vector3.Zero;
            LinearVelocity = Vector3.Zero;
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);

        if (IsHeld)
        {
            // The target is 1.5 units along the head's forward direction (-Z) and 0.8 units below
            // the head.
            var targetPosition =
                Player.Instance.Head.GlobalPosition - 1.5f * Player.Instance.Head.GlobalBasis.Z - 0.8f * Vector3.Up;
            var diff = targetPosition - GlobalPosition;
            // The force grows with distance: with an ElasticForce of 5 and a gap of 2 units, the
            // force is 10.
            ApplyCentralForce(ElasticForce * diff);

            var quaternion = Quaternion;
            quaternion = quaternion.Normalized();
            // Both quaternions are normalized before the slerp. The weight is rate times frame
            // time, so a rate of 1 at 60 Hz closes about 1/60 of the gap each step.
            Quaternion = quaternion.Slerp(Player.Instance.Quaternion.Normalized(), RotationSlerpRate * (float)delta);

            // Velocity is cleared every step so the spring cannot build up speed and overshoot.
            LinearVelocity = Vector3.Zero;

            // Switching away from the player's camera drops the tripod.
            if (!Player.Instance.Camera.Current)
                IsHeld = false;
        }
        else if (Camera.Current)
        {
            // Counts the time this camera has been current and is reset below whenever it is not.
            // This lets the 0.1-second guard ignore presses made right after the view is entered.
            _delayAfterActivation += (float)delta;

            if (Input.IsActionJustPressed("Cancel"))
            {
                Player.Instance.Camera.MakeCurrent();
            }
            else if (_delayAfterActivation > 0.1f && Input.IsActionJustPressed("SecondaryInteract"))
            {
                var objectsInFrame = GetObjectsInFrame();

                //HideEverything
                foreach (var sibling in GetTree().CurrentScene.GetChildren())
                    if (sibling is Control control)
                        control.Visible = false;

                // Controls are hidden, then a draw is forced, so the captured viewport image
                // leaves out the UI.
                RenderingServer.ForceDraw();
                // Each body's height is clamped at zero, the heights are summed and the total is
                // truncated: heights 2.6 and -1 give 2.6, which becomes 2.
                var score = (int)objectsInFrame.Select(x => Mathf.Max(x.GlobalPosition.Y, 0)).Sum();
                var image = GetViewport().GetTexture().GetImage();
                GD.Print($"Click! There were {objectsInFrame.Count} objects in frame! Score: {score}");
                Images.Add((image, score));
                
                CameraSound.Play();

                GameOverScreen.Instance.DisplayResult(image, score);
            }

            ApplyLook();
        }

        // The activation timer restarts every time this view is left.
        if (!Camera.Current)
        {
            _delayAfterActivation = 0;
        }
    }

    private void ApplyLook()
    {
        // Yaw turns the pivot and pitch turns the camera. Both angles accumulate and are clamped
        // to plus or minus 20 degrees.
        var mouseMotion = _relativeMouseMotion * Player.Instance.MouseSensitivity;
        _cameraYRotation -= mouseMotion.X;
        _cameraYRotation = Mathf.Clamp(_cameraYRotation, -20f, 20f);
        CameraPivot.RotationDegrees = new Vector3(0, _cameraYRotation, 0);

        _cameraXRotation -= mouseMotion.Y;
        _cameraXRotation = Mathf.Clamp(_cameraXRotation, -20f, 20f);
        Camera.RotationDegrees = new Vector3(_cameraXRotation, 0, 0);

        // Motion is cleared once applied so that each movement counts only once.
        _relativeMouseMotion = Vector2.Zero;
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        if (Camera.Current)
        {
            if (@event is InputEventMouseMotion mouseMotion)
            {
                // Motion from several events adds up between physics steps and is read in
                // ApplyLook.
                _relativeMouseMotion += mouseMotion.Relative;
            }
        }
    }

    /// <summary>
    /// Projects the four screen corners at depths 2 and 120 into eight points. These form a convex
    /// shape close to the view frustum. Physics is then asked for bodies overlapping that shape
    /// with collision mask value 8, and only rigid bodies are kept.
    /// </summary>
    public List<RigidBody3D> GetObjectsInFrame()
    {
        var viewportSize = GetViewport().GetVisibleRect().Size;
        var edges = new[]
        {
            Vector2.Zero,
            new Vector2(viewportSize.X, 0),
            new Vector2(0, viewportSize.Y),
            viewportSize
        };

        var near = 2f;
        var far = 120f;
        var near3d = edges.Select(x => Camera.ProjectPosition(x, near));
        var far3d = edges.Select(x => Camera.ProjectPosition(x, far));
        var points = near3d.Concat(far3d).ToArray();
        var shape3d = new ConvexPolygonShape3D
        {
            Points = points,
        };

        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = shape3d,
            Transform = Transform3D.Identity,
            CollideWithAreas = false,
            CollideWithBodies = true,
            CollisionMask = 8,
        };

        var bodies = new List<RigidBody3D>();

        // The result limit equals the scene's node count, so no overlapping body can be left out.
        var results = GetWorld3D().DirectSpaceState.IntersectShape(query, GetTree().GetNodeCount());
        GD.Print(results.Count);
        foreach (var result in results)
        {
            if (result["collider"].As<Node3D>() is RigidBody3D rigidBody)
            {
                bodies.Add(rigidBody);
            }
        }

        return bodies;
    }
}
