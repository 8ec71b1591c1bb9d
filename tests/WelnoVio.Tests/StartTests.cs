/*
 * Writes a temporary welnovio.ini, runs the private LoadIni on its folder and checks the statics
 * it set, restoring them afterwards.
 */
using System.Reflection;
using WelnoVio;

namespace WelnoVio.Tests;

public class StartTests
{
    [Fact]
    public void LoadIni_reads_its_keys_skips_comments_and_a_later_line_wins()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Comment lines, a line without '=', an empty key and ports 70000 and 0 must change
        // nothing, so port stays 9123; the conn value keeps its inner '=' signs; 'Tienda = Dos '
        // overrides 'tienda=Uno', trimmed.
        File.WriteAllLines(Path.Combine(dir, "welnovio.ini"), new[]
        {
            "# comentario = 1", "; port=1", "port = 9123", "sin igual", "=9", "PORT=70000", "port=0",
            "conn=Server=db.tienda;Database=x", "tienda=Uno", "Tienda = Dos ", "gate=0", "update_url=http://127.0.0.1:8097",
        });
        // Saved so the finally block can put back what LoadIni overwrote.
        var (port, conn, gate, upd) = (Program.Port, Database.ConnStr, License.GateEnabled, Updater.Hosts[0]);
        try
        {
            typeof(Program).GetMethod("LoadIni", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { dir, Array.Empty<string>() });
            Assert.Equal(9123, Program.Port);
            Assert.Equal("Server=db.tienda;Database=x", Database.ConnStr);
            Assert.Equal("Dos", Program.TiendaOverride);
            Assert.False(License.GateEnabled);
            Assert.Equal("http://127.0.0.1:8097", Updater.Hosts[0]);
        }
        finally
        {
            (Program.Port, Database.ConnStr, License.GateEnabled, Program.TiendaOverride, Updater.Hosts[0]) = (port, conn, gate, null, upd);
            Directory.Delete(dir, true);
        }
    }
}
