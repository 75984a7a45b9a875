/*
 * Runs the built patch executable under mono as a separate process and checks its console output,
 * exit code and the files it leaves in the target folders. Each run copies the build output into a
 * new temporary folder, adds a small payload (a.txt and sub/b.txt) beside it, and passes one or
 * more -source target folders. The stubs folder is the default working directory, and a fresh
 * empty folder is used when the application start is meant to fail.
 */
using System.Diagnostics;
using System.IO;
using System;
using Xunit;

namespace VELLAVAN.CyberServices.Update.Patch.Tests
{
    public class PatchTests
    {
        private const string patchName = "VELLAVAN.CyberServices.Update.Patch.exe";
        /// <summary>
        /// Climbs four levels from the test's output folder to reach the patch project's Debug
        /// net48 build.
        /// </summary>
        private static readonly string buildFolder = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "../../../../src/bin/Debug/net48" ) );
        private static readonly string stubsFolder = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "../../../../stubs" ) );

        [Fact]
        public void CopiesEveryFileIntoTheTargetAndOverwrites()
        {
            string applicationFolder = MakeFolder();
            File.WriteAllText( Path.Combine( applicationFolder, "a.txt" ), "old" );

            // The target starts with a.txt holding "old", so reading "new" afterwards shows the
            // file was overwritten.
            string output = RunPatch( 0, "-source", applicationFolder );

            Assert.Contains( "Copying... b.txt", output );
            Assert.Equal( "new", File.ReadAllText( Path.Combine( applicationFolder, "a.txt" ) ) );
            Assert.Equal( "sub", File.ReadAllText( Path.Combine( applicationFolder, "sub", "b.txt" ) ) );
        }

        [Fact]
        public void HandsItsOwnExeToXcopy()
        {
            string applicationFolder = MakeFolder();

            RunPatch( 0, "-source", applicationFolder );

            // The patch copies its own executable into the target along with the payload, byte for
            // byte.
            Assert.Equal( File.ReadAllBytes( Path.Combine( buildFolder, patchName ) ), File.ReadAllBytes( Path.Combine( applicationFolder, patchName ) ) );
        }

        [Fact]
        public void StartsTheApplicationInTheTarget()
        {
            string applicationFolder = MakeFolder();

            string output = RunPatch( 0, "-source", applicationFolder );

            Assert.Contains( "VELLAVAN.CyberServices.Update.App.exe -autorun -autoupdate in " + applicationFolder, output );
            // An empty working folder in place of the stubs folder makes the start fail and the
            // run exit with 1.
            Assert.Contains( "Failed to start VELLAVAN.CyberServices.Update.App.exe", RunPatchIn( MakeFolder(), 1, "-source", applicationFolder ) );
        }

        [Fact]
        public void RunsAPassForEachSourceAndSkipsWhatCannotBeCopied()
        {
            string firstFolder = MakeFolder();
            string secondFolder = MakeFolder();
            Directory.CreateDirectory( Path.Combine( secondFolder, "sub" ) );
            // A plain file named "sub" blocks the sub folder in the first target, so b.txt fails
            // there while a.txt is still copied.
            File.WriteAllText( Path.Combine( firstFolder, "sub" ), "not a folder" );

            // The trailing -source has no value; the run exits with 1, yet both earlier targets
            // are handled.
            string output = RunPatch( 1, "-source", firstFolder, "-source", secondFolder, "-source" );

            Assert.True( File.Exists( Path.Combine( firstFolder, "a.txt" ) ) );
            Assert.Contains( "Failed to copy b.txt", output );
            Assert.True( File.Exists( Path.Combine( secondFolder, "sub", "b.txt" ) ) );
            // Split returns one more piece than there are matches, so three pieces mean two start
            // lines, one per valid source.
            Assert.Equal( 2, output.Split( "-autorun -autoupdate" ).Length - 1 );
        }

        private static string MakeFolder()
        {
            // A random name gives each call its own folder.
            string folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            Directory.CreateDirectory( folder );
            return folder;
        }

        private static string RunPatch( int expectedExitCode, params string[] arguments )
        {
            return RunPatchIn( stubsFolder, expectedExitCode, arguments );
        }

        private static string RunPatchIn( string workingFolder, int expectedExitCode, params string[] arguments )
        {
            string patchFolder = MakeFolder();
            foreach( string file in Directory.GetFiles( buildFolder ) )
            {
                File.Copy( file, Path.Combine( patchFolder, Path.GetFileName( file ) ) );
            }
            // The payload sits beside the copied build files, so it is copied to the target
            // together with them.
            Directory.CreateDirectory( Path.Combine( patchFolder, "sub" ) );
            File.WriteAllText( Path.Combine( patchFolder, "a.txt" ), "new" );
            File.WriteAllText( Path.Combine( patchFolder, "sub", "b.txt" ), "sub" );
            Directory.CreateDirectory( Path.Combine( stubsFolder, "C:", "Windows", "System32" ) );

            ProcessStartInfo info = new ProcessStartInfo( "mono" )
            {
                WorkingDirectory = workingFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.ArgumentList.Add( Path.Combine( patchFolder, patchName ) );
            foreach( string argument in arguments )
            {
                info.ArgumentList.Add( argument );
            }
            using( Process process = Process.Start( info ) )
            {
                // Standard output comes first in the returned text, then standard error, both read
                // to the end before waiting for exit.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal( expectedExitCode, process.ExitCode );
                return output;
            }
        }
    }
}
