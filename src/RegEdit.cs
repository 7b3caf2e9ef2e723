/*
 * Adds a directory to the machine-wide Path variable unless it is already listed. The current
 * value is split on ';', the entry is appended, and the list is joined back and written.
 */
using System;
using System.Collections.Generic;

namespace BravaLin
{
    class RegEdit
    {
        /// <summary>
        /// Membership is an exact, case-sensitive string match: "C:\App\lib" and "c:\app\lib\"
        /// count as different entries. If reading or writing fails, for example without rights to
        /// change machine variables, Path is left as it was.
        /// </summary>
        public static void TryAddToPath(string pathToAdd)
        {
            try
            {
                List<string> paths = GetRegisteredPathVariables();
                if (!paths.Contains(pathToAdd))
                {
                    paths.Add(pathToAdd);
                    SavePathsToReg(paths);
                }
            } catch (Exception e)
            {
                // Don't update path
            }
        }

        private static void SavePathsToReg(List<string> paths)
        {
            String pathString = GetPathString(paths);
            Environment.SetEnvironmentVariable("Path", pathString, EnvironmentVariableTarget.Machine);
        }

        private static List<string> GetRegisteredPathVariables()
        {
            List<string> paths = new List<string>();
            // Empty entries from ";;" or a trailing ';' are kept and written back unchanged.
            var strs = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine).Split(';');
            for (int i = 0; i < strs.Length; i++)
            {
                paths.Add(strs[i]);
            }
            return paths;
        }

        /// <summary>
        /// Joins with ';', e.g. ["A", "B"] gives "A;B". An empty list gives "".
        /// </summary>
        private static String GetPathString(List<string> paths)
        {
            if (paths.Count <= 0) return "";
            String result = paths[0];
            for (int i = 1; i < paths.Count; i++)
            {
                result += ";" + paths[i];
            }
            return result;
        }
    }
}
