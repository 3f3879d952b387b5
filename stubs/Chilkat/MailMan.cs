// Stands in for Chilkat.MailMan (POP3/SMTP) of the commercial Chilkat .NET component.
namespace Chilkat
{
    /// <summary>
    /// Only the members the product calls. No POP3 server can be set, so FetchEmail fails even
    /// when unlocked.
    /// </summary>
    public class MailMan
    {
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        /// <summary>Refuses every code: no licence can be validated here.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = Licence.BadCode;
            return LastMethodSuccess = false;
        }

        /// <summary>Fetches by POP3 UIDL. Returns null, with the reason in LastErrorText.</summary>
        public Email FetchEmail(string uidl)
        {
            LastMethodSuccess = false;
            LastErrorText = "FetchEmail: " + (Licence.TestUnlocked ? "no POP3 server (MailHost) is set, message " + uidl + " cannot be fetched." : Licence.NotUnlocked);
            return null;
        }
    }
}
