/*
 * End-to-end test of the built program against the mail server and a Connect endpoint played by an
 * in-test HttpListener on a free loopback port. Three mails go into the Maildir, the program
 * starts with CONNECT_SERVICE_URL pointed at the listener, and the test polls for up to 90
 * seconds. It waits until both alarm operations of this run have arrived and the test alarm is
 * logged as ignored, then checks the bearer key, the path and the field mapping. The listener task
 * fills the queue empfangen, the test thread reads it, and the run tag lauf separates this run's
 * operations from anything else in the mailbox.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RLP_XMLAuswerter.Tests
{
    // Braucht den Mailserver aus stubs/dovecot.sh (Postfach alarm/geheim, Maildir unten)
    public class AlarmMailTests
    {
        private const string Maildir = "/var/tmp/rlp-mailbox/Maildir";

        [Fact]
        public void AlarmMailsWerdenAlsEinsaetzeNachConnectHochgeladen()
        {
            // Eight hex characters of a GUID, appended to subjects and keywords so only this run's
            // mails and uploads are matched.
            var lauf = Guid.NewGuid().ToString("N").Substring(0, 8);
            var apiKey = "key-" + lauf;

            // Connect Endpunkt des Tests
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Written by the listener task and read by the polling loop on the test thread, hence
            // a concurrent queue.
            var empfangen = new ConcurrentQueue<(string Authorization, string Pfad, JObject Einsatz)>();
            var fehlerGeschickt = false;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var einsatz = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    // Matches either alarm of this run, so whichever upload comes first is
                    // answered with 500.
                    if (!fehlerGeschickt && $"{einsatz["Keyword"]}".EndsWith(lauf))
                    {
                        // Der erste Upload dieses Laufs dauert länger als ein Abrufintervall und scheitert: er muss genau einmal wiederkommen
                        fehlerGeschickt = true;
                        // The sleep blocks the only accept loop, so no other upload is served
                        // during these 16 seconds.
                        Thread.Sleep(16000);
                        context.Response.StatusCode = 500;
                    }
                    else
                    {
                        // Only successful uploads are recorded, with header and path plus query
                        // for the asserts at the end.
                        empfangen.Enqueue((context.Request.Headers["Authorization"], context.Request.Url.PathAndQuery, einsatz));
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{}"));
                    }
                    context.Response.Close();
                }
            });

            // Field 9 holds the character reference &#223;, which the XML parser turns into ß, so
            // Address is expected as "Hauptstraße 12, Nord" (street, house number, field 8).
            Zustellen("Einsatzeröffnung " + lauf, Anhang(
                new[] { "4711", "2026-12-13 10:15:00", "Max Muster", "0123 456", "Notruf", "B3 Brand " + lauf, "Rauch", "Musterstadt", "Nord",
                    "Hauptstra&#223;e", "12", "Wohnhaus", "Keller", "Hinterhof", "Personen im Gebäude" },
                "HLF 20", "DLK 23"));
            // 99999999999 is larger than int.MaxValue 2147483647, and street, house number and
            // facts are empty.
            Zustellen("Einsatzeröffnung " + lauf, Anhang(
                new[] { "99999999999", "2026-12-13 10:15:00", "Erika Muster", "", "Notruf", "H1 Hilfe " + lauf, "", "Musterdorf", "Musterdorf",
                    "", "", "Sportplatz", "", "Am Vereinsheim", "" },
                "MTW"));
            // The subject is not Einsatzeröffnung, so this mail must be logged as ignored and
            // never uploaded.
            Zustellen("Probealarm " + lauf, Anhang(
                new[] { "4712", "2026-12-13 10:15:00", "", "", "", "Probe " + lauf, "", "Musterdorf", "Musterdorf", "", "", "", "", "", "" },
                "MTW"));

            var start = ProgramTests.Programmstart("localhost", "alarm", "geheim", apiKey);
            // Must be set before Process.Start to reach the child process.
            start.Environment["CONNECT_SERVICE_URL"] = $"http://127.0.0.1:{port}";
            var ausgabe = new StringBuilder();
            // Taken before the start, so a Number generated from the time falls between startZeit
            // and endZeit.
            var startZeit = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var process = Process.Start(start);
            // The handler runs on another thread, so every access to ausgabe takes the lock.
            process.OutputDataReceived += (s, e) => { lock (ausgabe) ausgabe.AppendLine(e.Data); };
            process.BeginOutputReadLine();

            // Nur die Einsätze dieses Laufs zählen, was sonst im Postfach liegt nicht
            var eigene = empfangen.Where(e => $"{e.Einsatz["Keyword"]}".EndsWith(lauf)).ToList();
            var ignoriert = "Email ist nicht Einsatzeröffnung wird ignoriert => (Probealarm " + lauf + ")";
            string Ausgabe() { lock (ausgabe) return ausgabe.ToString(); }
            var frist = DateTime.Now.AddSeconds(90);
            // Distinct keywords end the wait only once both alarms arrived; 90 seconds leaves room
            // for the 16-second failure and the retry.
            while ((eigene.Select(e => $"{e.Einsatz["Keyword"]}").Distinct().Count() < 2 || !Ausgabe().Contains(ignoriert)) && DateTime.Now < frist)
            {
                Thread.Sleep(500);
                eigene = empfangen.Where(e => $"{e.Einsatz["Keyword"]}".EndsWith(lauf)).ToList();
            }
            var endZeit = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            process.Kill(true);
            listener.Stop();

            // Two entries with two distinct keywords mean the failed upload came back exactly once
            // and nothing was sent twice; the program output is the failure message.
            Assert.True(eigene.Count == 2, Ausgabe());
            Assert.Contains(ignoriert, Ausgabe());
            Assert.All(eigene, e => Assert.Equal("bearer " + apiKey, e.Authorization));
            Assert.All(eigene, e => Assert.Equal("/interfaces/public/operation?UpdateStrategy=ByNumber", e.Pfad));

            var brand = eigene.Single(e => e.Einsatz.Value<string>("Keyword") == "B3 Brand " + lauf).Einsatz;
            Assert.Equal("Hauptstraße 12, Nord", brand.Value<string>("Address"));
            Assert.Equal("Personen im Gebäude", brand.Value<string>("Facts"));
            Assert.Equal(4711, brand.Value<int>("Number"));
            // Expected order: Ortszusatz, Objekt, Meldender, Unterobjekt, then the vehicles joined
            // with ", ".
            Assert.Equal(new[] { "Ortszusatz=Hinterhof", "Objekt=Wohnhaus", "Meldender=Max Muster", "Unterobjekt=Keller", "Einsatzmittel=HLF 20, DLK 23" },
                Eigenschaften(brand));

            var hilfe = eigene.Single(e => e.Einsatz.Value<string>("Keyword") == "H1 Hilfe " + lauf).Einsatz;
            Assert.Equal("Musterdorf", hilfe.Value<string>("Address"));
            Assert.Equal("Am Vereinsheim", hilfe.Value<string>("Facts"));
            // The 11-digit Einsatznummer does not fit an int, so a Unix-seconds value from the run
            // is expected instead.
            Assert.InRange(hilfe.Value<long>("Number"), startZeit, endZeit);
            // With facts empty, Ortszusatz "Am Vereinsheim" is expected as Facts and not as a
            // property, while the empty Unterobjekt still appears.
            Assert.Equal(new[] { "Objekt=Sportplatz", "Meldender=Erika Muster", "Unterobjekt=", "Einsatzmittel=MTW" }, Eigenschaften(hilfe));
        }

        private static string[] Eigenschaften(JObject einsatz)
        {
            // Flattens the Properties array into "Key=Value" strings in their original order.
            return einsatz["Properties"].Select(p => p.Value<string>("Key") + "=" + p.Value<string>("Value")).ToArray();
        }

        // XML Anhang wie ihn die Leitstelle schickt: Tabellen ohne gemeinsames Wurzelelement
        private static string Anhang(string[] einsatz, params string[] fahrzeuge)
        {
            var spalten = string.Concat(Enumerable.Range(1, 6).Select(i => $"<Column name=\"Spalte{i}\" />"));
            // One operation row of 15 values under a single header column, then each vehicle row
            // with its name and six "-" values; values are inserted unescaped, so character
            // references reach the parser as written.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<Table name=\"Einsaetze\"><Columns><Column name=\"Einsatznummer\" /></Columns><Row>"
                + string.Concat(einsatz.Select(wert => $"<Column value=\"{wert}\" />")) + "</Row></Table>\n"
                + "<Table name=\"Einsatzmittel\"><Columns>" + spalten + "</Columns>"
                + string.Concat(fahrzeuge.Select(fahrzeug => $"<Row><Column value=\"{fahrzeug}\" />"
                    + string.Concat(Enumerable.Repeat("<Column value=\"-\" />", 6)) + "</Row>"))
                + "</Table>";
        }

        // Zustellung wie ein Mailserver: erst nach tmp/, dann nach new/
        private static void Zustellen(string betreff, string anhang)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse("leitstelle@example.org"));
            message.To.Add(MailboxAddress.Parse("alarm@example.org"));
            message.Subject = betreff;
            var body = new BodyBuilder { TextBody = "Einsatzdaten im Anhang" };
            body.Attachments.Add("einsatz.xml", Encoding.UTF8.GetBytes(anhang), new ContentType("text", "xml"));
            message.Body = body.ToMessageBody();
            // A GUID file name keeps mails from colliding in the Maildir.
            var name = Guid.NewGuid().ToString("N") + ".eml";
            message.WriteTo(Path.Combine(Maildir, "tmp", name));
            File.Move(Path.Combine(Maildir, "tmp", name), Path.Combine(Maildir, "new", name));
        }
    }
}
