// Stands in for the licence check of the commercial Chilkat .NET component (UnlockComponent).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

namespace Chilkat
{
    /// <summary>
    /// UnlockComponent accepts no code, so Imap and MailMan stay locked. Only the tests assembly
    /// can set TestUnlocked.
    /// </summary>
    internal static class Licence
    {
        internal static bool TestUnlocked;
        internal const string NotUnlocked = "The component is not unlocked. UnlockComponent must first succeed with a purchased unlock code.";
        internal const string BadCode = "UnlockComponent: the unlock code is not valid.";
    }
}
