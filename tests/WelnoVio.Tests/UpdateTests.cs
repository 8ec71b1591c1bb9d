/*
 * Serves a manifest from a test listener at /update/welnovio10.json and checks /api/update-check
 * first with nothing published, then with a 99.1 manifest that must be reported as newer, with its
 * notes.
 */
using Microsoft.AspNetCore.Http;
using WelnoVio;

namespace WelnoVio.Tests;

public class UpdateTests
{
    [Fact]
    public void UpdateCheck_reads_the_manifest_or_says_none_is_published()
    {
        string? manifest = null;
        var (app, url) = Server.Listen(ctx => manifest != null && ctx.Request.Path == "/update/welnovio10.json"
            ? Results.Text(manifest, "application/json") : Results.NotFound());
        // A copy, because Hosts is changed in place and restored by CopyTo in finally.
        var keep = (string[])Updater.Hosts.Clone();
        try
        {
            // Both hosts point at the listener, so no other host can answer the first check.
            Updater.Hosts[0] = Updater.Hosts[1] = url;
            var none = Server.Get("/api/update-check");
            Assert.False(none.GetProperty("ok").GetBoolean());
            Assert.StartsWith("No hay versión publicada", none.GetProperty("msg").GetString());

            manifest = "{\"version\":\"99.1\",\"file\":\"WelnoVio.exe\",\"notes\":\"Mejoras\"}";
            var r = Server.Get("/api/update-check");
            Assert.True(r.GetProperty("newer").GetBoolean());
            Assert.Equal("99.1", r.GetProperty("remote").GetString());
            Assert.Equal("Mejoras", r.GetProperty("notes").GetString());
        }
        finally { keep.CopyTo(Updater.Hosts, 0); app.DisposeAsync().AsTask().Wait(); }
    }
}
