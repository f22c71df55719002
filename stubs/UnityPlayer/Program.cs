// Stand-in for the Unity player: boots GameClient, runs about 30 frames a second, and reads typed commands in place of
// screen and mouse: show, click X, type X text, wait S, quit. `--prefs FILE` keeps this player's PlayerPrefs apart.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

Console.OutputEncoding = System.Text.Encoding.UTF8;
if (args.Length == 2 && args[0] == "--prefs") PlayerPrefs.FilePath = args[1];
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

FrameLoop.Boot(typeof(MyGame.Client.GameClient).Assembly);
var clock = Stopwatch.StartNew();
double waitUntil = 0;
while (true)
{
    FrameLoop.Frame();
    if (clock.Elapsed.TotalSeconds >= waitUntil && commands.TryTake(out var command))
    {
        var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts.Length > 0 ? parts[0] : "";
        string what = parts.Length > 1 ? parts[1] : "";
        string rest = parts.Length > 2 ? parts[2] : "";
        if (verb == "quit") break;
        if (verb == "show") foreach (var l in StandInScreen.Lines()) Console.WriteLine(l);
        else if (verb == "click") Console.WriteLine(StandInScreen.Click(parts.Length > 2 ? what + " " + rest : what) ? "clicked" : "no such button: " + what);
        else if (verb == "type") Console.WriteLine(StandInScreen.Type(what, rest) ? "typed" : "no such input: " + what);
        else if (verb == "wait") waitUntil = clock.Elapsed.TotalSeconds + double.Parse(what, CultureInfo.InvariantCulture);
        else if (verb.Length > 0) Console.WriteLine("commands: show, click X, type X text, wait S, quit");
    }
    Thread.Sleep(33);
}
FrameLoop.Quit();
