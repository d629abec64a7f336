// Stand-in of the chat service's messages endpoint, used to run and test the chat here.
// dotnet run --project stubs/MessagesStandIn [-- PORT [KEY]]   (no KEY: any key is accepted)
using var server = new MessagesStandIn.Server(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Listening on {server.Url} (Ctrl+C stops)");
Thread.Sleep(Timeout.Infinite);
