/*
 * A result screen that registers itself as the static instance and stays hidden until
 * DisplayResult shows the photo and score and pauses the game. Both buttons unpause the game
 * before reloading the current scene or switching to the main menu.
 */
using Godot;

public partial class GameOverScreen : Control
{
    [Export] public Button RestartButton { get; set; }
    [Export] public Button MainMenuButton { get; set; }
    [Export] public Label ScoreLabel { get; set; }
    
    public static GameOverScreen Instance { get; private set; }
    
    public override void _Ready()
    {
        base._Ready();
        Instance = this;
        Visible = false;
        RestartButton.Pressed += () =>
        {
            // The tree's paused state persists across scene changes, so it is cleared before
            // reloading.
            GetTree().Paused = false;
            Input.MouseMode = Input.MouseModeEnum.Captured;
            GetTree().ReloadCurrentScene();
        };
        MainMenuButton.Pressed += () =>
        {
            GetTree().Paused = false;
            GetTree().ChangeSceneToPacked(SceneContainer.Instance.MainMenu);
        };
    }

    public void DisplayResult(Image image, int score)
    {
        Sprite2D sprite = new()
        {
            Texture = ImageTexture.CreateFromImage(image)
        };
        AddChild(sprite);

        // The screenshot is centered on the visible area and drawn at 40% of its size.
        sprite.GlobalPosition = GetViewport().GetVisibleRect().Size / 2;
        sprite.Scale = Vector2.One * 0.4f;
        Visible = true;
        ScoreLabel.Text = $"Your photograph score: {score}";
        // The mouse is released so the buttons can be clicked, and the game is then paused behind
        // the screen.
        Input.MouseMode = Input.MouseModeEnum.Visible;
        GetTree().Paused = true;
    }
}
