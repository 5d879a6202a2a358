// Plays the engine's part: one line of input a time (see README), then one line of state.
using System;

var game = new Game();
Console.WriteLine(game.State());
while (Console.ReadLine() is { } line)
{
    game.Run(line);
    Console.WriteLine(game.State());
}
