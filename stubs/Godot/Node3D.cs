// Stand-in for the Godot engine: 3D nodes, a camera with a 75° vertical field of view, and plain physics:
// no gravity and no collisions. What a ray, shape cast or area touches is set by the scene.
using System;
using System.Linq;
using Godot.Collections;

namespace Godot;

// Position and rotation are kept relative to the parent Node3D.
public class Node3D : Node
{
    public class PropertyName
    {
        public const string GlobalPosition = nameof(GlobalPosition), Quaternion = nameof(Quaternion);
    }

    public Vector3 Position { get; set; }
    public Quaternion Quaternion { get; set; } = Quaternion.Identity;
    Node3D Parent3D => GetParent() as Node3D;
    Quaternion ParentRotation => Parent3D?.GlobalQuaternion ?? Quaternion.Identity;

    internal Quaternion GlobalQuaternion
    {
        get => ParentRotation * Quaternion;
        set => Quaternion = ParentRotation.Inverse() * value;
    }

    public Vector3 GlobalPosition
    {
        get => Parent3D == null ? Position : Parent3D.GlobalPosition + Parent3D.GlobalQuaternion * Position;
        set => Position = Parent3D == null ? value : Parent3D.GlobalQuaternion.Inverse() * (value - Parent3D.GlobalPosition);
    }

    public Vector3 Rotation
    {
        get => Quaternion.GetEuler();
        set => Quaternion = Quaternion.FromEuler(value);
    }

    public Vector3 RotationDegrees
    {
        get => Rotation * (180 / MathF.PI);
        set => Rotation = value * (MathF.PI / 180);
    }

    public Vector3 GlobalRotation
    {
        get => GlobalQuaternion.GetEuler();
        set => GlobalQuaternion = Quaternion.FromEuler(value);
    }

    public Basis GlobalBasis => new(GlobalQuaternion);
    public Transform3D Transform => new(new Basis(Quaternion), Position);
    public void RotateY(float angle) => Quaternion = Quaternion.FromAxisAngle(Vector3.Up, angle) * Quaternion;
    public World3D GetWorld3D() => new(GetTree());
}

public class Camera3D : Node3D
{
    const float VerticalFov = 75;
    public bool Current => GetViewport()?.GetCamera3D() == this;
    public void MakeCurrent() => GetViewport().Camera = this;

    public Vector3 ProjectPosition(Vector2 screenPoint, float zDepth)
    {
        var size = GetViewport().GetVisibleRect().Size;
        var halfHeight = MathF.Tan(Mathf.DegToRad(VerticalFov / 2)) * zDepth;
        var local = new Vector3((2 * screenPoint.X / size.X - 1) * halfHeight * size.X / size.Y,
            (1 - 2 * screenPoint.Y / size.Y) * halfHeight, -zDepth);
        return GlobalPosition + GlobalQuaternion * local;
    }
}

// Forces and torque change velocity by the mass each physics frame; velocity moves and turns the body unless frozen.
public class RigidBody3D : Node3D
{
    public new class PropertyName : Node3D.PropertyName
    {
        public const string LinearVelocity = nameof(LinearVelocity), AngularVelocity = nameof(AngularVelocity);
    }

    public Vector3 LinearVelocity { get; set; }
    public Vector3 AngularVelocity { get; set; }
    public float Mass { get; set; } = 1;
    public bool Freeze { get; set; }
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
    Vector3 _force, _torque;

    /// <summary>
    /// There is no range check. Godot rejects layer numbers outside 1 to 32, while here C# masks
    /// the shift count, so 33 sets bit 0 and 0 sets bit 31.
    /// </summary>
    public void SetCollisionMaskValue(int layerNumber, bool value) =>
        CollisionMask = value ? CollisionMask | 1u << layerNumber - 1 : CollisionMask & ~(1u << layerNumber - 1);

    public void ApplyCentralForce(Vector3 force) => _force += force;
    public void ApplyTorque(Vector3 torque) => _torque += torque;
    public void ApplyCentralImpulse(Vector3 impulse) => LinearVelocity += impulse / Mass;

