/*
 * Creates a shared folder from seven command-line arguments and can also create a change group and
 * a read-and-execute group for it. Domain credentials, the OU, group naming parts and the SetACL
 * location come from configuration. Each group that is newly created adds an ACE for its SID. The
 * folder is created, given a desktop.ini icon and passed to SetACL.exe only when no group step
 * failed. Results are reported on the console only.
 */
using ITtelligence;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace FSMainFolder
{
    class Program
    {

        static void Main(string[] args)
        {
            // Any argument count other than seven only prints the usage text.
            if (args.Length == 7)
            {
                // The registration result is not checked, so the run continues either way.
                Helpers.registerSetACL();

                ITtelligence.Models.DomainInfo domain = new ITtelligence.Models.DomainInfo();
                domain.DN = (string)ITtelligence.Config.GetValue("DN", "", ITtelligence.Config.ConfigValueType.String, "");
                domain.FQDN = (string)ITtelligence.Config.GetValue("FQDN", "", ITtelligence.Config.ConfigValueType.String, "");
                domain.NetBIOS = (string)ITtelligence.Config.GetValue("NetBIOS", "", ITtelligence.Config.ConfigValueType.String, "");
                domain.UserName = (string)ITtelligence.Config.GetValue("UserName", "", ITtelligence.Config.ConfigValueType.String, "");
                domain.Password = (string)ITtelligence.Config.GetValue("Password", "", ITtelligence.Config.ConfigValueType.String, "CONFIG_ENCRYPTION_KEY_PLACEHOLDER");
                string groupOUPath = (string)ITtelligence.Config.GetValue("GroupOUPath", "", ITtelligence.Config.ConfigValueType.String, "");
                string setACLPath = (string)ITtelligence.Config.GetValue("SetACLPath", "", ITtelligence.Config.ConfigValueType.String, "");
                string groupPrefix = (string)ITtelligence.Config.GetValue("GroupPrefix", "", ITtelligence.Config.ConfigValueType.String, "");
                string groupChangeSuffix = (string)ITtelligence.Config.GetValue("GroupChangeSuffix", "", ITtelligence.Config.ConfigValueType.String, "");
                string groupReadExSuffix = (string)ITtelligence.Config.GetValue("GroupReadExSuffix", "", ITtelligence.Config.ConfigValueType.String, "");
                // TiebreakerLength defaults to 3 when it is not configured.
                int tieBreakerLength = (int)ITtelligence.Config.GetValue("TiebreakerLength", 3, ITtelligence.Config.ConfigValueType.Integer, "");

                string parentFolder = args[0];
                string folderName = args[1];
                string folderDescription = args[2];
                string folderOwner = args[3];
                string rootOwners = args[4];
                string createChangeGroup = args[5];
                string createExecuteGroup = args[6];

                string changeGroupSid = "";
                string executeGroupSid = "";

                // The path uses the name as given, before the cleaning below, so the folder on
                // disk keeps spaces and punctuation that the group names lose.
                string folderLocation = Path.Combine(parentFolder, folderName);

                // If the folder already exists, the run stops before any group is created.
                if (!Directory.Exists(folderLocation))
                {
                    bool errorOccurred = false;

                    string output = "";
                    string additionalPermissions = "";

                    // Keeps letters, digits, spaces and hyphens, then removes spaces and
                    // uppercases. For example, "R&D Team-2" becomes "RD Team-2", then "RDTeam-2",
                    // then "RDTEAM-2", and the group name is prefix + "RDTEAM-2" + suffix.
                    Regex rgx = new Regex("[^a-zA-Z0-9 -]");
                    folderName = rgx.Replace(folderName, "");
                    folderName = folderName.Replace(" ", "");
                    folderName = folderName.ToUpper();

                    // A flag is set only when it reads "true" or "yes" after trimming, in any
                    // letter case.
                    if (createChangeGroup.Trim().ToLower() == "true" || createChangeGroup.Trim().ToLower() == "yes")
                    {
                        //Change Group
                        string groupNameToCreate = $"{groupPrefix}{folderName}{groupChangeSuffix}";
                        string newGroup = "";

                        // The description joins the machine name, the quoted folder path and the
                        // folder description; the ref parameters return the final group name and
                        // its SID.
                        if (!ActiveDirectory.CreateActiveDirectoryGroupWithTieBreaker(domain, groupOUPath, groupNameToCreate, $"{Environment.MachineName} \"{folderLocation}\" - {folderDescription}", folderOwner, tieBreakerLength, ref output, ref newGroup, ref changeGroupSid))
                        {
                            Console.WriteLine($"Unable to create group \"{newGroup}\"");
                            errorOccurred = true;
                        }
                        else
                        {
                            // A group that already exists counts as an error, so the folder will
                            // not be created.
                            if (output.Contains("Group already exists"))
                            {
                                Console.WriteLine($"Group \"{newGroup}\" already exists");
                                errorOccurred = true;

                            }
                            else
                            {
                                Console.WriteLine($"Successfully created group \"{newGroup}\"");

                                // ACE arguments are joined with single spaces and added to the end
                                // of whichever SetACL command runs below.
                                additionalPermissions = (additionalPermissions != "") ? additionalPermissions + $" -ace \"n:{changeGroupSid};p:change\"" : $"-ace \"n:{changeGroupSid};p:change\"";
                            }
                        }
                    }

                    if (createExecuteGroup.Trim().ToLower() == "true" || createExecuteGroup.Trim().ToLower() == "yes")
                    {
                        //Execute / Read & Execute Group
                        string groupNameToCreate = $"{groupPrefix}{folderName}{groupReadExSuffix}";
                        string newGroup = "";

                        if (!ActiveDirectory.CreateActiveDirectoryGroupWithTieBreaker(domain, groupOUPath, groupNameToCreate, $"{Environment.MachineName} \"{folderLocation}\" - {folderDescription}", folderOwner, tieBreakerLength, ref output, ref newGroup, ref executeGroupSid))
                        {
                            Console.WriteLine($"Unable to create group \"{newGroup}\"");
                            errorOccurred = true;
                        }
                        else
                        {
                            if (output.Contains("Group already exists"))
                            {
                                Console.WriteLine($"Group \"{newGroup}\" already exists");
                                errorOccurred = true;

                            }
                            else
                            {
                                Console.WriteLine($"Successfully created group \"{newGroup}\"");

                                additionalPermissions = (additionalPermissions != "") ? additionalPermissions + $" -ace \"n:{executeGroupSid};p:read_ex\"" : $"-ace \"n:{executeGroupSid};p:read_ex\"";
                            }
                        }
                    }

                    // Any failed or already existing group skips folder creation and all
                    // permission changes.
                    if (!errorOccurred)
                    {
                        Directory.CreateDirectory(folderLocation);
                        Console.WriteLine($"Folder \"{folderLocation}\" created successfully");
                        // The icon is set before the permissions, and a failure while setting it
                        // is ignored.
                        SetCustomFolderIcon(folderLocation, "45");

                        // The root branch removes inheritance and grants full control to the
                        // Administrators (S-1-5-32-544) and SYSTEM (S-1-5-18) SIDs. It also adds a
                        // delete deny for Everyone (S-1-1-0) and the group ACEs. If setACLPath is
                        // empty, the program path is just "SetACL.exe".
                        if (rootOwners.Trim().ToLower() == "true" || rootOwners.Trim().ToLower() == "yes")
                        {
                            //Remove Inheritance
                            //Enable Administrators Full Control
                            //Enable SYSTEM Full Control
                            //Prevent Root from being deleted

                            if (Helpers.RunCommand(Path.Combine(setACLPath, "SetACL.exe"), $"-on \"{folderLocation}\" -ot file -actn setprot -op \"dacl:p_nc;sacl:p_nc\" -actn ace -ace \"n:S-1-5-32-544;p:full\" -ace \"n:S-1-5-18;p:full\" -ace \"n:S-1-1-0;p:delete;m:deny;i:np\" {additionalPermissions}") == 0)
                            {
                                // Success means SetACL.exe exited with 0; a start failure arrives
                                // as -1.
                                Console.WriteLine("Successfully set permissions");
                            }
                            else
                            {
                                Console.WriteLine("Failed to set permissions");
                            }
                        }
                        else
                        {
                            //Prevent Root from being deleted
                            if (Helpers.RunCommand(Path.Combine(setACLPath, "SetACL.exe"), $"-on \"{folderLocation}\" -ot file -actn ace -ace \"n:S-1-1-0;p:delete;m:deny;i:np\" {additionalPermissions}") == 0)
                            {
                                // This branch leaves inherited permissions in place and only adds
                                // the delete deny and any group ACEs.
                                Console.WriteLine("Successfully set permissions");
                            }
                            else
                            {
                                Console.WriteLine("Failed to set permissions");
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"Folder \"{folderLocation}\" already exists");
                }
            }
            else
            {
                Console.WriteLine("Usage:   FSMainFolder.exe PARENTFOLDER MAINFOLDERNAME MAINFOLDERDESCRIPTION MAINFOLDEROWNER ROOTFOLDER CHANGEGROUP EXECUTEGROUP");
                Console.WriteLine("Example: FSMainFolder.exe \"D:\\CorporateData\" Sales \"This folder is assigned to the Sales Team\" JDOE TRUE TRUE TRUE");
            }
        }

        /// <summary>
        /// Writes a desktop.ini that points the folder icon at a shell32.dll index and marks that
        /// file hidden and system. It then makes the folder read-only, which Explorer requires
        /// before it reads desktop.ini. Every error is swallowed.
        /// </summary>
        private static void SetCustomFolderIcon(string folderPath, string iconIndex)
        {
            try
            {
                string desktopIni = Path.Combine(folderPath, "desktop.ini");
                // Append mode adds a new section to an existing desktop.ini instead of replacing
                // it.
                using (StreamWriter sw = new StreamWriter(desktopIni, true))
                {
                    sw.WriteLine("[.ShellClassInfo]");
                    sw.WriteLine($"IconResource=C:\\Windows\\System32\\shell32.dll,{iconIndex}");
                }

                File.SetAttributes(desktopIni, File.GetAttributes(desktopIni) | FileAttributes.Hidden | FileAttributes.System);
                // SetAttributes replaces all of the folder's attributes with ReadOnly alone.
                File.SetAttributes(folderPath, FileAttributes.ReadOnly);
            }
            catch { }
        }
    }
}
