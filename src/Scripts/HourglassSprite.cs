/*
 * Shows the sprite only while TimeRewinder is rewinding, spinning it once and then holding it
 * still in a repeating cycle.
 */
using Godot;

public partial class HourglassSprite : Sprite2D
{
	float _time;
    public override void _Ready()
	{
		base._Ready();
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		Visible = TimeRewinder.Instance.Rewind;

		if (Visible)
		{
			_time+= (float)delta;

			var rotationTime = 0.5f;
			var pauseTime = 1;
			// One cycle lasts 1.5 seconds; at _time 2.0 this gives 0.5, past the spin, so rotation
			// stays 0.
			var timePassed = _time % (rotationTime + pauseTime);

			if (timePassed < rotationTime)
			{
				RotationDegrees = timePassed * 360 / rotationTime;
			}
			else
			{
				RotationDegrees = 0;
			}
		}
		else
		{
			_time = 0;
		}
	}
}
