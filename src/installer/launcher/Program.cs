using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace Fendario
{
    /// <summary>
    /// FENDARIO Escaneo - Empaquetador.
    ///
    /// Este programa NO envía nada a internet: no existe ninguna llamada
    /// de red. Todo el código de la aplicación viaja dentro de este
    /// MISMO archivo (recursos embebidos). El programa solo copia esos archivos a
    /// una carpeta local y ejecuta uno de ellos, que ya es parte del paquete.
    /// </summary>
    internal static class Program
    {
        // La "V" de las carpetas es la versión de LA HERRAMIENTA, no de la app
        // instalada en cada equipo.
        private const string Version = "2.2.0";
        /// <summary>A qué edición va este escritorio. La fija cada fuente.</summary>
        private const string Edicion = "Escaneo";
        private const string Titulo = "FENDARIO " + Edicion;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // The base folder includes the tool version, so each version extracts to and
                // cleans only its own folders.
                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FENDARIO", Version);

                // Limpieza de carpetas viejas.
                Extractor.LimpiarViejas(baseDir, TimeSpan.FromDays(2));

                // Si se ejecuta elevado, la carpeta extraída se protege con un ACL
                // que solo da acceso a administradores y SYSTEM.
                bool soyAdmin = EsAdministrador();
                // The ACL callback runs only when elevated. Otherwise the folder keeps the
                // permissions inherited from baseDir.
                string directorio = Extractor.Extraer(
                    Assembly.GetExecutingAssembly(), baseDir, Edicion, soyAdmin ? (Action<string>)ProtegerCarpeta : null);

                string rutaPs = RutaPowerShell();
                if (rutaPs == null)
                {
                    Aviso("No se encontró Windows PowerShell 5.1 (powershell.exe) en este equipo.\n\nFENDARIO necesita Windows 10 u 11.", MessageBoxIcon.Error);
                    return 2;
                }

                string miRuta = Assembly.GetExecutingAssembly().Location;
                // Both paths are quoted so they survive spaces. -RutaExe hands this executable's
                // location to the script, and Bypass applies to this process only.
                string argumentos = "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + Path.Combine(directorio, "FENDARIO-App.ps1") + "\" -RutaExe \"" + miRuta + "\"";

                var si = new ProcessStartInfo(rutaPs, argumentos)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = directorio,
                };

                using (Process p = Process.Start(si))
                {
                    // Si la app muere nada más arrancar hay que DECIRLO.
                    // WaitForExit(5000) no bloquea una apertura normal: la app sigue.
                    if (p.WaitForExit(5000) && p.ExitCode != 0)
                    {
                        Aviso("La app de FENDARIO se cerró al iniciar (código " + p.ExitCode + ").\n\n" +
                              "Puede que una política del equipo o el antivirus bloquee PowerShell. " +
                              "Escríbanos por WhatsApp: +1 555 010 0100.", MessageBoxIcon.Warning);
                        return 3;
                    }
                }
                return 0;
            }
            catch (Exception exc)
            {
                // Any exception from cleanup, extraction or launch ends up here with exit code 1.
                MessageBox.Show(
                    "No se pudo abrir FENDARIO:\n\n" + exc.Message +
                    "\n\nfendario.example  |  WhatsApp +1 555 010 0100",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// powershell.exe de 64 bits están en System32\WindowsPowerShell\v1.0. El
        /// Environment.SystemDirectory falla si el .exe es de 32 bits y el SO de 64,
        /// porque Windows le redirige a SysWOW64. Intentamos
        /// primero Sysnative (alias de 32 bits a System32) y luego System32 directo.
        /// </summary>
        private static string RutaPowerShell()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // This case covers a 32-bit process on a 64-bit OS, where System32 is redirected.
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                string sysnative = Path.Combine(windows, "Sysnative", "WindowsPowerShell", "v1.0", "powershell.exe");
                if (File.Exists(sysnative)) return sysnative;
            }
            string directa = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            // Null makes Main show the error and return 2.
            return File.Exists(directa) ? directa : null;
        }

        /// <summary>
        /// True si el proceso actual corre con derechos de administrador (elevado).
        /// </summary>
        private static bool EsAdministrador()
        {
            try
            {
                // Any failure counts as not elevated, so no ACL is applied.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // SOLO administradores y SYSTEM tienen acceso a lo que FENDARIO trae
        // (protección anti-manipulación).
        private static void ProtegerCarpeta(string carpeta)
        {
            var ds = new DirectorySecurity();
            // false = NO conservar los permisos heredados del padre
            ds.SetAccessRuleProtection(true, false);
            // Both flags make the rules reach the files and subfolders that extraction creates
            // after this call.
            InheritanceFlags herencia = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // Administradores: control total
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl, herencia, PropagationFlags.None, AccessControlType.Allow));
            // SYSTEM: control total
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, herencia, PropagationFlags.None, AccessControlType.Allow));
            // Setting the owner to Administrators needs elevation, which is why this runs only
            // when soyAdmin is true.
            ds.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            Directory.SetAccessControl(carpeta, ds);
        }

        private static void Aviso(string texto, MessageBoxIcon icono)
        {
            MessageBox.Show(texto, Titulo, MessageBoxButtons.OK, icono);
        }
    }
}
