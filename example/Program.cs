// Example host: plays the host program's part. It starts the game stand-in as a listen server with one
// local player, loads the plug-ins of its plug-ins folder through the loader stand-in, and runs each line
// read from standard input through the game console, letting the game run between lines.
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

string run = Path.Combine(Environment.CurrentDirectory, "run");
Paths.ConfigPath = Path.Combine(run, "config");
Chainloader.LoadFromFolder(Path.Combine(AppContext.BaseDirectory, "plugins"));
GameHost.Start("Mundo", run);

Stopwatch relogio = Stopwatch.StartNew();
string linha;
while ((linha = System.Console.ReadLine()) != null)
{
    float passou = (float)relogio.Elapsed.TotalSeconds;
    GameHost.Frames(passou);
    GameHost.Command(linha);
    GameHost.Frames(2f);
    relogio.Restart();
}
GameHost.Frames((float)relogio.Elapsed.TotalSeconds);
