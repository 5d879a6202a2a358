/*
 * Wires the buttons to unpause and then resume, reload the scene or open the main menu, and shows
 * the menu only while paused.
 */
using Godot;

public partial class PauseMenu : Control
{
	[Export] public Button ResumeButton { get; set; }
	[Export] public Button RestartButton { get; set; }
	[Export] public Button MainMenuButton { get; set; }

	public override void _Ready()
	{
		base._Ready();

		ResumeButton.Pressed += () =>
		{
			GetTree().Paused = false;
			Input.MouseMode = Input.MouseModeEnum.Captured;
		};

		RestartButton.Pressed += () =>
		{
			GetTree().Paused = false;
			Input.MouseMode = Input.MouseModeEnum.Captured;
			GetTree().ReloadCurrentScene();
		};

		MainMenuButton.Pressed += () =>
		{
			GetTree().Paused = false;
			// The mouse is left visible for the main menu rather than captured.
			Input.MouseMode = Input.MouseModeEnum.Visible;
			GetTree().ChangeSceneToPacked(SceneContainer.Instance.MainMenu);
		};
	}

	public override void _Process(double delta)
	{
		base._Process(delta);

		// Because this runs every frame, the menu also hides when Escape unpauses the game.
		Visible = GetTree().Paused;
	}
}
