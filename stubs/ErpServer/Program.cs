// Stand-in for the ERP's REST API, in memory with seed data, for running and testing PosDesk without
// the real ERP: `dotnet run --project stubs/ErpServer -- --urls http://127.0.0.1:5080`, then start
// PosDesk with `--api http://127.0.0.1:5080/api/`. `--AccessTokenSeconds N` sets the access-token lifetime.
ErpServer.ErpApi.Create(args).Run();
