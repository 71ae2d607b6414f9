// Stand-in management service: ManagementService [url] (default http://localhost:5090). Each line typed
// is sent to the linked agent as one frame; what the agent sends is printed. Ctrl+C stops it.
var server = new ManagementServer(args.FirstOrDefault() ?? "http://localhost:5090", Console.WriteLine);
await server.StartAsync();
Console.WriteLine($"Listening at {server.Address}/ws; type a frame for the agent and press Enter.");
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is string line)
    {
        if (line.Length > 0)
        {
            await server.SendAsync(line);
        }
    }
});
await server.WaitForShutdownAsync();
