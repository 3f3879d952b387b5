// Stands in for Chilkat.MailMan (POP3/SMTP) of the commercial Chilkat .NET component.
namespace Chilkat
{
    /// <summary>
    /// Only the members the product calls. No POP3 server can be set, so FetchEmail fails even
    /// when unlocked.
    /// </summary>
    public class MailMan
    {
        /// <summary>Refuses every code: no licence can be validated here.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }

        /// <summary>Fetches by POP3 UIDL. Returns null: there is no POP3 server to fetch from.</summary>
        public Email FetchEmail(string uidl)
        {
            return null;
        }
    }
}
