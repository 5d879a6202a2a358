/*
 * Runs the game's scripts without the engine, one text command at a time. The constructor adds a
 * SceneContainer whose main menu is a bare Node, changes the scene to a level built by BuildLevel,
 * and calls Tree.Frame once before any command is read. Run turns a command into stub Input calls,
 * a menu button press found by reflection, a raycast target or a count of frames, then calls
 * Tree.Frame that many times. State reads the current scene back as one line of key=value pairs,
 * finding nodes with the depth-first Find; both share the one SceneTree and the Menu lookup.
 */
using System;
using System.Linq;
using System.Reflection;
using Godot;

// Builds the level as its scene file would, adds the SceneContainer autoload and runs frames from input lines.
public class Game
{
    public SceneTree Tree { get; } = new();

    public Game()
    {
        // The container goes in before the level change. Its MainMenu scene builds a plain Node,
        // so once that scene is current, State reports main-menu because it is not a Level.
        Tree.Root.AddChild(new SceneContainer { MainMenu = new PackedScene(() => new Node()) });
        // The PackedScene wraps BuildLevel itself, so each instantiation builds a fresh level tree
        // rather than reusing nodes.
        Tree.ChangeSceneToPacked(new PackedScene(BuildLevel));
        Tree.Frame();
    }

    public T Find<T>() where T : Node => Find<T>(Tree.Root);
    /// <summary>
    /// Pre-order depth-first search: the node itself if it is a T, otherwise the first match in
    /// each child's subtree, in child order. Select is lazy, so the walk stops at the first hit; it
    /// gives null when nothing matches and walks the tree again on every call.
    /// </summary>
    static T Find<T>(Node node) where T : Node => node as T ?? node.GetChildren().Select(Find<T>).FirstOrDefault(x => x != null);

    // The menu on screen: the last visible Control of the level, drawn on top.
    Control Menu => Tree.CurrentScene?.GetChildren().OfType<Control>().LastOrDefault(x => x.Visible);

    public void Run(string line)
    {
        // Runs of spaces collapse. An empty or blank line gives no words, so FirstOrDefault is
        // null, which falls to the default case.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // hold, release, key, mouse, click and aim act and then run this single frame; wait
        // replaces the count, and press and unknown input return early.
        var frames = 1;
        switch (words.FirstOrDefault())
        {
            // A held action stays held across later commands until release. A command with no
            // argument throws IndexOutOfRangeException at words[1].
            case "hold": Input.ActionPress(words[1]); break;
            case "release": Input.ActionRelease(words[1]); break;
            // press holds the action for exactly one Tree.Frame and releases it after that frame,
            // then returns without the shared loop, so it costs one frame where hold followed by
            // release costs two.
            case "press":
                Input.ActionPress(words[1]);
                Tree.Frame();
                Input.ActionRelease(words[1]);
                return;
            // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not a
            // Key member. Only pressed key events are ever queued.
            case "key": Input.ParseInputEvent(new InputEventKey { Keycode = Enum.Parse<Key>(words[1]), Pressed = true }); break;
            case "mouse": Input.ParseInputEvent(new InputEventMouseMotion { Relative = new(float.Parse(words[1]), float.Parse(words[2])) }); break;
            // For example, click Resume reads the ResumeButton property of the menu on screen.
            // With no menu shown, no such property, or a value that is not a Button, nothing is
            // pressed, but a frame still runs.
            case "click": (Menu?.GetType().GetProperty(words[1] + "Button")?.GetValue(Menu) as Button)?.Press(); break;
            // tripod and truck point the player's InteractionRaycast at that node; any other word
            // sets null, so the ray hits nothing.
            case "aim": Find<InteractionRaycast>().Collider = words[1] == "tripod" ? Find<CameraTripod>() : words[1] == "truck" ? Find<Truck>() : null; break;
            // Seconds become frames at 60 per second: wait 0.5 gives 30 frames, wait 0.01 gives
            // 0.6, which rounds to 1, and wait 0 runs no frame at all.
            case "wait": frames = (int)Math.Round(double.Parse(words[1]) * 60); break;
            default: Console.WriteLine($"unknown input: {line}"); return;
        }
        for (var i = 0; i < frames; i++) Tree.Frame();
    }

    public string State()
    {
        var window = $"window={DisplayServer.WindowGetMode()} mouse={Input.MouseMode}";
        // Any scene that is not a Level, including no scene, prints only the scene name and the
        // window part.
        if (Tree.CurrentScene is not Level level) return $"scene=main-menu {window}";
        var (player, tripod, truck, hourglass) = (Player.Instance, Find<CameraTripod>(), Find<Truck>(), Find<HourglassSprite>());
        var camera = Tree.Root.GetCamera3D();
        // Only direct AudioStreamPlayer3D children count, in child order. BuildLevel adds honk
        // before drive, so index 0 is the honk and index 1 the driving sound.
        var sounds = truck.GetChildren().OfType<AudioStreamPlayer3D>().ToList();
        // The exact type test leaves out subclasses such as the Truck, keeping only the plain
        // bodies BuildLevel adds straight to the level, the lifted one included.
        var objects = level.GetChildren().Where(x => x.GetType() == typeof(RigidBody3D)).Select(x => ((Node3D)x).GlobalPosition);
        // A camera that is neither the player's nor the tripod's, including none, prints as truck.
        return $"scene=level camera={(camera == player.Camera ? "player" : camera == tripod.Camera ? "tripod" : "truck")}"
            + $" player={player.GlobalPosition} rotation={player.RotationDegrees} head={player.Head.RotationDegrees.X:0.##} velocity={player.LinearVelocity}"
            + $" tripod={tripod.GlobalPosition} held={tripod.IsHeld} truck={truck.GlobalPosition} engine={truck.EngineForce:0.##}"
            + $" brake={truck.Brake:0.##} steering={truck.Steering:0.##} truck-camera={truck.CameraPivot.RotationDegrees.Y:0.##}"
            + $" volume={sounds[1].VolumeDb:0.##} pitch={sounds[1].PitchScale:0.###} honk={sounds[0].Playing} objects={string.Join(" ", objects)}"
            + $" paused={Tree.Paused} menu={Menu?.GetType().Name ?? "none"} score=\"{GameOverScreen.Instance.ScoreLabel.Text}\""
            + $" rewinding={TimeRewinder.Instance.Rewind} hourglass={(hourglass.Visible ? $"{hourglass.RotationDegrees:0}" : "hidden")} {window}";
    }

