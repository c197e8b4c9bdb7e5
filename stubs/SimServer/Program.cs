// Console start of the stand-in for the flight simulator's SimConnect server (see Server.cs); it is not the
// simulator. Usage: mono SimServer.exe [port] [pipe name]; then type commands, "quit" to stop.
using System;
using System.Threading;

namespace SimServer
{
public static class Program
{
  public static void Main( string[] args )
  {
    Server server = new Server();
    server.Output = Console.WriteLine;
    server.Start((args.Length > 0) ? int.Parse(args[0]) : 4500, (args.Length > 1) ? args[1] : Server.DefaultPipe);
    string line;
    while ((line = Console.ReadLine()) != null)
    {
      if (!server.Command(line))
        return;
    }
    // no console: serve until killed
    Thread.Sleep(Timeout.Infinite);
  }
}
}
