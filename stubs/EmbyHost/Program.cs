// Stand-in for the Emby server (host program): starts the host from appsettings.json and the command line (--urls, --Host:*).
var cfg = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true).AddCommandLine(args).Build();
var dataPath = Path.GetFullPath(cfg["Host:DataPath"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
await using var server = await EmbyHost.Host.StartAsync(cfg["urls"] ?? "http://127.0.0.1:8096",
    new EmbyHost.HostSettings(dataPath, cfg["Host:ApiBase"], cfg["Host:ClientId"], cfg["Host:Seed"]));
Console.WriteLine($"Emby host stand-in listening on {server.BaseAddress} (data in {dataPath})");
await server.WaitForShutdownAsync();
