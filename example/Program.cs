// The example: starts the plugin in the stand-in world as the game would, then runs the lines typed on standard input.
using System.IO;
using GoodTidings.Example;

var folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
Host.Boot(folder);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    if (!Host.Line(line)) break;
}
