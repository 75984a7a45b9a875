/*
 * Copies every file under the running program's base directory into the folder named after
 * "-source", then starts the update application from that folder with elevation requested. Main
 * only scans the arguments, and each "-source" value found sets the shared sourcePath field and
 * runs the whole copy-and-launch pass. ScanDirectory gathers all files before any copying begins.
 * The patch executable itself is handed to a separate xcopy process instead of being copied
 * in-process, and any failure sets exit code 1 without stopping the run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System;

namespace VELLAVAN.CyberServices.Update.Patch
{
    class Program
    {
        /// <summary>
        /// Copy destination and launch directory for UpdateSelf, set from the command line; it
        /// stays null until a "-source" value is seen.
        /// </summary>
        private static string sourcePath;

        static void Main( string[] args )
        {
            CheckUpdateFlag();
        }

        private static void CheckUpdateFlag()
        {
            // Reads the process command line directly, so Main's args parameter is not used.
            var arguments = Environment.GetCommandLineArgs();

            for( int i = 0; i < arguments.Length; i++ )
            {
                // The bounds check ignores a trailing "-source" with no value; if "-source"
                // appears twice, the full update runs once for each value.
                if( arguments[i] == "-source" && i + 1 < arguments.Length )
                {
                    sourcePath = arguments[i + 1];
                    UpdateSelf();
                }
            }
        }

        private static void UpdateSelf()
        {
            List<FileInfo> myFileList = ScanDirectory( new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory ) );

            foreach( FileInfo fileInfo in myFileList )
            {
                // A file that fails to copy is reported and skipped, and the remaining files are still
                // copied before the main application is started.
                try
                {
                    Console.WriteLine( string.Format( "Copying... {0}", fileInfo.Name ) );
                    string relativePath = fileInfo.FullName.Replace( AppDomain.CurrentDomain.BaseDirectory, "" );

                    // The patch's own executable is copied by an elevated xcopy run, with /y
                    // suppressing the overwrite prompt, and is then skipped by the in-process copy
                    // below.
                    if( fileInfo.Name == "VELLAVAN.CyberServices.Update.Patch.exe" )
                    {
                        ProcessStartInfo info = new ProcessStartInfo()
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = @"C:\Windows\System32",
                            Arguments = string.Format( "{0} \"{1}\" \"{2}\"", "/y", fileInfo.FullName, sourcePath ),
                            FileName = "xcopy.exe",
                            Verb = "runas"
                        };
                        // The xcopy process is not waited on, so it may still be running when the
                        // update application starts.
                        Process.Start( info );
                        continue;
                    }

                    // BaseDirectory ends with a separator, so relativePath has no leading one (e.g.
                    // "sub\a.dll") and Path.Combine appends it to the target; if the prefix were
                    // not stripped, Combine would return the absolute source path unchanged.
                    Directory.CreateDirectory( Path.GetDirectoryName( Path.Combine( sourcePath, relativePath ) ) );
                    fileInfo.CopyTo( Path.Combine( sourcePath, relativePath ), true );
                }
                catch( Exception exception )
                {
                    Console.Error.WriteLine( string.Format( "Failed to copy {0}: {1}", fileInfo.Name, exception.Message ) );
                    Environment.ExitCode = 1;
                }
            }

            RunUpdateApplication( sourcePath );
        }

        private static void RunUpdateApplication( string updatePath )
        {
            try
            {
                // Verb "runas" requests elevation, and the update application is started inside
                // the target folder with "-autorun -autoupdate".
                ProcessStartInfo info = new ProcessStartInfo( "VELLAVAN.CyberServices.Update.App.exe" )
                {
                    WorkingDirectory = updatePath,
                    Arguments = "-autorun -autoupdate",
                    FileName = "VELLAVAN.CyberServices.Update.App.exe",
                    Verb = "runas",
                };
                Process.Start( info );
            }
            catch( Exception exception )
            {
                Console.Error.WriteLine( string.Format( "Failed to start VELLAVAN.CyberServices.Update.App.exe: {0}", exception.Message ) );
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Depth-first order: a directory's own files come before any file in its subdirectories.
        /// </summary>
        private static List<FileInfo> ScanDirectory( DirectoryInfo directoryInfo )
        {
            List<FileInfo> fileList = new List<FileInfo>();
            fileList.AddRange( ScanFile( directoryInfo ) );
            foreach( var dir in directoryInfo.GetDirectories() )
            {
                fileList.AddRange( ScanDirectory( dir ) );
            }

            return fileList;
        }

        /// <summary>
        /// Lists only the files directly in this directory; ScanDirectory handles the
        /// subdirectories.
        /// </summary>
        private static List<FileInfo> ScanFile( DirectoryInfo directoryInfo )
        {
            List<FileInfo> fileInfos = new List<FileInfo>();
            foreach( var file in directoryInfo.GetFiles() )
            {
                fileInfos.Add( file );
            }
            return fileInfos;
        }
    }
}
