// The host's start: `dotnet run --project stubs/Host`, then one command a line (see the README).
var game = new Host.Game();
string line;
while (!game.HasQuit && (line = System.Console.ReadLine()) != null)
{
	var output = game.Do(line);
	if (output != "") System.Console.Write(output.EndsWith('\n') ? output : output + "\n");
}
