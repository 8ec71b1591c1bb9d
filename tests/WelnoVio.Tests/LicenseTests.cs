/*
 * Checks License three ways: the trial days left when the dated copies in a file and in
 * hiposconfig disagree, read through the running server's /api/lic; the error Verify gives for
 * each kind of bad token; and how PollActiv turns an activation server's reply into a status,
 * against a throwaway listener.
 */
using System.Reflection;
using Microsoft.AspNetCore.Http;
using WelnoVio;

namespace WelnoVio.Tests;

public class LicenseTests
{
    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is dropped.
    /// </summary>
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void Lic_counts_the_trial_from_the_earlier_copy_and_rewrites_the_other()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "welnovio_trial.dat");
        // Nulled after each scenario and in finally, so the server's answer depends only on the
        // copies just written.
        var cache = typeof(License).GetField("_trialCache", BindingFlags.NonPublic | BindingFlags.Static)!;
        static string Day(int ago) => DateTime.Today.AddDays(-ago).ToString("yyyyMMdd");
        static object? Row() => Db.Exec("SELECT v FROM hiposconfig WHERE k = 'precio_trial_start'");
        void Both(int fileAgo, int dbAgo)
        {
            File.WriteAllText(file, Day(fileAgo));
            Db.Exec("REPLACE INTO hiposconfig VALUES ('precio_trial_start', @p0)", Day(dbAgo));
            cache.SetValue(null, null);
        }
        Db.Exec("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)");
        var keep = Row();
        try
        {
            // File 3 days ago, table 1: the earlier date wins, 4 days are left (3 + 4 = 7), and
            // the table is rewritten to the file's date.
            Both(3, 1);
            var l = Server.Get("/api/lic");
            Assert.Equal("trial", l.GetProperty("status").GetString());
            Assert.Equal(4, l.GetProperty("left").GetInt32());
            Assert.Equal(Day(3), Row());

            // Reversed: the table's 5 days win, 2 are left (5 + 2 = 7), and the file is rewritten.
            Both(2, 5);
            Assert.Equal(2, Server.Get("/api/lic").GetProperty("left").GetInt32());
            Assert.Equal(Day(5), File.ReadAllText(file));
        }
        finally
        {
            File.Delete(file);
            if (keep == null) Db.Exec("DELETE FROM hiposconfig WHERE k = 'precio_trial_start'");
            else Db.Exec("REPLACE INTO hiposconfig VALUES ('precio_trial_start', @p0)", keep);
            cache.SetValue(null, null);
        }
    }

    [Fact]
    public void Verify_refuses_empty_malformed_forged_and_undecodable_tokens()
    {
        var m = License.MachineCode();
        // Bound to this machine's code, so the forged token can fail only at its signature.
        var payload = B64u(System.Text.Encoding.UTF8.GetBytes(m + "||"));
        // A well-formed DER signature (r, s) that no key made.
        var der = new byte[] { 0x30, 0x44, 0x02, 0x20 }.Concat(Enumerable.Repeat((byte)0x11, 32))
                  .Concat(new byte[] { 0x02, 0x20 }).Concat(Enumerable.Repeat((byte)0x22, 32)).ToArray();
        foreach (var (token, want) in new[] { ("", "空注册码"), ("XX1.a.b", "格式不对"), ("ZC1.a", "格式不对"), ("ZC1." + payload + "." + B64u(der), "签名无效") })
        {
            Assert.False(License.Verify(token, m, out _, out var err));
            Assert.Equal(want, err);
        }
        // '@' is not a base64url character, so decoding fails; only a non-empty reason is
        // required.
        Assert.False(License.Verify("ZC1.@@@.@@@", m, out _, out var bad));
        Assert.NotEmpty(bad);
    }

    [Fact]
    public void PollActiv_maps_the_server_reply()
    {
        string reply = "", query = "";
        var (app, url) = Server.Listen(ctx => { query = ctx.Request.QueryString.Value!; return Results.Text(reply); });
        var keep = License.ActivUrl;
        try
        {
            // The URL already has a query, so sn is expected after '&', not a second '?'.
            License.ActivUrl = url + "/ract.asp?v=2";
            reply = "OK| ZC1.abc.def ";
            Assert.Equal("OK", License.PollActiv(out var token));
            Assert.Equal("ZC1.abc.def", token);
            Assert.Equal("?v=2&sn=" + Uri.EscapeDataString(License.MachineCode()), query);
            // An unknown reply comes back as '?' plus its first 40 characters.
            foreach (var (r, want) in new[] { ("WAIT", "WAIT"), ("REVOKE", "REVOKE"), (new string('x', 50), "?" + new string('x', 40)) })
            {
                reply = r;
                Assert.Equal(want, License.PollActiv(out _));
            }
            // With the listener stopped the request fails, and PollActiv is expected to return an
            // ERR: status rather than throw.
            app.StopAsync().Wait();
            Assert.StartsWith("ERR:", License.PollActiv(out _));
        }
        finally { License.ActivUrl = keep; app.DisposeAsync().AsTask().Wait(); }
    }
}
