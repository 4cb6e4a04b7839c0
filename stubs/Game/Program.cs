// The stand-in game's start: boots StandIn.Sim with the parts beside it and reads one typed command a line,
// from standard input or from the file named as the first argument.
using System;
using System.IO;
using StandIn;

var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
var userData = Environment.GetEnvironmentVariable("STANDIN_USERDATA") ?? Path.Combine(Environment.CurrentDirectory, "UserData");
Sim.Start(userData);
Console.WriteLine("Stand-in game started. Type a command (load 1, frames 600, screen, quit, ...).");
for (string line; (line = input.ReadLine()) != null;) {
    if (line.Trim() == "quit") break;
    try {
        var text = Sim.Run(line);
        if (text.Length > 0) Console.WriteLine(text);
    }
    catch (Exception e) when (e is ArgumentException or FormatException or OverflowException) {
        Console.WriteLine(e.Message);
    }
}
