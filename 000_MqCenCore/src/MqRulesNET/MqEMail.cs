using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    public static class MqChilkat
    {
        public const string UNLOCK_CODE = "<chilkat-unlock-code>";
    }

    /// <summary>
    /// A message read from a mailbox, ready to be posted. Its attachments are saved under the
    /// project's temp location, one folder per UID.
    /// </summary>
    public class MqEMail
    {
        public string UID { get; private set; }
        public string Subject { get; private set; }
        public string Sender { get; private set; }
        public string Body { get; private set; }
        public DateTime Received { get; private set; }
        public List<string> Attachments { get; } = new List<string>();

        /// <summary>
        /// The plain-text body is taken when there is one, else the HTML body, cleaned to text when
        /// useTidy. False when the message or one of its attachments could not be read.
        /// </summary>
        public bool Load(Chilkat.Email email, VNProject project, bool fromImap, bool useTidy)
        {
            try
            {
                UID = email.Uidl;
                Subject = email.Subject;
                Sender = email.From;
                Received = email.EmailDate;
                string html = email.GetHtmlBody();
                Body = email.GetPlainTextBody() ?? (useTidy && html != null ? WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")) : html) ?? "";
                bool loaded = true;
                for (int i = 0; i < email.NumAttachments; i++)
                {
                    string folder = Path.Combine(project.DataFilesTempLocation, UID);
                    Directory.CreateDirectory(folder);
                    if (email.SaveAttachedFile(i, folder))
                    {
                        Attachments.Add(Path.Combine(folder, Path.GetFileName(email.GetAttachmentFilename(i))));
                    }
                    else
                    {
                        MqEventLog.LogError("MqEMail.Load, attachment " + i + " of message " + UID + " could not be saved.");
                        loaded = false;
                    }
                }
                return loaded;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
