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
            Db.Exec("INSERT INTO articulo (ArticuloID, CodigoBarra, NombreES, NombreCN, PrecioDetalle, PrecioMayor, PrecioOferta, Oferta, DibujoID, ClaseID, MultiCodigo, MayoreoQty) VALUES " +
                    "('T9001', '7790001000011', 'Zumo Tropical Prueba', '热带果汁', 12.50, 10.00, 9.99, 1, 0, 9901, 'QZ7 QZ8', 6)," +
                    "('T90011', '7790001000028', 'Zumo Tropical Prueba Grande', '', 20, 0, 0, 0, 0, NULL, NULL, 0)");

            var code = Server.Get("/api/buscar?q=T9001").GetProperty("items");
            Assert.Equal(new[] { "T9001", "T90011" }, code.EnumerateArray().Select(i => i.GetProperty("id").GetString()));
            var it = code[0];
            Assert.Equal("7790001000011", it.GetProperty("barra").GetString());
            Assert.Equal("热带果汁", it.GetProperty("nombreCN").GetString());
            Assert.Equal(12.50m, it.GetProperty("detalle").GetDecimal());
            Assert.Equal(10m, it.GetProperty("mayor").GetDecimal());
            Assert.Equal(9.99m, it.GetProperty("oferta").GetDecimal());
            Assert.True(it.GetProperty("ofertaOn").GetBoolean());
            Assert.False(it.GetProperty("tieneFoto").GetBoolean());
            Assert.Equal("Bebidas", it.GetProperty("clase").GetString());
            Assert.Equal(6m, it.GetProperty("mayoreoQty").GetDecimal());

            Assert.Equal("T90011", Server.Get("/api/buscar?q=7790001000028").GetProperty("items")[0].GetProperty("id").GetString());
            Assert.Equal("T9001", Server.Get("/api/buscar?q=QZ8").GetProperty("items")[0].GetProperty("id").GetString());
            Assert.Empty(Server.Get("/api/buscar?q=Z8").GetProperty("items").EnumerateArray());   // part of a code is no code
            Assert.Equal(2, Server.Get("/api/buscar?q=tropical").GetProperty("items").GetArrayLength());
            Assert.Empty(Server.Get("/api/buscar?q=%20").GetProperty("items").EnumerateArray());
        }
        finally
        {
            Db.Exec("DELETE FROM articulo WHERE ArticuloID IN ('T9001', 'T90011')");
            Db.Exec("DELETE FROM articuloclase WHERE ClaseID = 9901");
        }
    }
}
