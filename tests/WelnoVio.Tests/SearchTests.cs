/*
 * Exercises /api/buscar against rows it inserts into the default database, against a separate
 * database with the older article table, and with a connection string where nothing listens. Each
 * test restores its rows or the static ConnStr in finally, since all tests share both.
 */
using WelnoVio;

namespace WelnoVio.Tests;

public class SearchTests
{
    [Fact]
    public void Buscar_finds_by_code_barcode_multicode_and_name()
    {
        try
        {
            Db.Exec("INSERT INTO articuloclase (ClaseID, NombreES, NombreCN) VALUES (9901, 'Bebidas', '饮料')");
            // T90011 begins with T9001, so one code query finds both; the first row fills every
            // field the items report, the second leaves most empty.
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, PrecioMayor, PrecioOferta, Oferta, DibujoID, ClaseID, MultiCodigo, MayoreoQty) VALUES " +
                    "('T9001', '7790001000011', 'Zumo Tropical Prueba', '热带果汁', 12.50, 10.00, 9.99, 1, 0, 9901, 'QZ7 QZ8', 6)," +
                    "('T90011', '7790001000028', 'Zumo Tropical Prueba Grande', '', 20, 0, 0, 0, 0, NULL, NULL, 0)");

            var code = Server.Get("/api/buscar?q=T9001").GetProperty("items");
            // Expected order: the exact code first, then the longer one.
            Assert.Equal(new[] { "T9001", "T90011" }, code.EnumerateArray().Select(i => i.GetProperty("id").GetString()));
            var it = code[0];
            Assert.Equal("7790001000011", it.GetProperty("barra").GetString());
            Assert.Equal("热带果汁", it.GetProperty("nombreCN").GetString());
            Assert.Equal(12.50m, it.GetProperty("detalle").GetDecimal());
            Assert.Equal(10m, it.GetProperty("mayor").GetDecimal());
            Assert.Equal(9.99m, it.GetProperty("oferta").GetDecimal());
            Assert.True(it.GetProperty("ofertaOn").GetBoolean());
            // DibujoID 0 is expected to mean no photo.
            Assert.False(it.GetProperty("tieneFoto").GetBoolean());
            Assert.Equal("Bebidas", it.GetProperty("clase").GetString());
            Assert.Equal(6m, it.GetProperty("mayoreoQty").GetDecimal());

            Assert.Equal("T90011", Server.Get("/api/buscar?q=7790001000028").GetProperty("items")[0].GetProperty("id").GetString());
            // QZ8 is the second of the space-separated codes in MultiCodigo.
            Assert.Equal("T9001", Server.Get("/api/buscar?q=QZ8").GetProperty("items")[0].GetProperty("id").GetString());
            Assert.Empty(Server.Get("/api/buscar?q=Z8").GetProperty("items").EnumerateArray());   // part of a code is no code
            // A lowercase word matches both names.
            Assert.Equal(2, Server.Get("/api/buscar?q=tropical").GetProperty("items").GetArrayLength());
            // A lone space is expected to find nothing rather than every article.
            Assert.Empty(Server.Get("/api/buscar?q=%20").GetProperty("items").EnumerateArray());
        }
        finally
        {
            Db.Exec("DELETE FROM articulo WHERE ArticuloID IN ('T9001', 'T90011')");
            Db.Exec("DELETE FROM articuloclase WHERE ClaseID = 9901");
        }
    }

    [Fact]
    public void Buscar_on_an_old_database_without_the_newer_columns()
    {
        // The old table lacks MultiCodigo and MayoreoQty; search must still work and report
        // mayoreoQty as 0.
        Db.Exec("CREATE DATABASE dornetra_old; " +
                "CREATE TABLE dornetra_old.articuloclase (ClaseID INT, NombreES VARCHAR(100), NombreCN VARCHAR(100)); " +
                "CREATE TABLE dornetra_old.articulo (ArticuloID VARCHAR(32), CodigoBarra VARCHAR(64), NombreES VARCHAR(200), NombreCN VARCHAR(200), " +
                "Descripcion VARCHAR(255), PrecioDetalle DECIMAL(12,2), PrecioMayor DECIMAL(12,2), PrecioOferta DECIMAL(12,2), Oferta TINYINT, DibujoID INT, ClaseID INT); " +
                "INSERT INTO dornetra_old.articulo VALUES ('OLD1', '7790009', 'Arroz Antiguo', '', '', 3, 2, 0, 0, 0, NULL)");
        try
        {
            // Relies on DefaultConn containing exactly Database=dornetra;.
            Database.ConnStr = Server.DefaultConn.Replace("Database=dornetra;", "Database=dornetra_old;");
            var byCode = Server.Get("/api/buscar?q=OLD1").GetProperty("items");
            Assert.Equal("OLD1", byCode[0].GetProperty("id").GetString());
            Assert.Equal(0m, byCode[0].GetProperty("mayoreoQty").GetDecimal());
            Assert.Equal("OLD1", Server.Get("/api/buscar?q=arroz").GetProperty("items")[0].GetProperty("id").GetString());
        }
        finally
        {
            // Restored first so later tests use the default database again.
            Database.ConnStr = Server.DefaultConn;
            Db.Exec("DROP DATABASE dornetra_old");
        }
    }

    [Fact]
    public void Buscar_with_the_database_down_gives_the_reason_and_no_items()
    {
        try
        {
            Database.ConnStr = Server.ClosedConn();
            // Even on failure the reply keeps an empty items array next to the error flag, message
            // and target.
            var r = Server.Get("/api/buscar?q=arroz");
            Assert.True(r.GetProperty("error").GetBoolean());
            Assert.NotEmpty(r.GetProperty("msg").GetString()!);
            Assert.Equal(Database.Target(), r.GetProperty("target").GetString());
            Assert.Empty(r.GetProperty("items").EnumerateArray());
        }
        finally { Database.ConnStr = Server.DefaultConn; }
    }
}
