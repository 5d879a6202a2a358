// Stand-in for the Godot engine: objects, variants, resources, input and the servers that src/ calls.
// No renderer and no display: drawing does nothing, an image is blank and the window mode is only kept.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Godot
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportCategoryAttribute(string name) : Attribute
    {
        public string Name => name;
    }

    public class GodotObject
    {
        // A C# node has no GDScript attached.
        public Variant GetScript() => default;
        public Variant Call(string method, params Variant[] args) =>
            new(GetType().GetMethod(method)?.Invoke(this, args.Select(x => x.Obj).ToArray()));
    }

    public readonly struct Variant(object obj)
    {
        internal object Obj => obj;
        public T As<T>() => obj is T value ? value : default;
        public static implicit operator Variant(GodotObject value) => new(value);
        public static implicit operator Variant(Vector3 value) => new(value);
        public static implicit operator Variant(Quaternion value) => new(value);
        public static implicit operator Variant(ulong value) => new(value);
    }

    public static class GD
    {
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// The count starts at the first use of this class, while Godot counts from engine start.
        /// </summary>
        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    }

    public class PackedScene(Func<Node> build) : GodotObject
    {
        public Node Instantiate() => build();
    }

    public class Script : GodotObject { }

    public class GDScript(string globalName) : Script
    {
        public string GetGlobalName() => globalName;
    }

    public class Image : GodotObject { }

    public abstract class Texture2D : GodotObject
    {
        public abstract Image GetImage();
    }

    public class ImageTexture(Image image) : Texture2D
    {
        public static ImageTexture CreateFromImage(Image image) => new(image);
        public override Image GetImage() => image;
    }

    // Nothing is rendered: the viewport's image is blank.
    public class ViewportTexture : Texture2D
    {
        public override Image GetImage() => new();
    }

    public static class RenderingServer
    {
        public static void ForceDraw() { }
    }

    public static class DisplayServer
    {
        public enum WindowMode { Windowed, Fullscreen }
        static WindowMode _mode;
        public static WindowMode WindowGetMode() => _mode;
        public static void WindowSetMode(WindowMode mode) => _mode = mode;
    }

    public enum Key { Escape, F11 }

    public class InputEvent : GodotObject { }

    public class InputEventKey : InputEvent
    {
        public Key Keycode { get; set; }
        public bool Pressed { get; set; }
        public bool IsPressed() => Pressed;
    }

    public class InputEventMouseMotion : InputEvent
    {
        public Vector2 Relative { get; set; }
    }

    // Actions are pressed and released by name; a press counts as just pressed during the next frame.
    public static class Input
    {
        public enum MouseModeEnum { Visible, Captured }
        public static MouseModeEnum MouseMode { get; set; }
        static readonly HashSet<string> Held = new(), JustPressed = new();
        internal static readonly Queue<InputEvent> Events = new();

        public static void ActionPress(string action)
        {
            if (Held.Add(action)) JustPressed.Add(action);
        }

        public static void ActionRelease(string action) => Held.Remove(action);
        public static void ParseInputEvent(InputEvent inputEvent) => Events.Enqueue(inputEvent);
        /// <summary>
        /// exactMatch is ignored here; in Godot, setting it makes the check fail when extra
        /// modifiers are held.
        /// </summary>
        public static bool IsActionJustPressed(string action, bool exactMatch = false) => JustPressed.Contains(action);

        /// <summary>
        /// Holding two directions gives a length of about 1.41 here, while Godot limits the
        /// vector's length to 1 and applies a deadzone.
        /// </summary>
        public static Vector2 GetVector(string negativeX, string positiveX, string negativeY, string positiveY) =>
            new(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));

        static float Strength(string action) => Held.Contains(action) ? 1 : 0;
        internal static void EndFrame() => JustPressed.Clear();
    }
}

namespace Godot.Collections
{
    public class Array<T> : List<T>
    {
        public Array() { }
        public Array(IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary : Dictionary<string, Variant> { }
}
