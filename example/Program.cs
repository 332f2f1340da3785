// The start: plays the host for the mod and reads typed commands from standard input (see README.md).
var host = Host.Start(args.Contains("--melonloader.debug"));
string line;
while ((line = Console.ReadLine()) != null)
{
    var answer = host.Run(line);
    if (answer == null) break;
    Console.WriteLine(answer);
}
