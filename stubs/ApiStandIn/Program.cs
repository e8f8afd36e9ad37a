// Stand-in for the program's API server: `ApiStandIn.exe <port> <seed.json>` serves the API on
// http://127.0.0.1:<port>/ until it is stopped.
namespace ApiStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: ApiStandIn.exe <port> <seed.json>");
            return 2;
        }

        using var server = new StandInServer(port, args[1]);
        server.Start();
        Console.WriteLine($"API stand-in listening on http://127.0.0.1:{port}/ with seed {args[1]}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
