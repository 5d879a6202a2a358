/*
 * Each physics frame, while the player camera is active, lets the player toggle holding a tripod
 * or switch to a tripod's or truck's camera.
 */
using Godot;

public partial class InteractionRaycast : RayCast3D
{
	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		if (!Player.Instance.Camera.Current) return;
		if (!IsColliding()) return;

		if (GetCollider() is CameraTripod tripod)
		{
			if (Input.IsActionJustPressed("Interact"))
			{
				tripod.IsHeld = !tripod.IsHeld;
			}
			else if (!tripod.IsHeld && Input.IsActionJustPressed("SecondaryInteract"))
			{
				tripod.Camera.MakeCurrent();
			}
		}
		else if (GetCollider() is Truck truck)
		{
			if (Input.IsActionJustPressed("SecondaryInteract"))
			{
				truck.Camera.MakeCurrent();
			}
		}
	}
}
