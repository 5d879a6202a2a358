/*
 * Drives a rigid-body character from mouse look and directional keys. Mouse motion is summed in
 * _Input and then consumed once per physics tick by ApplyLook, which yaws the whole body and
 * pitches only Head. Movement, jumping and look all run only while Camera is the current camera.
 */
using Godot;

public partial class Player : RigidBody3D
{
	public static Player Instance { get; private set; }

	[Export]
	public float MouseSensitivity = 0.1f;

	[Export]
	public float MovementSpeed = 6f;

	[Export]
	public float JumpImpulse = 4f;

	[ExportCategory("Nodes")]
	[Export]
	public Node3D Head { get; set; }

	[Export]
	public Camera3D Camera { get; set; }

	[Export]
	public ShapeCast3D GroundShapeCast3D { get; set; }

	/// <summary>
	/// Head pitch in degrees, kept apart from the body's yaw so it can be clamped to straight up or
	/// down.
	/// </summary>
	private float _cameraXRotation;
	private Vector2 _relativeMouseMotion;

	public override void _Ready()
	{
		base._Ready();
		Instance = this;
	}

	public override void _Input(InputEvent @event)
	{
		base._Input(@event);

		if (!Camera.Current)
		{
			return;
		}

		if (@event is InputEventMouseMotion mouseEvent)
		{
			// Several motion events can arrive between physics ticks, so they are summed here and
			// cleared in ApplyLook.
			_relativeMouseMotion += mouseEvent.Relative;
		}
	}
	

	private void ApplyLook()
	{
		Vector2 mouseSensitivityApplied = _relativeMouseMotion * MouseSensitivity;
		RotateY(-Mathf.DegToRad(mouseSensitivityApplied.X));
		_cameraXRotation -= mouseSensitivityApplied.Y;
		// For example, a vertical motion of 200 at sensitivity 0.1 lowers the pitch by 20 degrees,
		// and the clamp stops it at -90.
		_cameraXRotation = Mathf.Clamp(_cameraXRotation, -90f, 90f);
		Head.RotationDegrees = new Vector3(_cameraXRotation, 0, 0);

		_relativeMouseMotion = Vector2.Zero;
	}

	public bool IsOnFloor()
	{
		return GroundShapeCast3D.IsColliding();
	}

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);
		if (!Camera.Current)
		{
			return;
		}

		// Normalizing keeps diagonal input at the same speed as a single direction.
		Vector2 movementVector = Input.GetVector("Left", "Right", "Forward", "Backward").Normalized();

		if (IsOnFloor())
		{
			if (movementVector != Vector2.Zero)
			{
				var fwd = Vector3.Zero;
				fwd += Transform.Basis.Z * movementVector.Y * MovementSpeed;
				fwd += Transform.Basis.X * movementVector.X * MovementSpeed;
				// Only horizontal velocity is replaced, so gravity and jump speed on Y are kept.
				// With no input the velocity is left as it is.
				LinearVelocity = new Vector3(fwd.X, LinearVelocity.Y, fwd.Z);
			}

			if (Input.IsActionJustPressed("Jump", false))
			{
				ApplyCentralImpulse(JumpImpulse * Vector3.Up);
			}
		}

		ApplyLook();
	}
}
