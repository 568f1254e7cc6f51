// Starts the stand-in for HMRC's API and the token relay, such as:
//   dotnet run --project stubs -- --urls http://127.0.0.1:5080 --payments payments.json
StandIn.StandInServer.Create(args).Run();
