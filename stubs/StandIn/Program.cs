// Stand-in server: plays the access-control server, the face-recognition analytics server and the
// video server from one JSON data file, for trying and testing the back end without them.
// Usage: dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:5020 [--data file.json]
// (without --data it loads data.json beside this file).

StandIn.StandInServer.Build(args).Run();
