// Stand-in for Welrevan Studio's remote-control server: start it with PORT KEY CHANNEL.
using Welrevan.Studio;

var port = args.Length > 0 ? int.Parse(args[0]) : 4711;
var schluessel = args.Length > 1 ? args[1] : "geheim";
using var server = new StudioServer(port, schluessel, args.Length > 2 ? args[2] : "Welrevan");
Console.WriteLine($"Welrevan Studio (Stand-in) auf ws://127.0.0.1:{port}, Schlüssel „{schluessel}“ — Enter beendet.");
// Without a console to read from, it runs until it is stopped.
if (Console.ReadLine() is null) Thread.Sleep(Timeout.Infinite);
