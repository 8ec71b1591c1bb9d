/*
 * Tests the store endpoints on the running server: /api/config, /api/settings with /api/db,
 * /api/db-test, /logo, /health and /img, plus Database.Explain on two failed connections. Tests
 * that change StoreCfg's statics or ConnStr call Reset, and any rows or tables a test adds are
 * removed in its finally.
 */
using System.Reflection;
using System.Text.Json;
using MySqlConnector;
using WelnoVio;

namespace WelnoVio.Tests;

public class StoreTests
{
    static void Reset()
    {
        // Nulls every public static field of StoreCfg by reflection, so a newly added field is
        // reset too.
        foreach (var f in typeof(StoreCfg).GetFields(BindingFlags.Public | BindingFlags.Static)) f.SetValue(null, null);
        Database.ConnStr = Server.DefaultConn;
    }

    static long Articulos() => Convert.ToInt64(Db.Exec("SELECT COUNT(*) FROM articulo"));

    [Fact]
    public void Config_takes_tienda_from_hipospda_then_settings_and_warns_when_the_database_is_down()
    {
        // The real hipospda is set aside and a one-row copy of its layout takes its place, so the
        // expected tienda and ventamode are known.
        Db.Exec("RENAME TABLE hipospda TO hipospda_keep; CREATE TABLE hipospda LIKE hipospda_keep; INSERT INTO hipospda VALUES ('TIENDA PRUEBA', '1', '2')");
        try
        {
            var c = Server.Get("/api/config");
            Assert.Equal("TIENDA PRUEBA", c.GetProperty("tienda").GetString());
            // ventamode comes from the row's third column.
            Assert.Equal("2", c.GetProperty("ventamode").GetString());
            Assert.Equal(JsonValueKind.Null, c.GetProperty("warn").ValueKind);

            // A configured name wins over the table row and is trimmed.
            StoreCfg.Tienda = " Mi Tienda ";
            Assert.Equal("Mi Tienda", Server.Get("/api/config").GetProperty("tienda").GetString());

            StoreCfg.Tienda = null;
            // With no setting and the database down, a built-in default name and the dual price
            // mode are expected, plus a warning naming the target and error.
            Database.ConnStr = Server.ClosedConn();
            c = Server.Get("/api/config");
            Assert.Equal("HIPER PEKIN", c.GetProperty("tienda").GetString());
            Assert.Equal("dual", c.GetProperty("priceMode").GetString());
            Assert.Equal(Database.Target(), c.GetProperty("warn").GetProperty("target").GetString());
            Assert.NotEmpty(c.GetProperty("warn").GetProperty("error").GetString()!);
        }
        finally
        {
            Db.Exec("DROP TABLE hipospda; RENAME TABLE hipospda_keep TO hipospda");
            Reset();
        }
    }

