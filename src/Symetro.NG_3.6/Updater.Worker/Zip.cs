/*
 * Extracts each entry of a DotNetZip archive into a target directory. Entries whose resolved path
 * would fall outside that directory are skipped. The overwrite flag chooses silent overwriting of
 * existing files.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace SYMETRO.Updater.Worker
{
    class Zip
    {
        public void Unzip(string zipFile, string targetDirectory, bool overwrite)
        {
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                foreach (ZipEntry e in zip)
                {
                    if (!IsInsideDirectory(targetDirectory, e.FileName))
                        continue;

                    if (overwrite)
                        e.Extract(targetDirectory, ExtractExistingFileAction.OverwriteSilently);
                    else
                        e.Extract(targetDirectory);
                }
            }
        }

        /// <summary>
        /// For example, base "C:\app" becomes "C:\app\", and entry "../x.dll" resolves to
        /// "C:\x.dll", which lacks that prefix, so the entry is rejected. The added trailing
        /// separator stops "C:\app2\..." from matching "C:\app". An empty base is treated as the
        /// current directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string entryName)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string entryFull = Path.GetFullPath(Path.Combine(baseFull, entryName.Replace('/', Path.DirectorySeparatorChar)));
            return entryFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
