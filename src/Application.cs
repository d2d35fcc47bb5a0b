/*
 * Loads SQLite's native library for this plug-in from a folder next to the plug-in's own assembly.
 * AutoCAD calls Initialize once when the assembly loads. It registers ResolveSqliteNative for the
 * SQLite provider assembly, so that assembly's native imports go through this resolver first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;

// Import handlers for Survey attributes.

[assembly: ExtensionApplication(typeof(MDT_Survey_Import.Application))]

namespace MDT_Survey_Import
{
    public class Application : IExtensionApplication
    {
        public void Initialize()
        {
            NativeLibrary.SetDllImportResolver(
                typeof(SQLitePCL.SQLite3Provider_e_sqlite3).Assembly,
                ResolveSqliteNative);
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Handles only the e_sqlite3 library and loads it from runtimes/win-x64/native under the
        /// directory of the plug-in's assembly. Every other case returns IntPtr.Zero, which lets
        /// the runtime fall back to its default search. Those cases are other library names, an
        /// assembly location with no directory, and a file that fails to load.
        /// </summary>
        private static IntPtr ResolveSqliteNative(
            string name, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (name != "e_sqlite3")
                return IntPtr.Zero;

            string? dir = Path.GetDirectoryName(typeof(Application).Assembly.Location);
            if (string.IsNullOrEmpty(dir))
                return IntPtr.Zero;

            string candidate = Path.Combine(
                dir, "runtimes", "win-x64", "native", "e_sqlite3.dll");

            return NativeLibrary.TryLoad(candidate, out IntPtr handle)
                ? handle
                : IntPtr.Zero;
        }
    }
}
