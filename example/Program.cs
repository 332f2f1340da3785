// The start: plays the host for the mod and reads typed commands from standard input (see README.md).
var host = Host.Start(args.Contains("--melonloader.debug"));
string line;
while ((line = Console.ReadLine()) != null)
{
    string answer;
    try { answer = host.Run(line); }
    catch (Exception e) { answer = "can't do that: " + (e.InnerException ?? e).Message; }
    if (answer == null) break;
    Console.WriteLine(answer);
}