    /// <summary>
    /// Builds the tree by hand, filling every exported reference and adding each referenced node as
    /// a child through With, so nothing points outside the tree. The level's children go in this
    /// order: TimeRewinder, PauseManager, FullscreenManager, Player, CameraTripod, Truck, the
    /// lifted body, the tornado, five loose bodies, HourglassSprite, PauseMenu, GameOverScreen.
    /// Menu picks the last visible Control, so when both menus are visible the game over screen
    /// wins.
    /// </summary>
    public static Node BuildLevel()
    {
        var level = new Level();
        var playerCamera = new Camera3D();
        var head = With(new Node3D { Position = new(0, 0.6f, 0) }, playerCamera, new InteractionRaycast());
        // The ground cast reports a hit from the start, and nothing here clears it.
        var ground = new ShapeCast3D { Colliding = true };
        var tripodCamera = new Camera3D();
        var tripodPivot = With(new Node3D { Position = new(0, 1.5f, 0) }, tripodCamera);
        var shutter = new AudioStreamPlayer3D();
        // Four wheels; the range slices below make the first two the front wheels and the last two
        // the rear.
        var wheels = Enumerable.Range(0, 4).Select(_ => new VehicleWheel3D()).ToArray();
        var truckCamera = new Camera3D();
        var truckPivot = With(new Node3D { Position = new(0, 2, 0) }, truckCamera);
        var (honk, drive) = (new AudioStreamPlayer3D(), new AudioStreamPlayer3D());
        var truck = With(new Truck { Position = new(10, 0, 0), Mass = 1000, FrontWheels = wheels[..2], RearWheels = wheels[2..], CameraPivot = truckPivot, Camera = truckCamera },
            [..wheels, truckPivot, honk, drive]);
        // HonkSound and DriveSound are non-public instance properties of Truck, so they can only
        // be set through reflection.
        foreach (var (name, sound) in new[] { ("HonkSound", honk), ("DriveSound", drive) })
            typeof(Truck).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(truck, sound);
        var lifted = new RigidBody3D { Position = new(-9, 0, 0) };
        var tornado = new TornadoForceArea { Position = new(-10, 0, 0) };
        // The area's overlap list is filled by hand, so this body, 1 unit from the tornado, is the
        // only one the tornado sees.
        tornado.OverlappingBodies.Add(lifted);
        var (restart, mainMenu, score) = (new Button(), new Button(), new Label());
        var (resume, pauseRestart, pauseMainMenu) = (new Button(), new Button(), new Button());
        return With(level,
            new TimeRewinder(),
            new PauseManager { ProcessMode = Node.ProcessModeEnum.Always },
            new FullscreenManager(),
            With(new Player { Position = new(0, 1, 0), Head = head, Camera = playerCamera, GroundShapeCast3D = ground }, head, ground),
            With(new CameraTripod { Position = new(0, 0, -3), CameraPivot = tripodPivot, Camera = tripodCamera, CameraSound = shutter }, tripodPivot, shutter),
            truck, lifted, tornado,
            // On collision layer 4 in front of the tripod: two count, one stands below 0, one is out of view;
            // the last one is in view but on layer 1.
            new RigidBody3D { Position = new(0, 1, -10), CollisionLayer = 8 },
            new RigidBody3D { Position = new(2, 3, -15), CollisionLayer = 8 },
            new RigidBody3D { Position = new(0, -2, -12), CollisionLayer = 8 },
            new RigidBody3D { Position = new(40, 2, -10), CollisionLayer = 8 },
            new RigidBody3D { Position = new(-1, 2, -10) },
            new HourglassSprite(),
            With(new PauseMenu { ProcessMode = Node.ProcessModeEnum.Always, ResumeButton = resume, RestartButton = pauseRestart, MainMenuButton = pauseMainMenu },
                resume, pauseRestart, pauseMainMenu),
            With(new GameOverScreen { ProcessMode = Node.ProcessModeEnum.Always, RestartButton = restart, MainMenuButton = mainMenu, ScoreLabel = score },
                restart, mainMenu, score));
    }

    /// <summary>
    /// Adds the children in argument order and returns the parent under its own type, so calls nest
    /// inside object initializers and other With calls.
    /// </summary>
    static T With<T>(T node, params Node[] children) where T : Node
    {
        foreach (var child in children) node.AddChild(child);
        return node;
    }
}
