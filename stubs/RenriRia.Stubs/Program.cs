// Stand-in server for the outside services RenriRia talks to (Mobile Message, Xero, the licence server).
// Usage: dotnet run --project stubs/RenriRia.Stubs -- --urls http://127.0.0.1:5080 --data "$PWD/stubs/RenriRia.Stubs/sample-data.json"
RenriRia.Stubs.StubServer.Create(args).Run();
