/*
 * Each F11 press switches a fullscreen window to windowed mode; from any other window mode it
 * switches to fullscreen.
 */
using Godot;

public partial class FullscreenManager : Node
{
    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        if (@event is InputEventKey { Keycode: Key.F11, Pressed: true })
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Fullscreen
                ? DisplayServer.WindowMode.Windowed
                : DisplayServer.WindowMode.Fullscreen);
        }
    }
}
