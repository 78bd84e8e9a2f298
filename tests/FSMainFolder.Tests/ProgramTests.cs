/*
 * Checks the FSMainFolder program end to end by starting it through dotnet and splitting its
 * console output into lines. The tests then check the folders it leaves on disk, the groups found
 * in the domain database through ldbsearch, and the permission commands recorded in a SetACL log.
 * All paths are derived from the test assembly's output directory. Each test uses new temporary
 * folders and random team names, so groups left behind in the domain by earlier runs do not
 * collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FSMainFolder.Tests
{
    //Runs the built program as its users do, from the repository's root, against the domain controller that stubs/samba-dc.sh starts
    public class ProgramTests
    {
        /// <summary>
        /// Going up three levels from bin/&lt;configuration&gt;/&lt;framework&gt;/ reaches the test
        /// project folder.
        /// </summary>
        private static readonly string TestProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        private static readonly string Root = Path.GetFullPath(Path.Combine(TestProject, "../.."));
        /// <summary>
        /// The same relative output path, placed under the root's src folder.
        /// </summary>
        private static readonly string ProgramFolder = Path.Combine(Root, "src", Path.GetRelativePath(TestProject, AppContext.BaseDirectory));

        [Fact]
        public void WrongNumberOfArgumentsPrintsUsage()
        {
            // Two arguments are too few, so the program only prints its usage.
            string[] lines = RunProgram(ProgramFolder, "D:\\CorporateData", "Sales");

            Assert.Equal(2, lines.Length);
            Assert.StartsWith("Usage:   FSMainFolder.exe PARENTFOLDER MAINFOLDERNAME", lines[0]);
            Assert.StartsWith("Example: FSMainFolder.exe", lines[1]);
        }

        [Fact]
        public void ExistingFolderIsLeftAlone()
        {
            string parent = NewFolder();
            string folder = Directory.CreateDirectory(Path.Combine(parent, "Sales")).FullName;

            Assert.Equal(new[] { $"Folder \"{folder}\" already exists" }, RunProgram(ProgramFolder, parent, "Sales", "Sales Team", "JDOE", "TRUE", "TRUE", "TRUE"));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void CreatesFolderGroupsAndRootPermissions()
        {
            string parent = NewFolder();
            string name = NewName();
            string folder = Path.Combine(parent, name);
            string group = GroupName(name);

            // The flags are spelled TRUE, "yes" and " True "; the expected output below shows both
            // groups and the permissions being set.
            string[] lines = RunProgram(ProgramFolder, parent, name, "Sales Team", "JDOE", "TRUE", "yes", " True ");

            Assert.Equal(new[] { $"Successfully created group \"{group}_C\"", $"Successfully created group \"{group}_R\"", $"Folder \"{folder}\" created successfully", "Successfully set permissions" }, lines);
            Assert.StartsWith("[.ShellClassInfo]", File.ReadAllText(Path.Combine(folder, "desktop.ini")));
            Assert.True(new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReadOnly));
            foreach (string suffix in new[] { "_C", "_R" })
            {
                string entry = Account(group + suffix);
                Assert.Contains($"dn: CN={group}{suffix},OU=FileServerGroups,DC=example,DC=test", entry);
                Assert.Contains($"description: {Environment.MachineName} \"{folder}\" - Sales Team", entry);
                Assert.Contains("managedBy: CN=JDOE,CN=Users,DC=example,DC=test", entry);
            }
            // The exact SetACL commands expected for a root folder, in order.
            Assert.Equal(new[] { "setprot dacl:p_nc;sacl:p_nc", "ace n:S-1-5-32-544;p:full", "ace n:S-1-5-18;p:full", "ace n:S-1-1-0;p:delete;m:deny;i:np", $"ace n:{Sid(group + "_C")};p:change", $"ace n:{Sid(group + "_R")};p:read_ex" }, SetACLLog(folder));
        }

        [Fact]
        public void TakenGroupNameGetsTiebreakerAndNonRootFolderOnlyDenyDelete()
        {
            string name = NewName();
            string group = GroupName(name) + "_R001";
            // The first run, in a different parent, takes the _R group name, so the second run
            // must fall back to a three-digit suffix.
            RunProgram(ProgramFolder, NewFolder(), name, "Sales Team", "JDOE", "FALSE", "FALSE", "TRUE");
            string parent = NewFolder();

            string[] lines = RunProgram(ProgramFolder, parent, name, "Sales Team", "JDOE", "FALSE", "FALSE", "TRUE");

            Assert.Equal($"Successfully created group \"{group}\"", lines[0]);
            Assert.Equal(new[] { "ace n:S-1-1-0;p:delete;m:deny;i:np", $"ace n:{Sid(group)};p:read_ex" }, SetACLLog(Path.Combine(parent, name)));
        }

        [Fact]
        public void TakenGroupNameWithoutTiebreakerCreatesNoFolder()
        {
            // With no tiebreaker digits, a taken name cannot be replaced. The second run reports
            // the existing group and creates no folder.
            string program = ProgramWithSetting("TiebreakerLength", "0");
            string name = NewName();
            RunProgram(program, NewFolder(), name, "Sales Team", "JDOE", "FALSE", "TRUE", "FALSE");
            string parent = NewFolder();

            string[] lines = RunProgram(program, parent, name, "Sales Team", "JDOE", "FALSE", "TRUE", "FALSE");

            Assert.Equal(new[] { $"Group \"{GroupName(name)}_C\" already exists" }, lines);
            Assert.Empty(Directory.GetFileSystemEntries(parent));
        }

        [Fact]
        public void UnknownOwnerCreatesNoFolder()
        {
            string parent = NewFolder();

            string[] lines = RunProgram(ProgramFolder, parent, NewName(), "Sales Team", "NOSUCHUSER", "FALSE", "TRUE", "FALSE");

            Assert.StartsWith("Unable to create group", Assert.Single(lines));
            Assert.Empty(Directory.GetFileSystemEntries(parent));
        }

        [Fact]
        public void MissingSetACLFailsPermissions()
        {
            string parent = NewFolder();

            // A nonexistent SetACL path lets the folder be created but makes the permission step
            // fail.
            string[] lines = RunProgram(ProgramWithSetting("SetACLPath", "missing"), parent, "Sales", "Sales Team", "JDOE", "FALSE", "FALSE", "FALSE");

            Assert.Equal(new[] { $"Folder \"{Path.Combine(parent, "Sales")}\" created successfully", "Failed to set permissions" }, lines);
        }

        private static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("fsmainfolder-test-").FullName;
        }

        private static string NewName()
        {
            // Eight random hex characters, e.g. "Team 1a2b3c4d".
            return "Team " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static string GroupName(string folderName)
        {
            // For example, "Team 1a2b3c4d" becomes "FS_TEAM1A2B3C4D".
            return "FS_" + folderName.Replace(" ", "").ToUpper();
        }

        //A copy of the built program whose config file has one setting changed
        private static string ProgramWithSetting(string key, string value)
        {
            string folder = NewFolder();
            foreach (string file in Directory.GetFiles(ProgramFolder, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(ProgramFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = Path.Combine(folder, "FSMainFolder.dll.config");
            // Rewrites only the value attribute of the matching key, leaving the rest of the
            // config file intact.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), $"key=\"{key}\" value=\"[^\"]*\"", $"key=\"{key}\" value=\"{value}\""));
            return folder;
        }

        private static string[] RunProgram(string programFolder, params string[] args)
        {
            // Empty lines are dropped, so trailing newlines do not add empty entries.
            return Run("dotnet", new[] { Path.Combine(programFolder, "FSMainFolder.dll") }.Concat(args).ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        //The group as the domain controller holds it, long lines unfolded
        private static string Account(string name)
        {
            // In LDIF, a continuation line starts with a single space; removing newline plus space
            // joins it back onto the line above.
            return Run("ldbsearch", "-H", Path.Combine(Path.GetTempPath(), "fsmainfolder-dc", "private", "sam.ldb"), $"(sAMAccountName={name})", "description", "managedBy", "objectSid").Replace("\n ", "");
        }

        private static string Sid(string name)
        {
            // Returns an empty string if the entry has no objectSid.
            return Regex.Match(Account(name), "objectSid: (S-1-[0-9-]+)").Groups[1].Value;
        }

        private static string[] SetACLLog(string folder)
        {
            // Log lines are the folder path, a tab, then the command. Matching on the tab keeps
            // folders that share a path prefix apart.
            return File.ReadAllLines(Path.Combine(Root, "stubs", "SetACL.log")).Where(line => line.StartsWith(folder + "\t")).Select(line => line.Substring(folder.Length + 1)).ToArray();
        }

        private static string Run(string fileName, params string[] args)
        {
            // Running from the root lets the program resolve relative paths such as the stubs
            // folder.
            ProcessStartInfo start = new ProcessStartInfo(fileName, args) { WorkingDirectory = Root, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Output is read fully before waiting for exit, so a full output pipe cannot block
                // the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
