// Stand-in for starting the game with BepInEx: loads the plug-ins from BepInEx/plugins beside this
// program, builds the world file given on the command line, then runs frames in real time while it
// reads commands from standard input (see README.md).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using StandIn;

var session = new Session();
var clock = Stopwatch.StartNew();
double last = 0;
void Frame()
{
    Thread.Sleep(15);
    double now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - last));
    last = now;
}
session.Wait = seconds => { double until = clock.Elapsed.TotalSeconds + seconds; while (clock.Elapsed.TotalSeconds < until) Frame(); };

if (args.Length < 1) { System.Console.Error.WriteLine("usage: Start WORLD_FILE < commands"); return 2; }
session.LoadPlugins(Session.PluginsIn(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")));
session.LoadWorld(args[0]);

var commands = new BlockingCollection<string>();
new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) commands.Add(line); commands.Add("quit"); }) { IsBackground = true }.Start();
while (!session.Quit)
{
    while (commands.TryTake(out var command) && !session.Quit)
    {
        System.Console.WriteLine("> " + command);
        session.Run(command);
    }
    Frame();
}
return 0;