    [Fact]
    public void Settings_keep_strings_drop_numbers_remove_empty_keys_and_never_send_the_password()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(dir, "settings.json");
        File.WriteAllText(file, "{\"slogan\":\"Viejo\",\"subtitle\":\"Sub\",\"dbPort\":3306}");
        // Points the settings at the temporary folder, so the POST below rewrites this file.
        StoreCfg.Load(dir);
        try
        {
            // Afterwards the file must hold the new tienda, not the numeric fontScale nor the
            // emptied slogan, and keep subtitle and dbPort.
            var r = Server.Post("/api/settings", "{\"tienda\":\"Nueva\",\"fontScale\":1.5,\"slogan\":\"\",\"dbHost\":\"localhost\",\"dbUser\":\"price_user\",\"dbPass\":\"CHANGE_ME\"}");
            Assert.True(r.GetProperty("ok").GetBoolean());

            var db = Server.Get("/api/db");
            Assert.Equal("localhost", db.GetProperty("host").GetString());
            Assert.True(db.GetProperty("hasPass").GetBoolean());
            // /api/db reports only that a password exists, never its text.
            Assert.DoesNotContain("CHANGE_ME", db.GetRawText());

            var saved = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            Assert.Equal("Nueva", saved.GetProperty("tienda").GetString());
            Assert.False(saved.TryGetProperty("fontScale", out _));
            Assert.False(saved.TryGetProperty("slogan", out _));
            Assert.Equal("Sub", saved.GetProperty("subtitle").GetString());
            Assert.Equal(3306, saved.GetProperty("dbPort").GetInt32());
            // The connection string is rebuilt from the posted fields with the saved port 3306,
            // and /health proves it reaches the same articles.
            Assert.StartsWith("Server=localhost;Port=3306;Database=dornetra;Uid=price_user;Pwd=CHANGE_ME;", Database.ConnStr);
            Assert.Equal(Articulos(), Server.Get("/health").GetProperty("articulos").GetInt64());
        }
        finally { Reset(); Directory.Delete(dir, true); }
    }

    [Fact]
    public void DbTest_counts_articles_or_explains_a_wrong_password()
    {
        // Shared by both probes; only the password differs.
        const string db = "\"dbHost\":\"127.0.0.1\",\"dbName\":\"dornetra\",\"dbUser\":\"price_user\"";
        var ok = Server.Post("/api/db-test", "{" + db + ",\"dbPass\":\"CHANGE_ME\"}");
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal(Articulos(), ok.GetProperty("articulos").GetInt64());

        var bad = Server.Post("/api/db-test", "{" + db + ",\"dbPass\":\"no-es\"}");
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Usuario o contraseña de la base de datos incorrectos", bad.GetProperty("msg").GetString());
    }

    [Fact]
    public void Logo_serves_a_stored_data_url_as_its_bytes()
    {
        var gif = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0 };
        // A data URL: /logo must return the media type before ';base64,' and the decoded bytes
        // after it.
        StoreCfg.LogoB64 = "data:image/gif;base64," + Convert.ToBase64String(gif);
        try
        {
            var r = Server.Http.GetAsync("/logo").Result;
            Assert.Equal("image/gif", r.Content.Headers.ContentType!.MediaType);
            Assert.Equal(gif, r.Content.ReadAsByteArrayAsync().Result);
        }
        finally { Reset(); }
    }

    [Fact]
    public void Health_counts_articles_or_reports_the_database_problem()
    {
        var h = Server.Get("/health");
        Assert.True(h.GetProperty("ok").GetBoolean());
        Assert.Equal(Articulos(), h.GetProperty("articulos").GetInt64());
        try
        {
            Database.ConnStr = Server.ClosedConn();
            // Server.Get would throw on the 500, so the response is read directly.
            var r = Server.Http.GetAsync("/health").Result;
            Assert.Equal(500, (int)r.StatusCode);
            Assert.Contains("db: ", r.Content.ReadAsStringAsync().Result);
        }
        finally { Reset(); }
    }

    [Fact]
    public void Img_serves_the_lowest_orden_picture_else_the_articulo_one()
    {
        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2 }, jpg = { 0xFF, 0xD8, 0xFF, 0xE0, 3, 4 };
        // Pictures 99001 and 99002 differ only in their bytes; TIMG1 has two linked pictures,
        // TIMG2 none, TIMG3 a zero DibujoID.
        Db.Exec("INSERT INTO dibujo VALUES (99001, @p0), (99002, @p1); " +
                "INSERT INTO articulo (ArticuloID, NombreES, DibujoID) VALUES ('TIMG1', 'a', 99002), ('TIMG2', 'b', 99002), ('TIMG3', 'c', 0); " +
                "INSERT INTO articulodibujo VALUES ('TIMG1', 99002, 2), ('TIMG1', 99001, 1)", png, jpg);
        try
        {
            // TIMG1's link with orden 1 (99001) beats orden 2, though its own DibujoID is 99002.
            var one = Server.Http.GetAsync("/img?articuloid=TIMG1").Result;
            Assert.Equal("image/png", one.Content.Headers.ContentType!.MediaType);
            Assert.Equal(png, one.Content.ReadAsByteArrayAsync().Result);
            // TIMG2 has no links, so its own DibujoID 99002 is used.
            var two = Server.Http.GetAsync("/img?articuloid=TIMG2").Result;
            Assert.Equal("image/jpeg", two.Content.Headers.ContentType!.MediaType);
            Assert.Equal(jpg, two.Content.ReadAsByteArrayAsync().Result);
            // A zero DibujoID and an unknown article both give 404.
            Assert.Equal(404, (int)Server.Http.GetAsync("/img?articuloid=TIMG3").Result.StatusCode);
            Assert.Equal(404, (int)Server.Http.GetAsync("/img?articuloid=TIMG4").Result.StatusCode);
        }
        finally
        {
            // '_' in LIKE matches one character, covering TIMG1 to TIMG3.
            Db.Exec("DELETE FROM articulodibujo WHERE ArticuloID = 'TIMG1'; DELETE FROM articulo WHERE ArticuloID LIKE 'TIMG_'; DELETE FROM dibujo WHERE DibujoID IN (99001, 99002)");
        }
    }

    [Fact]
    public void Explain_tells_an_unknown_database_from_a_closed_port()
    {
        // Opens a connection expected to fail and returns the exception for Explain.
        static Exception Fail(string cs) => Assert.ThrowsAny<Exception>(() => { using var c = new MySqlConnection(cs); c.Open(); });
        var unknown = Fail(Server.DefaultConn.Replace("Database=dornetra;", "Database=dornetra_nope;"));
        Assert.StartsWith("No existe esa base de datos", Database.Explain(unknown).reason);
        var refused = Fail(Server.ClosedConn());
        // MySqlConnector reports a refused port as 1042 without the socket error inside.
        Assert.StartsWith("El servidor no responde", Database.Explain(refused).reason);
    }
}
