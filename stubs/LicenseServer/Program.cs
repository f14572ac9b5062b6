// Stand-in for the vendor's licence server: it answers the launcher's two calls and always refuses, with JSON null for every key.
var app = WebApplication.Create(args);
app.MapGet("/license/{key}/{hardwareId}", (string key, string hardwareId) => Results.Text("null", "application/json"));
app.MapGet("/remove/{key}", (string key) => Results.Text("null", "application/json"));
app.Run();
