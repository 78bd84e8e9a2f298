/*
 * Creates a security group in a directory over LDAP and reports back its final name and its
 * security identifier. The caller passes the domain's connection details, and the results come
 * back through ref parameters. A single connection is bound and then used for three things in
 * order: the owner lookup, the search for a free group name, and the add request followed by a
 * read-back of the new group's objectSid. The objectSid bytes are turned into the usual S-… text
 * by a separate helper.
 */
using ITtelligence.Models;
using System;
using System.Buffers.Binary;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;

namespace ITtelligence
{
    public static class ActiveDirectory
    {
        public static bool CreateActiveDirectoryGroupWithTieBreaker(DomainInfo domain, string ouPath, string groupName, string description, string owner, int tieBreakerLength, ref string output, ref string newGroup, ref string sid)
        {
            // Set before the try block, so the caller gets the base name back even if the bind or
            // a request throws.
            newGroup = groupName;
            try
            {
                using (LdapConnection connection = new LdapConnection(domain.FQDN))
                {
                    connection.AuthType = AuthType.Basic;
                    connection.SessionOptions.ProtocolVersion = 3;
                    connection.Bind(new NetworkCredential($"{domain.NetBIOS}\\{domain.UserName}", domain.Password));

                    // The owner must already exist, because its distinguished name becomes the new
                    // group's managedBy value.
                    SearchResultEntry ownerEntry = FindAccount(connection, domain.DN, owner);
                    if (ownerEntry == null)
                    {
                        output = $"Owner \"{owner}\" not found";
                        return false;
                    }

                    // A length of 3 gives lastCounter 999, so up to 1000 names are tried. A length
                    // of 0 or less gives 0, so only the plain name is tried.
                    int lastCounter = (tieBreakerLength > 0) ? (int)Math.Pow(10, tieBreakerLength) - 1 : 0;
                    for (int counter = 0; counter <= lastCounter; counter++)
                    {
                        // Counter 0 uses the bare name. With length 3, counter 7 appends "007".
                        newGroup = (counter == 0) ? groupName : groupName + counter.ToString().PadLeft(tieBreakerLength, '0');
                        // The search covers the whole subtree under the domain's DN, so a name
                        // taken in any OU is skipped, not just in ouPath.
                        if (FindAccount(connection, domain.DN, newGroup) != null)
                        {
                            continue;
                        }

                        string groupDN = $"CN={newGroup},{ouPath}";
                        connection.SendRequest(new AddRequest(groupDN,
                            new DirectoryAttribute("objectClass", "group"),
                            new DirectoryAttribute("sAMAccountName", newGroup),
                            new DirectoryAttribute("description", description),
                            new DirectoryAttribute("managedBy", ownerEntry.DistinguishedName)));

                        // Reads the group back by its exact DN with base scope, because objectSid
                        // is assigned by the directory when the group is added.
                        SearchResponse response = (SearchResponse)connection.SendRequest(new SearchRequest(groupDN, "(objectClass=group)", SearchScope.Base, "objectSid"));
                        sid = SidToString((byte[])response.Entries[0].Attributes["objectSid"].GetValues(typeof(byte[]))[0]);
                        output = $"Group \"{newGroup}\" created";
                        return true;
                    }

                    // Reached only when every candidate name is taken. It returns true even though
                    // nothing was created, and sid is left unchanged.
                    newGroup = groupName;
                    output = $"Group already exists: \"{groupName}\"";
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure (bind, search, add or SID read) ends here with false and the
                // exception text.
                output = ex.Message;
                return false;
            }
        }

        private static SearchResultEntry FindAccount(LdapConnection connection, string baseDN, string accountName)
        {
            // Returns the first match or null. Only distinguishedName is requested, which is all
            // the callers use.
            SearchResponse response = (SearchResponse)connection.SendRequest(new SearchRequest(baseDN, $"(sAMAccountName={accountName})", SearchScope.Subtree, "distinguishedName"));
            return (response.Entries.Count > 0) ? response.Entries[0] : null;
        }

        //Revision, sub-authority count, 48-bit big-endian authority, then 32-bit little-endian sub-authorities
        private static string SidToString(byte[] bytes)
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
            {
                authority = (authority << 8) | bytes[i];
            }

            // For example, bytes 01 02 00 00 00 00 00 05 followed by 20 00 00 00 and 20 02 00 00
            // give S-1-5-32-544.
            StringBuilder text = new StringBuilder($"S-{bytes[0]}-{authority}");
            for (int i = 0; i < bytes[1]; i++)
            {
                text.Append($"-{BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8 + 4 * i))}");
            }
            return text.ToString();
        }
    }
}
