/*
 * Registers a bundled SetACL.dll with regsvr32 and runs external programs without a window,
 * judging success by exit codes. registerSetACL picks the 32- or 64-bit copy using
 * GetOSArchitecture and passes its path to RegisterDll. RunCommand is the general launcher: it
 * returns the child's exit code, or -1 if the program cannot be run.
 */
using System;
using System.Diagnostics;

namespace FSMainFolder
{
    class Helpers
    {
        /// <summary>
        /// Any exception becomes false, so callers can carry on when registration fails.
        /// </summary>
        public static bool registerSetACL()
        {
            try
            {
                var location = "";
                // The two DLL copies live in "64 bit" and "32 bit" folders under the application's
                // base directory.
                if (GetOSArchitecture() == 64)
                {
                    location = AppDomain.CurrentDomain.BaseDirectory + @"64 bit\SetACL.dll";
                }
                else
                {
                    location = AppDomain.CurrentDomain.BaseDirectory + @"32 bit\SetACL.dll";
                }
                return RegisterDll(location);
            }
            catch
            {
                return false;
            }
        }

        public static bool RegisterDll(string filePath)
        {

            try
            {

                // The quotes keep a path with spaces as one argument, and /s runs regsvr32
                // silently, so only exit code 0 shows success.
                string commandText =
                "/s \"" + filePath + "\"";

                Process process =
                            new Process();
                process.StartInfo.FileName =
                            "regsvr32.exe";
                process.StartInfo.Arguments =
                            commandText;

                process.StartInfo.UseShellExecute =
                    false;
                process.StartInfo.CreateNoWindow =
                    true;
                process.StartInfo.RedirectStandardOutput =
                    true;
                process.Start();

                process.WaitForExit();
                bool registered = process.ExitCode == 0;
                process.Close();

                return registered;
            }
            catch
            {
                return false;
            }
        }

        public static int RunCommand(string FileName, string Arguments)
        {
            try
            {
                int exitCode = 0;

                Process process =
                              new Process();
                process.StartInfo.FileName =
                              FileName;
                process.StartInfo.Arguments =
                            Arguments;
                process.StartInfo.UseShellExecute =
                    false;
                process.StartInfo.CreateNoWindow =
                    true;
                process.StartInfo.RedirectStandardOutput =
                    true;
                process.Start();

                // Reading all standard output before WaitForExit stops the child from blocking on
                // a full pipe; the text is thrown away.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;

                process.Close();

                return exitCode;
            }
            catch (Exception)
            {
                // -1 stands for a start or wait failure, such as an executable that cannot be
                // found.
                return -1;
            }
        }

        /// <summary>
        /// Compares the first three characters of PROCESSOR_ARCHITECTURE with "x86", ignoring case:
        /// "x86" or a missing value gives 32, while "AMD64" gives 64.
        /// </summary>
        public static int GetOSArchitecture()
        {
            string pa =
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            return ((String.IsNullOrEmpty(pa) || String.Compare(pa, 0, "x86", 0, 3, true) == 0) ? 32 : 64);
        }

    }
}
