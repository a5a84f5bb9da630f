// Stand-in for the program's backend service (see design.md §4).
var app = WebApplication.Create(args);
app.Run();
