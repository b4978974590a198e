// Stand-in servers (API and speed tests) for local runs: dotnet run -- --urls http://127.0.0.1:5080
using DaldaDor.Stubs;

StubServer.Build(args).Run();
