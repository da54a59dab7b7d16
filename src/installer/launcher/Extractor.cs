using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Fendario
{
    /// Lógica pura de extracción del paquete embebido (sin dependencia de la UI).
    public static class Extractor
    {
        /// Prefijo de los recursos embebidos: apunta a la carpeta payload/.
        public const string Prefijo = "payload/";

        /// Devuelve las rutas relativas del paquete (orden alfabético = reproducible).
        /// Ordinal explícito, no depende de la cultura del equipo.
        public static SortedDictionary<string, string> ListarContenido(Assembly asm)
        {
            // Ordinal keys give a byte-wise order independent of culture. The key is the raw
            // resource name, and the value is the path relative to the destination.
            var rutas = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string nombre in asm.GetManifestResourceNames())
            {
                string n = nombre.Replace('\\', '/');
                if (!n.StartsWith(Prefijo, StringComparison.Ordinal)) continue;
                string rel = n.Substring(Prefijo.Length);
                // Validar que la ruta relativa no escape de la carpeta destino.
                if (!EsRutaRelativaSegura(rel))
                    throw new InvalidDataException("Ruta no permitida en el paquete: " + nombre);
                rutas[nombre] = rel;
            }
            return rutas;
        }

        /// Una ruta relativa es válida si no está vacía, no es absoluta, no tiene
        /// unidad ni componentes '..' ni nombres en blanco.
        public static bool EsRutaRelativaSegura(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return false;
            // A ':' anywhere rejects drive-qualified paths and stream names.
            if (rel.StartsWith("/") || rel.IndexOf(':') >= 0) return false;
            foreach (string parte in rel.Split('/'))
            {
                // An empty part catches "a//b", a leading or trailing '/', and a lone '/'.
                if (parte.Length == 0 || parte == "." || parte == "..") return false;
            }
            return true;
        }

        /// <summary>
        /// Extrae el paquete a una carpeta ÚNICA por ejecución. Devuelve la carpeta destino.
        /// </summary>
        public static string Extraer(Assembly asm, string baseDir, string edicion, Action<string> prepararCarpeta)
        {
            // An empty package is rejected before any folder is created under baseDir.
            var rutas = ListarContenido(asm);
            if (rutas.Count == 0)
                throw new InvalidDataException("El ejecutable no trae archivos (paquete vacío).");

            Directory.CreateDirectory(baseDir);

            // Carpeta ÚNICA por ejecución: <edición>-<fecha>-<pid>.
            string nombreCarpeta = string.Format("{0}-{1:yyyyMMdd-HHmmss}-{2}", edicion, DateTime.Now, Process.GetCurrentProcess().Id);
            string destino = Path.Combine(baseDir, nombreCarpeta);
            int intento = 1;
            // If the name is taken (same second and same pid), it tries "<name>-1", then
            // "<name>-2", and so on.
            while (Directory.Exists(destino))
                destino = Path.Combine(baseDir, nombreCarpeta + "-" + intento++);

            Directory.CreateDirectory(destino);

            // ACL antes de escribir nada dentro.
            if (prepararCarpeta != null) prepararCarpeta(destino);

            // The trailing separator stops a sibling such as "<destino>-1" from matching the
            // prefix "<destino>".
            string raiz = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (var kv in rutas)
            {
                string rel = kv.Value;
                string escritura = Path.GetFullPath(Path.Combine(destino, rel.Replace('/', Path.DirectorySeparatorChar)));
                // GetFullPath resolves the joined path, so the write target must still fall under
                // raiz even after EsRutaRelativaSegura has passed.
                if (!escritura.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Ruta fuera de la carpeta: " + rel);

                Directory.CreateDirectory(Path.GetDirectoryName(escritura));

                byte[] contenido;
                using (Stream origen = asm.GetManifestResourceStream(kv.Key))
                using (var mem = new MemoryStream())
                {
                    // The whole resource is buffered so that the bytes written and the bytes
                    // hashed are the same.
                    origen.CopyTo(mem);
                    contenido = mem.ToArray();
                }

                // CreateNew throws if the file already exists. Two resource names that differ only
                // in '\\' versus '/' map to the same relative path, so they fail here instead of
                // overwriting each other.
                using (var salida = new FileStream(escritura, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    salida.Write(contenido, 0, contenido.Length);
                // Verificar por integridad (hash del contenido).
                if (!Hash(File.ReadAllBytes(escritura)).Equals(Hash(contenido), StringComparison.Ordinal))
                    throw new IOException("El archivo extraído no coincide con el original: " + rel);
            }
            return destino;
        }

        public static string Hash(byte[] datos)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "");
        }

        /// <summary>
        /// Borra carpetas de edición que tengan más de maxEdad. La carpeta toma el
        /// nombre de la edición ("Escaneo-..." / "Completo-...");
        /// AMBAS se limpian.
        /// </summary>
        public static int LimpiarViejas(string baseDir, TimeSpan maxEdad)
        {
            int borradas = 0;
            if (!Directory.Exists(baseDir)) return 0;
            foreach (string dir in Directory.GetDirectories(baseDir))
            {
                string nombre = Path.GetFileName(dir);
                if (!nombre.StartsWith("Escaneo-", StringComparison.Ordinal) &&
                    !nombre.StartsWith("Completo-", StringComparison.Ordinal)) continue;
                try
                {
                    var info = new DirectoryInfo(dir);
                    // Age is taken from the creation time, and younger folders are kept.
                    if (DateTime.Now - info.CreationTime < maxEdad) continue;
                    BorrarSeguro(info);
                    borradas++;
                }
                catch { /* en uso: se limpiará en el próximo arranque */ }
            }
            return borradas;
        }

        /// Borra un árbol de carpetas recorriendo las subcarpetas y
        /// quitando los atributos de solo lectura de los archivos. No sigue reparse points.
        public static void BorrarSeguro(DirectoryInfo dir)
        {
            // A reparse point is removed as a link without being entered, so the contents of its
            // target are left alone.
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                dir.Delete(false);
                return;
            }
            foreach (FileSystemInfo entrada in dir.GetFileSystemInfos())
            {
                if (entrada is DirectoryInfo subdir) BorrarSeguro(subdir);
                else { entrada.Attributes = FileAttributes.Normal; entrada.Delete(); }
            }
            dir.Delete(false);
        }
    }
}
