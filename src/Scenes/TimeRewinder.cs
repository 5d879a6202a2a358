/*
 * Records a snapshot of every rigid body in the tree, apart from Player and CameraTripod, each
 * half second. When rewinding it plays those snapshots back newest first, one per interval, and
 * also replays the recorded tick times to the breakable bodies. Rewinding stops on its own once no
 * body has a snapshot left. Bodies and breakables are gathered only once, in _Ready.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class TimeRewinder : Node
{
	/// <summary>
	/// Called by the Rewind setter with the new value. Each history subscribes to it so that its
	/// position and rotation tweens are stopped when rewinding ends.
	/// </summary>
	public Action<bool> RewindChanged { get; set; }
	public static TimeRewinder Instance { get; private set; }
	private List<RigidBodyHistory> _bodies = new List<RigidBodyHistory>();
	private List<Node3D> _breakableBodies = new List<Node3D>();

	/// <summary>
	/// Holds one tick time per interval. A time is pushed while recording and popped while
	/// rewinding, in step with the snapshots.
	/// </summary>
	public List<ulong> _times = new List<ulong>();

	/// <summary>
	/// The four lists run in parallel: one index is one snapshot.
	/// </summary>
	public class RigidBodyHistory
	{
		public RigidBody3D rigidBody;
		public List<Vector3> previousPositions = new List<Vector3>();
		public List<Vector3> previousRotations = new List<Vector3>();
		public List<Vector3> previousLinearVelocities = new List<Vector3>();
		public List<Vector3> previousAngularVelocities = new List<Vector3>();
		/// <summary>
		/// Together these allow 60 / 0.5 = 120 snapshots per body.
		/// </summary>
		public const float MAXIMUM_DURATION = 60f;
		public const float FREQUENCY = 0.5f;

		private Tween _positionTween;
		private Tween _rotationTween;
		private Tween _linearVelocityTween;
		private Tween _angularVelocityTween;

		private TimeRewinder _timeRewinder;

		public RigidBodyHistory(RigidBody3D rigidBody, TimeRewinder rewinder)
		{
			this.rigidBody = rigidBody;
			this._timeRewinder = rewinder;


			rewinder.RewindChanged += (rewind) => 
			{
				if (!rewind)
				{
					_positionTween?.Kill();
					_rotationTween?.Kill();
				}
			};
		}

		public void Update()
		{
			previousPositions.Add(rigidBody.GlobalPosition);
			previousRotations.Add(rigidBody.GlobalRotation);
			previousLinearVelocities.Add(rigidBody.LinearVelocity);
			previousAngularVelocities.Add(rigidBody.AngularVelocity);

			// The 121st add drops the oldest entry from every list, so the lists stay aligned.
			while (previousPositions.Count > MAXIMUM_DURATION / FREQUENCY)
			{
				previousPositions.RemoveAt(0);
				previousRotations.RemoveAt(0);
				previousLinearVelocities.RemoveAt(0);
				previousAngularVelocities.RemoveAt(0);
			}
		}

		/// <summary>
		/// Pops the newest snapshot and tweens toward it over one interval, so playback moves
		/// smoothly. A return of false means the history is empty.
		/// </summary>
		public bool Rewind()
		{
			if (previousPositions.Count == 0)
			{
				return false;
			}

			// The old tween is stopped first so that two tweens do not drive the same property.
			_positionTween?.Kill();
			_positionTween = _timeRewinder.CreateTween();
			_positionTween.TweenProperty(rigidBody, Node3D.PropertyName.GlobalPosition.ToString(), previousPositions.Last(), FREQUENCY);
			_positionTween.Play();
			
			_rotationTween?.Kill();
			_rotationTween = _timeRewinder.CreateTween();
			_rotationTween.TweenProperty(rigidBody, Node3D.PropertyName.Quaternion.ToString(), Quaternion.FromEuler(previousRotations.Last()), FREQUENCY);
			_rotationTween.Play();

			_linearVelocityTween?.Kill();
			_linearVelocityTween = _timeRewinder.CreateTween();
			_linearVelocityTween.TweenProperty(rigidBody, RigidBody3D.PropertyName.LinearVelocity.ToString(), previousLinearVelocities.Last(), FREQUENCY);
			_linearVelocityTween.Play();
			
			_angularVelocityTween?.Kill();
			_angularVelocityTween = _timeRewinder.CreateTween();
			_angularVelocityTween.TweenProperty(rigidBody, RigidBody3D.PropertyName.AngularVelocity.ToString(), previousAngularVelocities.Last(), FREQUENCY);
			_angularVelocityTween.Play();

			previousPositions.RemoveAt(previousPositions.Count - 1);
			previousRotations.RemoveAt(previousRotations.Count - 1);
			previousLinearVelocities.RemoveAt(previousLinearVelocities.Count - 1);
			previousAngularVelocities.RemoveAt(previousAngularVelocities.Count - 1);
			return true;
		}
	}

	private bool _rewind;

	public bool Rewind
	{
		get => _rewind;
		set
		{
			if (value)
			{
				GD.Print("It's rewind time");
			}
			else
			{
				GD.Print("It's not rewind time");
			}
			_rewind = value;
			RewindChanged?.Invoke(value);
			foreach (var body in _bodies)
			{
				GDScript script = body.rigidBody.GetScript().As<Script>() as GDScript;
				// Bodies with no GDScript, or with a script whose global name contains "Tornado",
				// keep processing while rewinding.
				if (script != null && !script.GetGlobalName().ToString().Contains("Tornado"))
				{
					body.rigidBody.ProcessMode = value
					? ProcessModeEnum.Disabled
					: ProcessModeEnum.Inherit;	
				}

				// Bodies are frozen so physics does not fight the tweens. Velocities are zeroed
				// both when a rewind starts and when it ends.
				body.rigidBody.Freeze = value;
				body.rigidBody.LinearVelocity = Vector3.Zero;
				body.rigidBody.AngularVelocity = Vector3.Zero;
			}
		}
	}

	private float _updateTimer = 0;

	public override void _Ready()
	{
		Instance = this;

		foreach (var child in GetChildrenOfType<RigidBody3D>(GetTree().Root))
		{
			if (child is Player || child is CameraTripod) continue;
			_bodies.Add(new RigidBodyHistory(child, this));
		}

		// Breakables are found by a script global name that contains "BreakableBody". They are
		// reached only through Call.
		_breakableBodies = GetChildrenOfType<Node3D>(GetTree().Root).Where(x => {
			GDScript script = x.GetScript().As<Script>() as GDScript;
			return script != null && script.GetGlobalName().ToString().Contains("BreakableBody");
			}).ToList();

		GD.Print($"{nameof(TimeRewinder)} is tracking {_bodies.Count} rigidbodies and {_breakableBodies.Count} breakable bodies");
	}

	public override void _PhysicsProcess(double delta)
	{
		base._PhysicsProcess(delta);

		_updateTimer += (float)delta;
		if (_updateTimer > RigidBodyHistory.FREQUENCY)
		{
			bool notEmpty = false;
			foreach (var body in _bodies)
			{
				if (Rewind)
				{
					if (body.Rewind()) 
					{
						notEmpty = true;	
					}
				}
				else
				{
					body.Update();
				}
			}

			if (Rewind)
			{
				if (_times.Count > 0) {
					ulong currentTime = _times.Last();
					foreach (var body in _breakableBodies)
					{
						body.Call("rewind_reform_check", currentTime);
					}
					_times.RemoveAt(_times.Count - 1);
				}
			}
			else
			{
				_times.Add(Time.GetTicksMsec());
			}

			// If no body had a snapshot left, rewinding is switched off. With no tracked bodies
			// this happens on the first interval.
			if (Rewind && !notEmpty)
			{
				Rewind = false;
			}

			// Subtracting the interval, rather than resetting to zero, keeps the leftover time. At
			// 1/60 s ticks the timer reaches 0.5167 after 31 ticks and 0.0167 carries over.
			_updateTimer -= RigidBodyHistory.FREQUENCY;	
		}


		if (Input.IsActionJustPressed("Rewind", false))
		{
			Rewind = !Rewind;
		}
	}

	/// <summary>
	/// Walks depth first and collects matches at every depth, with each parent before its
	/// descendants. The root itself is not included.
	/// </summary>
	private static List<T> GetChildrenOfType<T>(Node root) where T : Node
	{
		List<T> result = new List<T>();
		foreach (var child in root.GetChildren())
		{
			T typedChild = child as T;
			if (typedChild != null) {
				result.Add(typedChild);
			}

			result.AddRange(GetChildrenOfType<T>(child));
		}
		return result;
	}
}
