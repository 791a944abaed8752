// Stand-in for the mail library Limilabs.Mail / Limilabs.Client.IMAP (Mail.dll), which the NuGet registry here does not serve.
// Only the members that Program.Check4NewEmails calls; the IMAP and MIME work is handed on to MailKit/MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Limilabs.Client.IMAP
{
    public sealed class Flag
    {
        public static readonly Flag Unseen = new Flag(SearchQuery.NotSeen);

        internal SearchQuery Query { get; }

        private Flag(SearchQuery query)
        {
            Query = query;
        }
    }

    public class Imap : IDisposable
    {
        private readonly ImapClient client = new ImapClient();

        public void ConnectSSL(string host, int port)
        {
            client.Connect(host, port, SecureSocketOptions.SslOnConnect);
        }

        public void Login(string user, string password)
        {
            client.Authenticate(user, password);
        }

        public void SelectInbox()
        {
            client.Inbox.Open(FolderAccess.ReadWrite);
        }

        public List<long> Search(Flag flag)
        {
            return client.Inbox.Search(flag.Query).Select(uid => (long)uid.Id).ToList();
        }

        // Holt die ganze Nachricht und markiert sie als gelesen, wie es ein IMAP Body Fetch tut
        public byte[] GetMessageByUID(long uid)
        {
            var id = new UniqueId((uint)uid);
            using (var stream = client.Inbox.GetStream(id))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                client.Inbox.AddFlags(id, MessageFlags.Seen, true);
                return memoryStream.ToArray();
            }
        }

        public void MarkMessageUnseenByUID(long uid)
        {
            client.Inbox.RemoveFlags(new UniqueId((uint)uid), MessageFlags.Seen, true);
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}

namespace Limilabs.Mail
{
    public interface IMail
    {
        string Subject { get; }
        IList<MimeData> Attachments { get; }
    }

    public class MimeData
    {
        private readonly MimePart part;

        internal MimeData(MimePart part)
        {
            this.part = part;
        }

        public MemoryStream GetMemoryStream()
        {
            var memoryStream = new MemoryStream();
            part.Content.DecodeTo(memoryStream);
            memoryStream.Position = 0;
            return memoryStream;
        }
    }

    public class MailBuilder
    {
        public IMail CreateFromEml(byte[] eml)
        {
            return new Mail(MimeMessage.Load(new MemoryStream(eml)));
        }

        private class Mail : IMail
        {
            public Mail(MimeMessage message)
            {
                Subject = message.Subject;
                Attachments = message.Attachments.OfType<MimePart>().Select(part => new MimeData(part)).ToList();
            }

            public string Subject { get; }
            public IList<MimeData> Attachments { get; }
        }
    }
}
