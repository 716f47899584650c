// The example host: `dotnet run --project example -- [CarryFriend] [MenuLib]`, then one command a line.
string line;
var host = new RefuseCarryFriend.Example.Host(args);
while ((line = System.Console.ReadLine()) != null) host.Run(line);
