/*
 * Captures the mouse at startup and toggles pause on Escape, freeing the mouse while paused.
 */
using Godot;

public partial class PauseManager : Node
{
	public override void _Ready()
	{
		base._Ready();

		Input.MouseMode = Input.MouseModeEnum.Captured;
	}

	public override void _Input(InputEvent @event)
	{
		base._Input(@event);

		if (@event is InputEventKey keyEvent)
		{
			// Escape does nothing while the game-over screen is visible.
			if (keyEvent.IsPressed() && keyEvent.Keycode == Key.Escape && !GameOverScreen.Instance.Visible)
			{
				GetTree().Paused = !GetTree().Paused;
				Input.MouseMode = GetTree().Paused ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
			}
		}
	}
}
