/*
 * Runs xUnit facts against a Game built fresh for each test, since xUnit makes a new class
 * instance per fact. Each test feeds the same text command lines the program reads through
 * Game.Run, then checks nodes in the current scene. The helper properties look nodes up again on
 * every access, so after a restart or scene change they reach the new nodes, not the ones a test
 * captured earlier.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

// Drives the level built by the start, frame by frame, with the start's own input lines.
public class GameTests
{
    readonly Game _game = new();
    /// <summary>
    /// Read on every access, so after "click Restart" it gives the new player; tests capture the
    /// old one first and compare with NotSame.
    /// </summary>
    static Player Player => Player.Instance;
    CameraTripod Tripod => _game.Find<CameraTripod>();
    Truck Truck => _game.Find<Truck>();
    /// <summary>
    /// Child order matters: index 0 is the sound the honk test checks, and index 1 is the one whose
    /// volume and pitch rise while driving.
    /// </summary>
    List<AudioStreamPlayer3D> TruckSounds => Truck.GetChildren().OfType<AudioStreamPlayer3D>().ToList();
    /// <summary>
    /// The exact type test leaves out derived types, so the index counts only plain RigidBody3D
    /// children directly under the scene root, in child order.
    /// </summary>
    RigidBody3D Body(int index) => _game.Tree.CurrentScene.GetChildren().Where(x => x.GetType() == typeof(RigidBody3D)).Cast<RigidBody3D>().ElementAt(index);

    void Run(params string[] lines)
    {
        foreach (var line in lines) _game.Run(line);
    }

    /// <summary>
    /// The 0.2 second wait clears the tenth of a second the tripod view needs before a second press
    /// takes a picture.
    /// </summary>
    void TakePhotograph() => Run("aim tripod", "press SecondaryInteract", "wait 0.2", "press SecondaryInteract");

    [Fact]
    public void PlayerWalksLooksAndJumps()
    {
        Run("hold Forward", "wait 0.5", "release Forward");
        // The third argument is decimal places, so -3.2 is checked to one place.
        Assert.Equal(-3.2, Player.GlobalPosition.Z, 1);
        Run("mouse 100 -2000");
        // A horizontal move of 100 gives -10 degrees of yaw, while the vertical -2000 ends with
        // the head pitch at its 90 degree limit.
        Assert.Equal(-10, Player.RotationDegrees.Y, 1);
        Assert.Equal(90, Player.Head.RotationDegrees.X, 0);
        Run("press Jump");
        Assert.Equal(4, Player.LinearVelocity.Y, 3);
    }

    [Fact]
    public void PlayerActsOnlyOnTheFloorAndThroughItsOwnCamera()
    {
        // With the ground cast forced off, the jump and walk inputs that follow must leave
        // velocity at exactly zero.
        Player.GroundShapeCast3D.Colliding = false;
        Run("press Jump", "hold Forward", "wait 0.2", "release Forward");
        Assert.Equal(Vector3.Zero, Player.LinearVelocity);

        Player.GroundShapeCast3D.Colliding = true;
        // Once the view is the tripod's, walking, turning and jumping must not reach the player.
        Run("aim tripod", "press SecondaryInteract", "hold Forward", "mouse 100 0", "press Jump", "wait 0.2", "release Forward");
        Assert.Equal(Vector3.Zero, Player.LinearVelocity);
        Assert.Equal(0, Player.RotationDegrees.Y, 3);
    }

    [Fact]
    public void InteractPicksUpAndPutsDownTheTripodLooksThroughItAndGetsInTheTruck()
    {
        Run("aim tripod", "press Interact", "press SecondaryInteract");
        Assert.True(Tripod.IsHeld);
        Assert.True(Player.Camera.Current);
        // A second Interact puts the tripod down, and only then does SecondaryInteract switch to
        // the tripod's camera.
        Run("press Interact", "press SecondaryInteract");
        Assert.False(Tripod.IsHeld);
        Assert.True(Tripod.Camera.Current);
        // Cancel returns to the player's view first, so the truck can then be aimed at and
        // entered.
        Run("press Cancel", "aim truck", "press SecondaryInteract");
        Assert.True(Truck.Camera.Current);
    }

    [Fact]
    public void CarriedTripodFollowsThePlayerUntilItsCameraStops()
    {
        Run("aim tripod", "press Interact", "mouse 900 0", "wait 2");
        // Target is 1.5 units along the head's forward (-Z) and 0.8 down; the tripod must be at
        // least 0.5 closer to it than the point (0, 0, -3) is.
        var target = Player.Head.GlobalPosition - 1.5f * Player.Head.GlobalBasis.Z - 0.8f * Vector3.Up;
        Assert.True((target - Tripod.GlobalPosition).Length() < (target - new Vector3(0, 0, -3)).Length() - 0.5f);
        Assert.True(Tripod.RotationDegrees.Y < -60);
        // Switching to the truck's view makes the player drop the carried tripod within a tenth of
        // a second.
        Run("aim truck", "press SecondaryInteract", "wait 0.1");
        Assert.False(Tripod.IsHeld);
    }

    [Fact]
    public void PhotographScoresLayerFourBodiesInViewAndShowsTheGameOverScreen()
    {
        TakePhotograph();
        Assert.Equal(3, Tripod.GetObjectsInFrame().Count);
        // Score 4 with three objects in frame shows the score is not simply their count.
        Assert.Equal(4, Tripod.Images.Single().Score);
        Assert.True(Tripod.CameraSound.Playing);
        Assert.True(GameOverScreen.Instance.Visible);
        Assert.Equal("Your photograph score: 4", GameOverScreen.Instance.ScoreLabel.Text);
        Assert.True(_game.Tree.Paused);
        Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
        // Bit value 8 is collision layer 4; forty bodies lined up along -Z raise the count by
        // exactly 40, so nothing caps it.
        for (var i = 0; i < 40; i++) _game.Tree.CurrentScene.AddChild(new RigidBody3D { Position = new(0, 1, -20 - i), CollisionLayer = 8 });
        Assert.Equal(43, Tripod.GetObjectsInFrame().Count);
    }

    [Fact]
    public void TripodViewAimsWithinTwentyDegreesWaitsATenthOfASecondAndCancels()
    {
        // The immediate second press falls inside the tenth of a second, so no image is taken,
        // while the large mouse move clamps yaw at -20 and pitch at 20.
        Run("aim tripod", "press SecondaryInteract", "mouse 1000 -1000", "press SecondaryInteract");
        Assert.Empty(Tripod.Images);
        Assert.Equal(-20, Tripod.CameraPivot.RotationDegrees.Y, 3);
        Assert.Equal(20, Tripod.Camera.RotationDegrees.X, 3);
        Run("press Cancel");
        Assert.True(Player.Camera.Current);
    }

    [Fact]
    public void GameOverRestartsTheLevelOrGoesToTheMainMenu()
    {
        var firstPlayer = Player;
        TakePhotograph();
        // Escape on the game over screen leaves the tree paused.
        Run("key Escape");
        Assert.True(_game.Tree.Paused);
        Run("click Restart");
        Assert.NotSame(firstPlayer, Player);
        Assert.False(_game.Tree.Paused);
        Assert.False(GameOverScreen.Instance.Visible);
        TakePhotograph();
        Run("click MainMenu");
        Assert.IsNotType<Level>(_game.Tree.CurrentScene);
        Assert.False(_game.Tree.Paused);
    }

    [Fact]
    public void EscapePausesAndThePauseMenuResumesRestartsOrLeaves()
    {
        // While paused, half a second of walking leaves the player where it started.
        Run("key Escape", "hold Forward", "wait 0.5", "release Forward");
        Assert.True(_game.Find<PauseMenu>().Visible);
        Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
        Assert.Equal(new Vector3(0, 1, 0), Player.GlobalPosition);
        Run("click Resume");
        Assert.False(_game.Tree.Paused);
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
        var firstPlayer = Player;
        Run("key Escape", "click Restart");
        Assert.NotSame(firstPlayer, Player);
        Run("key Escape", "click MainMenu");
        Assert.IsNotType<Level>(_game.Tree.CurrentScene);
    }

    [Fact]
    public void F11TogglesFullScreen()
    {
        // Compares with the starting mode, not a fixed one, so the test holds whichever mode the
        // display starts in.
        var before = DisplayServer.WindowGetMode();
        Run("key F11");
        Assert.NotEqual(before, DisplayServer.WindowGetMode());
        Run("key F11");
        Assert.Equal(before, DisplayServer.WindowGetMode());
    }

    [Fact]
    public void DrivingSetsEngineBrakeSteeringCameraAndSound()
    {
        Run("aim truck", "press SecondaryInteract", "hold Forward", "hold Left", "wait 1");
        Assert.True(Truck.EngineForce > 700);
        Assert.Equal(0, Truck.Brake);
        Assert.True(Truck.Steering > 0);
        // After one second the truck has moved along +Z.
        Assert.True(Truck.GlobalPosition.Z > 0.2f);
        Assert.True(Truck.CameraPivot.RotationDegrees.Y < 0);
        Assert.True(TruckSounds[1].VolumeDb > -20);
        Assert.True(TruckSounds[1].PitchScale > 1);
        Run("release Forward", "release Left");
        Assert.Equal(0, Truck.EngineForce);
        // Releasing the inputs gives zero engine force and a brake of 10.
        Assert.Equal(10, Truck.Brake);
    }

    [Fact]
    public void TruckHonksOnlyAfterHalfASecondAndCancelPlacesThePlayerBesideIt()
    {
        // Turning the truck 30 degrees checks that the exit spot and facing follow the truck's
        // basis, not the world axes.
        Truck.RotationDegrees = new Vector3(0, 30, 0);
        // Two presses back to back give no honk; a press half a second later does.
        Run("aim truck", "press SecondaryInteract", "press SecondaryInteract");
        Assert.False(TruckSounds[0].Playing);
        Run("wait 0.5", "press SecondaryInteract");
        Assert.True(TruckSounds[0].Playing);
        Run("press Cancel");
        Assert.True(Player.Camera.Current);
        // Two units along the truck's local X and half a unit up, with both forward vectors within
        // 0.01.
        Assert.Equal(Truck.GlobalPosition + Truck.GlobalBasis.X * 2 + Vector3.Up * 0.5f, Player.GlobalPosition);
        Assert.True((-Player.GlobalBasis.Z - Truck.GlobalBasis.Z).Length() < 0.01f);
    }

    [Fact]
    public void RewindTakesBodiesBackUpToSixtySecondsAndEndsByItself()
    {
        var changes = new List<bool>();
        TimeRewinder.Instance.RewindChanged += changes.Add;
        // Waiting 62 seconds makes the recorded history longer than the 60 seconds a rewind can
        // reach.
        Run("wait 62", "press Rewind", "wait 1.5");
        var lifted = Body(0);
        var height = lifted.GlobalPosition.Y;
        Assert.True(lifted.Freeze);
        Assert.False(Player.Freeze || Tripod.Freeze);
        Assert.True(_game.Find<HourglassSprite>().Visible);
        Run("wait 1");
        Assert.True(lifted.GlobalPosition.Y < height);
        Run("wait 57");
        // After 1.5 + 1 + 57 = 59.5 seconds the rewind is still running; two more seconds pass 60
        // and it has ended with no second press.
        Assert.True(TimeRewinder.Instance.Rewind);
        Run("wait 2");
        Assert.False(TimeRewinder.Instance.Rewind);
        // RewindChanged fires exactly twice: true when it starts, false when it ends by itself.
        Assert.Equal(new[] { true, false }, changes);
        Assert.False(_game.Find<HourglassSprite>().Visible);
    }

    [Fact]
    public void StoppingARewindLeavesBodiesWhereTheyStand()
    {
        var box = Body(1);
        box.LinearVelocity = new Vector3(1, 0, 0);
        Run("wait 2", "press Rewind", "wait 1.2");
        var stoppedAt = box.GlobalPosition;
        Run("press Rewind", "wait 0.4");
        // Pressing Rewind again stops it, and for the next 0.4 seconds the box does not move back
        // past where it stood.
        Assert.True(box.GlobalPosition.X >= stoppedAt.X);
    }

    [Fact]
    public void TornadoLiftsPullsInAndSpinsBodiesInside()
    {
        Run("wait 0.5");
        var lifted = Body(0);
        Assert.True(lifted.GlobalPosition.Y > 1);
        Assert.True(lifted.GlobalPosition.X < -9);
        Assert.True(lifted.AngularVelocity.Y > 0);
        // Body 1 stays exactly at its start, so only bodies inside the tornado are moved.
        Assert.Equal(new Vector3(0, 1, -10), Body(1).GlobalPosition);
    }
}
