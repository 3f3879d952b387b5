// Stands in for Chilkat.Email, Chilkat.CkDateTime and Chilkat.MessageSet of the commercial Chilkat .NET component, over MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    /// <summary>An email fetched by Imap. Uidl holds its IMAP UID.</summary>
    public class Email
    {
        private readonly MimeMessage _message;
        private readonly List<MimeEntity> _attachments;

        internal Email(MimeMessage message, string uidl)
        {
            _message = message;
            _attachments = message.Attachments.ToList();
            Uidl = uidl;
        }

        public bool LastMethodSuccess { get; private set; } = true;
        public string Uidl { get; }
        public string Subject => _message.Subject ?? "";
        public string From => _message.From.ToString();
        /// <summary>The Date header in local time.</summary>
        public DateTime EmailDate => _message.Date.LocalDateTime;
        public int NumAttachments => _attachments.Count;

        /// <summary>LastMethodSuccess is false when the email has no Date header.</summary>
        public CkDateTime GetDt()
        {
            LastMethodSuccess = _message.Headers.Contains(HeaderId.Date);
            return new CkDateTime(_message.Date);
        }

        public string GetPlainTextBody() => Result(_message.TextBody);
        public string GetHtmlBody() => Result(_message.HtmlBody);

        public string GetAttachmentFilename(int index)
        {
            MimeEntity a = index >= 0 && index < _attachments.Count ? _attachments[index] : null;
            return Result(a == null ? null : (a as MimePart)?.FileName ?? a.ContentDisposition?.FileName ?? "attachment" + index + ".eml");
        }

        /// <summary>Writes the decoded attachment into dirPath under its own file name.</summary>
        public bool SaveAttachedFile(int index, string dirPath)
        {
            string name = GetAttachmentFilename(index);
            if (name == null)
            {
                return false;
            }
            try
            {
                using (var file = File.Create(Path.Combine(dirPath, Path.GetFileName(name))))
                {
                    if (_attachments[index] is MimePart part)
                    {
                        part.Content.DecodeTo(file);
                    }
                    else
                    {
                        ((MessagePart)_attachments[index]).Message.WriteTo(file);
                    }
                }
                return LastMethodSuccess = true;
            }
            catch (Exception)
            {
                return LastMethodSuccess = false;
            }
        }

        private string Result(string value)
        {
            LastMethodSuccess = value != null;
            return value;
        }
    }

    /// <summary>A date and time with its offset.</summary>
    public class CkDateTime
    {
        private readonly DateTimeOffset _value;

        internal CkDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        /// <summary>Local time when bLocal, else UTC.</summary>
        public DateTime GetAsDateTime(bool bLocal) => bLocal ? _value.LocalDateTime : _value.UtcDateTime;
    }

    /// <summary>Message UIDs or sequence numbers, in server order.</summary>
    public class MessageSet
    {
        private readonly List<uint> _ids;

        internal MessageSet(List<uint> ids)
        {
            _ids = ids;
        }

        public int Count => _ids.Count;
        public uint GetId(int index) => index >= 0 && index < _ids.Count ? _ids[index] : uint.MaxValue;
    }
}
