/*
 * Holds a domain's naming and the bind account used for LDAP.
 */
namespace ITtelligence.Models
{
    public class DomainInfo
    {
        public string DN { get; set; }
        public string FQDN { get; set; }
        public string NetBIOS { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
