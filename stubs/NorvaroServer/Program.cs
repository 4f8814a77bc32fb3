// Stand-in for the NORVARO HQ server: `dotnet run --project stubs/NorvaroServer [--urls URL]`.
Norvaro.Server.HqServer.Create(args).Run();
