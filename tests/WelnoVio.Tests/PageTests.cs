/*
 * Requests the running server's root page and /store.png, expecting UTF-8 HTML that mentions
 * /api/buscar and an image/png body starting with a fixed four-byte header.
 */
namespace WelnoVio.Tests;

public class PageTests
{
    [Fact]
    public void Root_serves_the_embedded_page_and_store_png()
    {
        var page = Server.Http.GetAsync("/").Result;
        Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType!.ToString());
        Assert.Contains("/api/buscar", page.Content.ReadAsStringAsync().Result);

        var png = Server.Http.GetAsync("/store.png").Result;
        Assert.Equal("image/png", png.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Content.ReadAsByteArrayAsync().Result[..4]);
    }
}
