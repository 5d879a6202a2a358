using Godot;

public partial class Level : Node3D
{
}
