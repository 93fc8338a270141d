// A plain stand-in for one Surface CPU module, for tests and tries:
// dotnet run --project stubs/SurfaceStandIn -- PORT [FILE.ipk ...]
using SurfaceStandIn;

var module = new SurfaceModule(args.Skip(1).Select(File.ReadAllBytes));
Console.WriteLine($"Surface module stand-in on 127.0.0.1:{args[0]}");
await module.ServeAsync(int.Parse(args[0]));
