// Stand-in for the app's server, the barrier cameras and the bank's payment page: starts it and prints its URL.
var app = StandInServer.Create(args);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"RalriVel stand-in server listening on {string.Join(", ", app.Urls)}"));
app.Run();
