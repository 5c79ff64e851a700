/*
 * Replaces an application's executable with a staged copy, unpacks an update archive over the
 * executable's folder, and then restarts the application with elevation. Main receives three
 * arguments (the update archive path, the staged executable path and the executable's file name)
 * and keeps them in static fields. The target folder is the worker's own startup folder. The order
 * matters: the executable is replaced first, then the archive is unpacked, then the process is
 * started. If the replacement fails, the process exits before unpacking or restarting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SYMETRO.Updater.Worker
{
    class Program
    {
        private static string _updateFilesTempPath;
        private static string _executableFileTempPath;
        private static string _executableFileName;

        /// <summary>
        /// Any argument count other than three ends the worker without touching any files.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
                return;

            if (args.Length != 3)
                return;

            _updateFilesTempPath = args[0];
            _executableFileTempPath = args[1];
            _executableFileName = args[2];

            MessageBox.Show(_updateFilesTempPath);
            MessageBox.Show(_executableFileTempPath);
            MessageBox.Show(_executableFileName);

            // Path where executable and all packed files located
            string updatePacketFolderPath = Application.StartupPath;

            // Path to executable
            string executableFilePath = Path.Combine(updatePacketFolderPath, _executableFileName);
            MessageBox.Show(executableFilePath);

            // Move updated executable to update packet folder
            MessageBox.Show("Replace \"" + executableFilePath + "\" with \"" + _executableFileTempPath + "\"");
            ReplaceExecutable(_executableFileTempPath, executableFilePath);

            // Unpack all packed files to the update packet folder
            UnzipPack(_updateFilesTempPath, updatePacketFolderPath);

            // Restart new version
            ProcessStartInfo procStartInfo = new ProcessStartInfo
            {
                Verb = "runas",
                UseShellExecute = true,
                FileName = executableFilePath
            };

            Process.Start(procStartInfo);

            MessageBox.Show("Worker done");
        }

        /// <summary>
        /// Two passes, each after a pause. The first pass resets attributes such as read-only so
        /// the delete can succeed, and it ignores any failure. The second pass, after a longer
        /// wait, deletes again if the file still exists and then moves the staged file into place.
        /// </summary>
        private static void ReplaceExecutable(string sourceFile, string targetFile)
        {
            Thread.Sleep(2000);
            try
            {
                if (File.Exists(targetFile))
                {
                    File.SetAttributes(targetFile, FileAttributes.Normal);
                    File.Delete(targetFile);
                }
            }
            catch (Exception)
            {
            }

            Thread.Sleep(3000);
            try
            {
                if (File.Exists(targetFile))
                    File.Delete(targetFile);
                File.Move(sourceFile, targetFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Exit code 1 ends the worker here, so UnzipPack and the restart are skipped.
                Environment.Exit(1);
            }
        }

        private static void UnzipPack(string unpackFile, string targetDirectory)
        {
            Zip zipUnPacker = new Zip();
            zipUnPacker.Unzip(unpackFile, targetDirectory, true);
        }
    }
}
