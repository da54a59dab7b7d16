using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Fendario.Tests
{
    /// Rutas del repositorio y del ejecutable compilado (el que trae el paquete),
    /// y cómo correr un comando y esperar su código de salida.
    internal static class Rutas
    {
        /// <summary>
        /// This is the launcher assembly as built into the test output.
        /// </summary>
        public static readonly string Exe = typeof(Extractor).Assembly.Location;

        public static readonly string Raiz = BuscarRaiz();

        /// <summary>
        /// The repository root is the first ancestor of the base directory that holds a stubs
        /// folder.
        /// </summary>
        private static string BuscarRaiz()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static int Ejecutar(string archivo, string argumentos)
        {
            // Waits with no time limit.
            using (var p = Process.Start(archivo, argumentos)) { p.WaitForExit(); return p.ExitCode; }
        }
    }

    /// Arranca el ejecutable con mono, como lo haría el usuario. Las cajas de mensaje
    /// se cierran con xdotool en la pantalla de Xvfb (ver README).
    public class ProgramTests : IDisposable
    {
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() { Directory.Delete(home, true); }

        /// Ejecuta el lanzador desde la carpeta dada; con aviso, espera la caja y la cierra.
        private int Lanzar(string desde, bool comoAdmin, bool conAviso, out string salida)
        {
            // The launcher will run as nobody, so the home folder must belong to nobody to be
            // writable.
            if (!comoAdmin) Rutas.Ejecutar("chown", "nobody:nogroup \"" + home + "\"");
            // setpriv drops to nobody:nogroup with no supplementary groups. The elevated case runs
            // mono directly as the test's own user.
            var si = new ProcessStartInfo(comoAdmin ? "mono" : "setpriv",
                (comoAdmin ? "" : "--reuid=nobody --regid=nogroup --clear-groups mono ") + "\"" + Rutas.Exe + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = desde,
                RedirectStandardOutput = true,
            };
            // Extraction goes under this test's home, which is where Extraidas looks.
            si.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(si))
            {
                try
                {
                    // Solo ventanas ya visibles: enfocar una que aún no se muestra da BadMatch.
                    if (conAviso)
                        Assert.Equal(0, Rutas.Ejecutar("timeout", "30 xdotool search --sync --onlyvisible --name \"^FENDARIO Escaneo$\" windowfocus --sync key Return"));
                    // After a minute the assertion fails and finally kills the process.
                    Assert.True(p.WaitForExit(60000));
                    salida = p.StandardOutput.ReadToEnd();
                    return p.ExitCode;
                }
                finally
                {
                    // Una caja que quedó abierta no debe colgar las pruebas siguientes.
                    if (!p.HasExited) p.Kill();
                }
            }
        }

        private string[] Extraidas()
        {
            // Only Escaneo- folders are counted, under the versioned folder inside HOME.
            return Directory.GetDirectories(Path.Combine(home, ".local/share/FENDARIO/2.2.0"), "Escaneo-*");
        }

        [Fact]
        public void Arranque_ExtraeYAbreLaApp()
        {
            string salida;
            // The working directory decides where PowerShell is looked for. Here it is stubs;
            // elsewhere it is the bare home, or the home with a failing script.
            Assert.Equal(0, Lanzar(Path.Combine(Rutas.Raiz, "stubs"), false, false, out salida));
            Assert.True(File.Exists(Path.Combine(Extraidas().Single(), "FENDARIO-App.ps1")));
            Assert.Contains("FENDARIO-App: iniciada desde " + Rutas.Exe, salida);
        }

        [Fact]
        public void SinPowerShell_AvisaYDevuelve2()
        {
            string salida;
            Assert.Equal(2, Lanzar(home, false, true, out salida));
        }

        [Fact]
        public void AppMuereAlIniciar_AvisaYDevuelve3()
        {
            // The script exits with 7 at once, and the launcher is expected to answer with 3.
            string ps = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "WindowsPowerShell/v1.0")).FullName, "powershell.exe");
            File.WriteAllText(ps, "#!/bin/sh\nexit 7\n");
            Rutas.Ejecutar("chmod", "755 \"" + ps + "\"");
            string salida;
            Assert.Equal(3, Lanzar(home, false, true, out salida));
        }

        [Fact]
        public void Elevado_ProtegerCarpetaNoSoportadaAvisaYDevuelve1()
        {
            string salida;
            // The folder exists but stays empty: protection fails before any file is written.
            Assert.Equal(1, Lanzar(Path.Combine(Rutas.Raiz, "stubs"), true, true, out salida));
            Assert.Empty(Directory.GetFileSystemEntries(Extraidas().Single()));
        }
    }
}
