/*
 * Holds a static reference to itself once ready, plus the main-menu scene.
 */
using Godot;

public partial class SceneContainer : Node
{
	public static SceneContainer Instance { get; private set; }

	[Export] public PackedScene MainMenu { get; set; }

	public override void _Ready()
	{
		base._Ready();
		Instance = this;
	}
}