    internal virtual void Integrate(double delta)
    {
        var step = (float)delta;
        if (!Freeze)
        {
            LinearVelocity += _force / Mass * step;
            // Torque is divided by the mass, while Godot divides it by the body's inertia.
            AngularVelocity += _torque / Mass * step;
            GlobalPosition += LinearVelocity * step;
            if (AngularVelocity != Vector3.Zero)
                GlobalQuaternion = Quaternion.FromAxisAngle(AngularVelocity.Normalized(), AngularVelocity.Length() * step) * GlobalQuaternion;
        }
        _force = _torque = Vector3.Zero;
    }
}

// The engine force pushes along the body's +Z; the brake takes speed away.
public class VehicleBody3D : RigidBody3D
{
    public float EngineForce { get; set; }
    public float Brake { get; set; }
    public float Steering { get; set; }

    internal override void Integrate(double delta)
    {
        // Drive ignores the wheels: no traction wheel or ground contact is needed, and Steering is
        // never read, so the body never turns. In Godot, the engine force acts through traction
        // wheels touching the ground.
        ApplyCentralForce(GlobalBasis.Z * EngineForce);
        base.Integrate(delta);
        var speed = LinearVelocity.Length();
        if (speed > 0) LinearVelocity *= Math.Max(0, speed - Brake / Mass * (float)delta) / speed;
    }
}

public class VehicleWheel3D : Node3D
{
    public bool UseAsSteering { get; set; }
    public bool UseAsTraction { get; set; }
}

public class RayCast3D : Node3D
{
    public GodotObject Collider { get; set; }
    public bool IsColliding() => Collider != null;
    public GodotObject GetCollider() => Collider;
}

public class ShapeCast3D : Node3D
{
    public bool Colliding { get; set; }
    public bool IsColliding() => Colliding;
}

public class Area3D : Node3D
{
    public Array<Node3D> OverlappingBodies { get; } = new();
    public Array<Node3D> GetOverlappingBodies() => new(OverlappingBodies);
}

public class AudioStreamPlayer3D : Node3D
{
    public bool Playing { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1;
    /// <summary>
    /// Playing stays true until it is set false, while Godot clears it when the stream ends.
    /// </summary>
    public void Play() => Playing = true;
}

public class Shape3D : GodotObject { }

public class ConvexPolygonShape3D : Shape3D
{
    public Vector3[] Points { get; set; }
}

public class PhysicsShapeQueryParameters3D : GodotObject
{
    public Shape3D Shape { get; set; }
    public Transform3D Transform { get; set; }
    public bool CollideWithAreas { get; set; }
    public bool CollideWithBodies { get; set; }
    public uint CollisionMask { get; set; }
}

public class World3D(SceneTree tree) : GodotObject
{
    public PhysicsDirectSpaceState3D DirectSpaceState => new(tree);
}

// A body is hit when its layer meets the mask and its position lies inside the hull of the shape's points.
public class PhysicsDirectSpaceState3D(SceneTree tree) : GodotObject
{
    /// <summary>
    /// The query's Transform and its CollideWith flags are ignored, the points are taken as global,
    /// and each body is tested as a single point, while Godot places the shape by Transform and
    /// tests the bodies' collision shapes.
    /// </summary>
    public Array<Dictionary> IntersectShape(PhysicsShapeQueryParameters3D parameters, int maxResults = 32)
    {
        var points = ((ConvexPolygonShape3D)parameters.Shape).Points;
        return new(tree.Root.Branch().OfType<RigidBody3D>()
            .Where(x => (x.CollisionLayer & parameters.CollisionMask) != 0 && InsideHull(points, x.GlobalPosition))
            .Take(maxResults).Select(x => new Dictionary { ["collider"] = x }));
    }

    // Inside when no face of the hull (a plane through three points with all points on one side) has it outside.
    static bool InsideHull(Vector3[] points, Vector3 point)
    {
        for (var i = 0; i < points.Length; i++)
        for (var j = i + 1; j < points.Length; j++)
        for (var k = j + 1; k < points.Length; k++)
        {
            var normal = (points[j] - points[i]).Cross(points[k] - points[i]);
            var side = Math.Sign(normal.Dot(point - points[i]));
            if (side != 0 && points.All(x => Math.Sign(normal.Dot(x - points[i])) != side))
                return false;
        }
        return true;
    }
}
