// Stand-in for the account backend, its Cognito sign-in service, the E2EE service, the support
// service and presigned storage, as one ASP.NET Core server on 127.0.0.1 (routes: BackendServer.cs). It keeps real state
// in memory for as long as it runs and plays the account owner's side.
//
//   dotnet run --project stubs/backend -- <port> [--owner <email>]... [--owner-without-e2ee <email>]...
//
// --owner creates an owner account with its E2EE identity; --owner-without-e2ee one that has not
// set up encryption yet. More accounts and the owner's actions: POST /owner/{accounts|settings|
// approve|remove-device|reset|log-request|log-request-vectors} with a JSON body {"email": ...,
// "deviceUuid": ...}.
// The update feed starts empty; POST /updates/release {"version": ...} publishes a release.
namespace Torderio.Stubs.Backend;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: <port> [--owner <email>]... [--owner-without-e2ee <email>]...");
            return 2;
        }
        await using BackendServer server = await BackendServer.StartAsync(port);
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            if (args[i] is not ("--owner" or "--owner-without-e2ee"))
            {
                Console.Error.WriteLine($"unknown option {args[i]}");
                return 2;
            }
            server.Accounts.Create(args[i + 1], withE2ee: args[i] == "--owner");
            Console.WriteLine($"owner account {args[i + 1]}{(args[i] == "--owner" ? "" : " (no E2EE yet)")}");
        }
        Console.WriteLine($"backend stand-in listening on {server.BaseUrl}");
        await server.WaitForShutdownAsync();
        return 0;
    }
}
