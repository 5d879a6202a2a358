/*
 * Each physics tick, pulls overlapping rigid bodies toward this area's vertical axis, lifts them
 * and spins them, scaled by mass.
 */
using Godot;

public partial class TornadoForceArea : Area3D
{
	[Export] public float upwardForceMagnitude = 20f;
	[Export] public float inwardForceMagnitude = 3f;

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		// Get all bodies
		foreach (var body in GetOverlappingBodies())
		{
			if (!(body is RigidBody3D rigidBody))
			{
				continue;
			}
			
			// Apply force to bodies
			var bodyOffset = new Vector3(rigidBody.GlobalPosition.X, GlobalPosition.Y, rigidBody.GlobalPosition.Z) - GlobalPosition;
			// The pull is horizontal and grows with squared distance: 2 units out with magnitude 3
			// gives 3*2*2=12 acceleration inward.
			rigidBody.ApplyCentralForce(-bodyOffset.Normalized() * inwardForceMagnitude * bodyOffset.LengthSquared() * rigidBody.Mass);
			rigidBody.ApplyCentralForce(Vector3.Up * upwardForceMagnitude * rigidBody.Mass);

			// Apply torque
			rigidBody.ApplyTorque(Vector3.Up * rigidBody.Mass * inwardForceMagnitude);
		}
	}
}
