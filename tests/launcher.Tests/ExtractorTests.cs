/*
 * Tests Extractor, which unpacks the package embedded in an assembly into a new dated folder under
 * a base directory, checks relative paths and removes old extracted folders. Each test uses its
 * own empty temporary base. The cleanup test builds old and new folders, read-only files and a
 * symbolic link to see what LimpiarViejas deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Fendario.Tests
{
    public class ExtractorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh GUID-named
        /// directory, which Dispose deletes recursively.
        /// </summary>
        private readonly string temporal = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() { Directory.Delete(temporal, true); }

        [Fact]
        public void Extraer_CreaCarpetaNuevaConElPaqueteYLaPreparaAntesDeEscribir()
        {
            string preparada = null;
            // The callback must get the new folder while it is still empty, before any package
            // file is written.
            string destino = Extractor.Extraer(typeof(Extractor).Assembly, temporal, "Escaneo", carpeta =>
            {
                Assert.Empty(Directory.GetFileSystemEntries(carpeta));
                preparada = carpeta;
            });

            Assert.Equal(destino, preparada);
            // The name is the prefix, an eight-digit date, a six-digit time and a number. The next
            // test builds that number from the process id.
            Assert.Matches(new Regex(@"^Escaneo-\d{8}-\d{6}-\d+$"), Path.GetFileName(destino));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Rutas.Raiz, "src/installer/launcher/payload/FENDARIO-App.ps1")),
                         File.ReadAllBytes(Path.Combine(destino, "FENDARIO-App.ps1")));
        }

        [Fact]
        public void Extraer_CarpetaOcupadaTomaSufijo()
        {
            // Se ocupan los nombres de los próximos segundos para que la carpeta del arranque ya exista.
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            for (int s = 0; s < 5; s++)
                Directory.CreateDirectory(Path.Combine(temporal, string.Format("Escaneo-{0:yyyyMMdd-HHmmss}-{1}", DateTime.Now.AddSeconds(s), pid)));

            string destino = Extractor.Extraer(typeof(Extractor).Assembly, temporal, "Escaneo", null);

            // The unsuffixed name is taken, so the first alternative tried ends in -1.
            Assert.EndsWith("-1", destino);
            Assert.True(File.Exists(Path.Combine(destino, "FENDARIO-App.ps1")));
        }

        [Fact]
        public void Extraer_PaqueteVacioSeRechaza()
        {
            // The test assembly carries no package, so extraction must fail and leave nothing in
            // the base.
            Assert.Throws<InvalidDataException>(() => Extractor.Extraer(typeof(ExtractorTests).Assembly, temporal, "Escaneo", null));
            Assert.Empty(Directory.GetFileSystemEntries(temporal));
        }

        /// <summary>
        /// Empty paths, absolute Unix or drive paths, parent steps, and "." or empty segments are
        /// rejected. Only plain relative segments pass.
        /// </summary>
        [Theory]
        [InlineData("", false)]
        [InlineData("/etc/passwd", false)]
        [InlineData("C:/Windows/x.ps1", false)]
        [InlineData("../fuera.ps1", false)]
        [InlineData("a/./b.ps1", false)]
        [InlineData("a//b.ps1", false)]
        [InlineData("modulos/FENDARIO.psm1", true)]
        public void EsRutaRelativaSegura(string rel, bool esperado)
        {
            Assert.Equal(esperado, Extractor.EsRutaRelativaSegura(rel));
        }

        [Fact]
        public void LimpiarViejas_BorraSoloEdicionesViejasSinSeguirEnlaces()
        {
            // A missing base directory gives zero deletions, not an error.
            Assert.Equal(0, Extractor.LimpiarViejas(Path.Combine(temporal, "no-existe"), TimeSpan.FromDays(2)));

            string baseDir = Path.Combine(temporal, "base");
            string fuera = Directory.CreateDirectory(Path.Combine(temporal, "fuera")).FullName;
            File.WriteAllText(Path.Combine(fuera, "ajeno.txt"), "x");
            // Only Escaneo-viejo and Completo-viejo should go. Escaneo-nuevo is recent and
            // Otro-viejo has neither prefix. The read-only files check that deletion still works.
            foreach (string nombre in new[] { "Escaneo-viejo", "Completo-viejo", "Escaneo-nuevo", "Otro-viejo" })
            {
                string dir = Directory.CreateDirectory(Path.Combine(baseDir, nombre, "sub")).Parent.FullName;
                string archivo = Path.Combine(dir, "sub", "solo-lectura.txt");
                File.WriteAllText(archivo, "x");
                File.SetAttributes(archivo, FileAttributes.ReadOnly);
                if (nombre == "Escaneo-viejo") Rutas.Ejecutar("ln", "-s \"" + fuera + "\" \"" + Path.Combine(dir, "enlace") + "\"");
                // Bajo Mono CreationTime lee la última escritura cuando es anterior.
                if (nombre.EndsWith("-viejo")) Directory.SetLastWriteTime(dir, DateTime.Now.AddDays(-3));
            }

            Assert.Equal(2, Extractor.LimpiarViejas(baseDir, TimeSpan.FromDays(2)));

            Assert.Equal(new[] { "Escaneo-nuevo", "Otro-viejo" },
                         Directory.GetDirectories(baseDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Escaneo-viejo's link points here, so this file surviving shows the link was removed
            // without being followed.
            Assert.True(File.Exists(Path.Combine(fuera, "ajeno.txt")));
        }
    }
}
