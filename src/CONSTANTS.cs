/*
 * Holds the shared folder names, file extensions and server addresses that the updater joins into
 * every download URL and local path. URL and INSTALLURL come from the application config, with
 * built-in fallbacks. Most of the other values are settable defaults. Static initializers run in
 * textual order, so a value built from others has to be declared after them.
 */
using System.Configuration;
using System.IO;
using System.Reflection;

namespace BravaLin
{
    public static class CONSTANTS
    {
        /// <summary>
        /// Folder of the entry assembly, with no trailing separator, so callers always add "/" or
        /// "\\" before a name.
        /// </summary>
        public static string WORKINGDIR { get; set; } = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        public static string APPLICATIONBACKUP { get; set; } = "ApplicationBackup";

        public static string EXEPATH { get; } = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Unlike WORKINGDIR, this ends with a separator, so a file name can be appended directly,
        /// e.g. EXEDIR + "BravaLin.exe".
        /// </summary>
        public static string EXEDIR { get; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

        /// <summary>
        /// A URL key in the config wins; the fallback is used only when the key is missing.
        /// </summary>
        public static string URL { get; set; } = ConfigurationManager.AppSettings["URL"] ?? "https://downloads.example/software/posfront";
        public static string INSTALLURL { get; set; } = ConfigurationManager.AppSettings["INSTALLURL"] ?? "https://downloads.example/software/installer";

        public static string USER { get; set; } = "anonymous";
        public static string PASSWORD { get; set; } = "";

        public static string COMPRESSION { get; set; } = "zip";
        public static string EXECUTABLE { get; set; } = "exe";
        public static string TEXT { get; set; } = "txt";

        public static string TEMPFOLDER { get; set; } = "tmp";

        public static string GALSAVEL { get; set; } = "GalsaVel";
        public static string LIB { get; set; } = "lib";
        public static string LIB_VERSIONS { get; } = "lib_versions";
        public static string SETTINGS { get; } = "settings";
        public static string DLL { get; } = "dll";

        /// <summary>
        /// Evaluates to "GalsaVel.exe" only because GALSAVEL and EXECUTABLE are initialized first.
        /// Moved above them, it would read both as null and become ".".
        /// </summary>
        public static string POSONEEXE { get; set; } = GALSAVEL + "." + EXECUTABLE;
    }
}
