using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MySqlConnector;
using WelnoVio;

// The program keeps static state (ConnStr, StoreCfg, License): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelnoVio.Tests;

/// <summary>The program's own server (Program.BuildServer), started once, reached over HTTP.</summary>
static class Server
{
    public static readonly string DefaultConn;
    static HttpClient? _http;

    // A static constructor, so the default is taken at the first use of Server, before any test changes it.
    static Server() { DefaultConn = Database.ConnStr; }

    public static HttpClient Http => _http ??= Start();

    static HttpClient Start()
    {
        Program.Port = FreePort();
        var build = typeof(Program).GetMethod("BuildServer", BindingFlags.NonPublic | BindingFlags.Static)!;
        var app = (WebApplication)build.Invoke(null, new object[] { Array.Empty<string>() })!;
        app.StartAsync().GetAwaiter().GetResult();
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Program.Port}/") };
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    /// <summary>A database address where nothing listens.</summary>
    public static string ClosedConn() => $"Server=127.0.0.1;Port={FreePort()};Database=dornetra;Uid=price_user;Pwd=CHANGE_ME;Connection Timeout=3;";

    public static JsonElement Get(string url)
    {
        var body = Http.GetStringAsync(url).GetAwaiter().GetResult();
        return JsonDocument.Parse(body).RootElement;
    }

    public static JsonElement Post(string url, string json)
    {
        var r = Http.PostAsync(url, new StringContent(json)).GetAwaiter().GetResult();
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
    }

    /// <summary>A loopback HTTP listener of the test's own, answering every request with reply.</summary>
    public static (WebApplication app, string url) Listen(Func<HttpContext, IResult> reply)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        var app = WebApplication.Create();
        app.Urls.Add(url);
        app.Map("/{**path}", reply);
        app.StartAsync().GetAwaiter().GetResult();
        return (app, url);
    }
}

/// <summary>SQL against the default database, values as parameters.</summary>
static class Db
{
    public static object? Exec(string sql, params object[] ps)
    {
        using var c = new MySqlConnection(Server.DefaultConn);
        c.Open();
        using var cmd = new MySqlCommand(sql, c);
        for (int i = 0; i < ps.Length; i++) cmd.Parameters.AddWithValue("@p" + i, ps[i]);
        return cmd.ExecuteScalar();
    }
}
