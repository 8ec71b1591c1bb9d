// Stand-in for the licence activation server (the real one can't be had here).
// It answers License.PollActiv's GET (any path, ?sn=<machine code>) with WAIT, always:
// no machine is ever approved and no registration code is ever made.
// Run: dotnet run --project stubs/ActivStub -- --urls http://127.0.0.1:8096
var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/{**path}", () => "WAIT");
app.Run();
