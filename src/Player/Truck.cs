/*
 * Drives a vehicle body from player input while its camera is current, and parks it otherwise.
 * Each physics tick turns movement input into engine force, brakes and smoothed steering, lets the
 * player honk or step out, and swings the camera pivot toward the turn. In both states, the same
 * tick fades and pitches the engine sound toward a target volume set by the driving and parked
 * branches.
 */
using Godot;

public partial class Truck : VehicleBody3D
{
	[Export] public float AccelerationModifier { set; get; } = 1000f;
	[Export] public float SteeringModifier { set; get; } = 1f;
	[Export] public float SteeringSpeedModifier { set; get; } = 1f;
	[Export] public float BrakingModifier { set; get; } = 10f;
	[Export] public float CameraTurnMaxAngle { set; get; } = 20f;
	
	[ExportCategory("Nodes")]
	[Export] public VehicleWheel3D[] FrontWheels { get; set; }
	[Export] public VehicleWheel3D[] RearWheels { get; set; }
	[Export] public Node3D CameraPivot { get; set; }
	[Export] public Camera3D Camera { get; set; }
	[Export] private AudioStreamPlayer3D HonkSound { set; get; }
	[Export] private AudioStreamPlayer3D DriveSound { set; get; }
	private Tween _driveSoundTween;
	private float _targetVolume;
	
	private float _honkDelay;

	public override void _Ready()
	{
		base._Ready();

		foreach (VehicleWheel3D wheel in FrontWheels)
		{
			wheel.UseAsSteering = true;
			wheel.UseAsTraction = true;
		}
		
		foreach (VehicleWheel3D wheel in RearWheels)
		{
			wheel.UseAsSteering = false;
			wheel.UseAsTraction = true;
		}

		DriveSound.Playing = true;
		DriveSound.VolumeDb = -80f;
	}

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		bool isMoving = false;

		if (Camera.Current)
		{
			// A target of -80 means the truck was parked last tick, so the volume jumps straight
			// to -20 before fading up.
			if (_targetVolume == -80f)
			{
				DriveSound.VolumeDb = -20f;
			}
			
			_targetVolume = -10f;
			
			Vector2 inputVector = -Input.GetVector("Left", "Right", "Forward", "Backward").Normalized();
		
			isMoving = inputVector.Y != 0;

			if (isMoving)
			{
				_targetVolume = 0f;
			}
			
			EngineForce = inputVector.Y * AccelerationModifier;
			Brake = inputVector.Y == 0 ? BrakingModifier : 0f;
			float intendedSteering = SteeringModifier * inputVector.X;
			// The lerp weight is a fraction per tick: at 1 and 60 ticks per second, steering
			// closes about 1.7% of the gap each tick.
			Steering = float.Lerp(Steering, intendedSteering, SteeringSpeedModifier * (float)delta);

			if (Input.IsActionJustPressed("Cancel"))
			{
				Player.Instance.Camera.MakeCurrent();
				Player.Instance.LinearVelocity = LinearVelocity;
				Player.Instance.AngularVelocity = Vector3.Zero;
				// The player is placed 2 units along the truck's local X axis and 0.5 units up,
				// then turned to face the truck's forward direction flattened onto the ground.
				Player.Instance.GlobalPosition = GlobalPosition + GlobalBasis.Column0 * 2 + Vector3.Up * 0.5f;
				Vector3 forward = new Plane(Vector3.Up).Project(-GlobalBasis.Column2).Normalized();
				Player.Instance.GlobalRotation = new Vector3(0f, Mathf.Atan2(forward.X, forward.Z), 0f);
			}

			// The delay resets to 0 while parked, so honking works only after half a second of
			// driving.
			if (_honkDelay > 0.5f && Input.IsActionJustPressed("SecondaryInteract"))
			{
				HonkSound.Play();
			}
			
			_honkDelay += (float)delta;


			float intendedCameraYAngle = -inputVector.X * CameraTurnMaxAngle;
			// The turn scales with forward speed and reaches its full size at 5 units per second,
			// so at 2.5 a full left input gives 20 * 0.5 = 10 degrees.
			intendedCameraYAngle *= Mathf.Clamp(LinearVelocity.Project(-GlobalBasis.Column2).Length() / 5f, 0f, 1f);
			float camTurnDiffDegrees = Mathf.RadToDeg(Mathf.AngleDifference(CameraPivot.Rotation.Y, Mathf.DegToRad(intendedCameraYAngle)));
			// Caps the pivot's turn rate at CameraTurnMaxAngle degrees per second.
			float newCamAngle = CameraPivot.RotationDegrees.Y +  Mathf.Clamp(camTurnDiffDegrees, -CameraTurnMaxAngle * (float)delta, CameraTurnMaxAngle * (float)delta);
			CameraPivot.RotationDegrees = new Vector3(0f, newCamAngle, 0f);
		}
		else
		{
			Brake = BrakingModifier;
			EngineForce = 0f;
			
			_honkDelay = 0f;
			_targetVolume = -80f;
		}

		// Audio
		if (DriveSound.VolumeDb != _targetVolume)
		{
			int speed = 10;
			DriveSound.VolumeDb = Mathf.MoveToward(DriveSound.VolumeDb, _targetVolume, speed * (float)delta);
		}

		// At 20 units per second, the target pitch is 1 + 20 / 200 = 1.1.
		float intendedTargetPitch = isMoving ? 1f + LinearVelocity.Length() / 200f : 1f;

		float pitchSpeed = 0.5f;
		DriveSound.PitchScale = Mathf.MoveToward(DriveSound.PitchScale, intendedTargetPitch, pitchSpeed * (float)delta);
		
	}
}
