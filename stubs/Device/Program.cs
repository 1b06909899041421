// The device console: `dotnet run --project stubs/Device -- [device folder] [-app <app project folder>]`.
// Starts the app, prints its first screen, then reads typed commands from stdin, one a line, and prints the screen after each.
using System;
using WelriRia.Stubs;

string dir = "device", app = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "-app" && i + 1 < args.Length) app = args[++i];
    else dir = args[i];
}

using var device = new Device(dir, app);
Console.WriteLine(device.Run("screen"));
string line;
while (!device.Quit && (line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    try { Console.WriteLine(device.Run(line)); }
    catch (Exception e) { Console.WriteLine("! " + e); }
}
