// Stand-in for the Godot engine: the node tree, scenes, frames, tweens and the 2D and UI nodes that src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Always, Disabled }
    public ProcessModeEnum ProcessMode { get; set; }
    readonly List<Node> _children = new();
    Node _parent;
    internal SceneTree Tree;

    public virtual void _Ready() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }

    public SceneTree GetTree() => Tree;
    public Viewport GetViewport() => Tree?.Root;
    public Node GetParent() => _parent;
    public Array<Node> GetChildren() => new(_children);
    public Tween CreateTween() => Tree.Add(new Tween(this));

    public bool CanProcess() => ProcessMode switch
    {
        ProcessModeEnum.Always => true,
        ProcessModeEnum.Disabled => false,
        _ => _parent?.CanProcess() ?? !Tree.Paused,
    };

    // Entering the tree reaches the whole branch first; then _Ready runs, children before their parent.
    public void AddChild(Node child)
    {
        child._parent = this;
        _children.Add(child);
        if (Tree == null) return;
        foreach (var node in child.Branch())
        {
            node.Tree = Tree;
            if (node is Camera3D camera) Tree.Root.Camera ??= camera;
        }
        child.Ready();
    }

    internal void RemoveChild(Node child)
    {
        _children.Remove(child);
        child._parent = null;
        foreach (var node in child.Branch()) node.Tree = null;
    }

    void Ready()
    {
        foreach (var child in _children.ToList()) child.Ready();
        _Ready();
    }

    internal IEnumerable<Node> Branch() => _children.SelectMany(x => x.Branch()).Prepend(this);
}

// Runs the frames: input events to _Input, then _Process, _PhysicsProcess, the bodies' motion and the tweens.
public class SceneTree
{
    public const double FrameTime = 1.0 / 60;
    public Window Root { get; } = new();
    public Node CurrentScene { get; private set; }
    public bool Paused { get; set; }
    readonly List<Tween> _tweens = new();
    PackedScene _scene, _nextScene;

    public SceneTree() => Root.Tree = this;

    public void ChangeSceneToPacked(PackedScene scene) => _nextScene = scene;
    public void ReloadCurrentScene() => _nextScene = _scene;
    public int GetNodeCount() => Root.Branch().Count();

    internal Tween Add(Tween tween)
    {
        _tweens.Add(tween);
        return tween;
    }

    public void Frame()
    {
        if (_nextScene != null)
        {
            if (CurrentScene != null) Root.RemoveChild(CurrentScene);
            Root.Camera = null;
            _tweens.Clear();
            (_scene, _nextScene) = (_nextScene, null);
            CurrentScene = _scene.Instantiate();
            Root.AddChild(CurrentScene);
        }

        var nodes = Root.Branch().ToList();
        while (Input.Events.TryDequeue(out var inputEvent))
            foreach (var node in nodes.Where(x => x.CanProcess())) node._Input(inputEvent);
        foreach (var node in nodes.Where(x => x.CanProcess())) node._Process(FrameTime);
        foreach (var node in nodes.Where(x => x.CanProcess())) node._PhysicsProcess(FrameTime);
        foreach (var body in nodes.OfType<RigidBody3D>().Where(x => x.CanProcess())) body.Integrate(FrameTime);
        _tweens.RemoveAll(x => x.Step(FrameTime));
        Input.EndFrame();
    }
}

public class Viewport : Node
{
    internal Camera3D Camera;
    public Camera3D GetCamera3D() => Camera;
    /// <summary>
    /// Returns a fixed 1152 by 648 rectangle at the origin in this stub, whereas Godot reports the
    /// viewport's actual visible size.
    /// </summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, new(1152, 648));
    public ViewportTexture GetTexture() => new();
}

public class Window : Viewport { }

// Sets the property to its final value once its time has run, unless killed before.
public class Tween(Node boundNode) : GodotObject
{
    GodotObject _object;
    string _property;
    Variant _finalValue;
    double _duration;
    int _frames;
    bool _killed;

    public void TweenProperty(GodotObject @object, string property, Variant finalVal, double duration) =>
        (_object, _property, _finalValue, _duration) = (@object, property, finalVal, duration);

    // A tween starts by itself.
    public void Play() { }
    public void Kill() => _killed = true;

    /// <summary>
    /// In this stub the property jumps to its final value once enough frames have passed, whereas a
    /// Godot tween interpolates the property every frame over the duration.
    /// </summary>
    internal bool Step(double delta)
    {
        if (_killed) return true;
        if (!boundNode.CanProcess() || ++_frames * delta < _duration) return false;
        _object.GetType().GetProperty(_property).SetValue(_object, _finalValue.Obj);
        return true;
    }
}

public class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
}

public class Control : CanvasItem { }

public class Label : Control
{
    public string Text { get; set; } = "";
}

public class Button : Control
{
    public event Action Pressed;
    public void Press() => Pressed?.Invoke();
}

public class Node2D : CanvasItem
{
    public Vector2 GlobalPosition { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float RotationDegrees { get; set; }
}

public class Sprite2D : Node2D
{
    public Texture2D Texture { get; set; }
}
