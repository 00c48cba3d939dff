// Stand-in server for the services Privabex reaches outside this machine: the Bravely sign-in and
// billing service (Account/) and the app-data backend, the sync server (Sync/). It listens on
// 127.0.0.1 only, on the port given as its first argument (0 or none: a free port, printed at
// start), and keeps all its state in memory. Further arguments are ASP.NET Core settings, e.g.
// --Logging:LogLevel:Default=Warning.
//   dotnet run --project stubs/Server -- 5080

await Privabex.Stubs.StubServer.Create(args).RunAsync();
