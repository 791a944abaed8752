/*
 * Polls an IMAP inbox for unread alarm mails, turns the XML tables in each attachment into an
 * operation, and posts it as JSON to the Connect operation interface. Main sets up console and
 * file logging and takes mail server, user, password and API key from the arguments, or fixed
 * values under a debugger. It then calls Check4NewEmails in an endless loop with a 15 second
 * pause. Check4NewEmails reads the "Einsaetze" table into an EinsatzModel and the "Einsatzmittel"
 * table into a vehicle list, combines both into a ConnectOperationModel and passes it to
 * ConnectUpload. The API key reaches the upload through the static ConnectAPIKey field, so Main
 * must set it before the first poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Limilabs.Mail;
using Limilabs.Client.IMAP;
using System.Threading;
using System.Xml.Linq;
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json;
using NLog;
using System.Net;

namespace RLP_XMLAuswerter
{
#pragma warning disable 1591
    internal class Program
    {
        #region // = Connect Url 

        /// <summary>
        /// When the environment variable is set it replaces the default base address, and
        /// ConnectUpload resolves its relative request path against it.
        /// </summary>
        public static readonly string ConnectServiceUrl = Environment.GetEnvironmentVariable("CONNECT_SERVICE_URL") ?? @"https://connectapi.feuersoftware.com";
        #endregion


        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Assigned once in Main before the polling loop starts and read by Check4NewEmails on
        /// every upload.
        /// </summary>
        static string ConnectAPIKey = "";


        /// <summary>
        /// Only returns early when arguments are missing; otherwise the polling loop below never
        /// ends.
        /// </summary>
        static async Task Main(string[] args)
        {
            //--------------------------------
            // = Logger einrichten
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();

            // Targets where to log to: File and Console
            NLog.Targets.FileTarget logfile = new NLog.Targets.FileTarget("logfile") { FileName = "logfile.txt" };
            NLog.Targets.ConsoleTarget logconsole = new NLog.Targets.ConsoleTarget("logconsole");

            // Rules for mapping loggers to targets            
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logconsole, "*");
            // Both rules use the logger name pattern "*", so every message from Debug to Fatal
            // goes to the console and to logfile.txt in the working directory.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile, "*");

            // Apply config           
            NLog.LogManager.Configuration = config;

            Logger.Info("Applikation start");

            Logger.Info("StartParameter werden ausgelesen => Count (" + args.Length + ")");
            // Four arguments are required unless a debugger is attached, because that branch
            // replaces them with fixed values below; any extra arguments are ignored.
            if (args.Length < 4 && !Debugger.IsAttached)
            {
                // Falsche Anzahl Parameter --> Fehler ausgeben!
                Logger.Error("StartParameter fehlen, kann Programm nicht starten!");
                Logger.Error("1. Parameter = EmailServer");
                Logger.Error("2. Parameter = EmailBenutzer");
                Logger.Error("3. Parameter = EmailPasswort");
                Logger.Error("4. Parameter = ConnectApiKey");
                // Waits for a key so the error lines stay visible before the process exits.
                Console.ReadKey();
                return;
            }
            // = Setze Protkoll
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls);
            Logger.Info("Setzte SSl Protokoll auf SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls");

            var emailserver = "";
            var user = "";
            var password = "";
            // With a debugger attached the arguments are never read, even if they were passed.
            if (Debugger.IsAttached)
            {
                Logger.Info("Debugger is angebunden, setze Entwicklungsumgebung");
                emailserver = "mail.dispatch.example";
                user = "alarm.mailbox";
                password = "<EMAIL_PASSWORD>";
                ConnectAPIKey = "<CONNECT_API_KEY>";
            }
            else
            {
                // Argument order is server, user, password, API key, matching the error messages
                // above.
                emailserver = args[0];
                user = args[1];
                password = args[2];
                ConnectAPIKey = args[3];
            }


            // Each pass opens a fresh IMAP connection. The next pass starts 15 seconds after the
            // previous one finished, so the real interval is the processing time plus 15 seconds.
            while (true)
            {
                await Check4NewEmails(emailserver, user, password);

                // 15 Sekunden warten
                Thread.Sleep(15000);
            }
        }

        /// <summary>
        /// Runs one polling pass. Every exception is caught and logged inside, so a failing pass
        /// never ends the loop in Main.
        /// </summary>
        private static async Task Check4NewEmails(string emailserver, string user, string password)
        {
            try
            {
                using (var imap = new Imap())
                {
                    try
                    {
                        // Port 993 with implicit TLS. A failed connect or login is only logged;
                        // execution continues, and the resulting failure of SelectInbox is caught
                        // by the next block.
                        imap.ConnectSSL(emailserver, 993);
                        imap.Login(user, password);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Fehler beim abrufen des Postfachs => " + ex.Message);
                    }

                    try
                    {
                        imap.SelectInbox();


                        // = Pruefe alle Nachrichten --> nur ungelesene
                        List<long> uids = imap.Search(Limilabs.Client.IMAP.Flag.Unseen);

                        // Only messages without the unseen flag set are skipped; every UID
                        // returned here is processed in turn.
                        Logger.Debug($"{uids.Count} Email(s) gefunden die als ungelesen markiert sind");

                        // Each message has its own try block, so a malformed mail is logged and
                        // the loop moves on to the next UID.
                        foreach (var uid in uids)
                        {
                            try
                            {
                                // The full message is fetched by UID. The retry path at the end
                                // relies on marking this same UID unseen again.
                                var eml = imap.GetMessageByUID(uid);
                                IMail email = new MailBuilder()
                                    .CreateFromEml(eml);

                                // Substring test on the subject and case sensitive; all other
                                // mails are skipped without any upload.
                                if (!email.Subject.Contains("Einsatzeröffnung"))
                                {
                                    // E-Mail ist nicht relevant
                                    Logger.Debug("Email ist nicht Einsatzeröffnung wird ignoriert => (" + email.Subject + ")");
                                    continue;
                                }

                                // = Gefundene Email analysieren
                                // Betreff
                                Logger.Debug("Email => " + email.Subject);
                                // Every attachment is parsed and uploaded on its own, so a mail
                                // with two attachments produces two uploads.
                                foreach (var mime in email.Attachments)
                                {
                                    Logger.Debug("Lade Emailanhang...");
                                    var memoryStream = mime.GetMemoryStream();
                                    var data = Encoding.UTF8.GetString(memoryStream.ToArray());
                                    // The attachment holds entity-escaped markup, and decoding it
                                    // turns the entities back into real tags so the text can be
                                    // parsed as XML.
                                    var deCode = System.Web.HttpUtility.HtmlDecode(data);
                                    // Inserts an opening <Einsatz> right after the exact UTF-8
                                    // declaration and appends the closing tag, giving the several
                                    // table elements one common root. If the declaration text
                                    // differs, only the closing tag is added, parsing throws, and
                                    // the error is logged for this message.
                                    deCode = deCode.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + System.Environment.NewLine + " <Einsatz>" + System.Environment.NewLine);
                                    deCode = deCode + Environment.NewLine + "</Einsatz>";
                                    // If no "Einsaetze" table is found this empty model is used,
                                    // leaving all string fields null for the mapping below.
                                    var einsatzModel = new EinsatzModel();
                                    List<string> VehicleList = new List<string>();

                                    XDocument doc = XDocument.Parse(deCode);
                                    // Each child of the synthetic root is treated as an element
                                    // whose first attribute names the table.
                                    foreach (XElement Table in doc.Root.Nodes())
                                    {
                                        if (Table.FirstAttribute.Value == "Einsaetze")
                                        {
                                            // The element is re-serialised as indented text with
                                            // one node per line, so splitting on line breaks
                                            // yields one line per cell or row tag.
                                            var content = Table.ToString();
                                            var contentArray = content.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                                            // Keeps only cell lines, dropping the table and row
                                            // wrapper lines.
                                            contentArray = contentArray.Where(s => s.Contains("<Column value=")).ToArray();
                                            var finalContentList = new List<string>();
                                            foreach (var item in contentArray)
                                            {
                                                // Strips the markup around the attribute value, so
                                                // <Column value="Musterstadt" /> becomes
                                                // Musterstadt. Escaped characters stay escaped,
                                                // which is why the address code later replaces
                                                // "-&gt;".
                                                finalContentList.Add(item.Replace("<Column value=\"", "").Replace("\" />", "").Trim());
                                            }

                                            // The mapping is purely positional, so the column
                                            // order in the attachment must match exactly. Fewer
                                            // than 15 cells throw an index error for this message,
                                            // and if there are extra rows only the first 15 cells
                                            // are used.
                                            einsatzModel = new EinsatzModel
                                            {
                                                EinsatzNummer = Convert.ToDouble(finalContentList[0]),
                                                Datum = Convert.ToDateTime(finalContentList[1]),
                                                Meldender = finalContentList[2],
                                                TelefonnummerDesMeldenden = finalContentList[3],
                                                Meldeweg = finalContentList[4],
                                                Einsatzstichwort = finalContentList[5],
                                                Meldebild = finalContentList[6],
                                                Ort = finalContentList[7],
                                                Ortsteil = finalContentList[8],
                                                Strasse = finalContentList[9],
                                                Hausnummer = finalContentList[10],
                                                Objekt = finalContentList[11],
                                                Unterobjekt = finalContentList[12],
                                                Ortszusatz = finalContentList[13],
                                                Bemerkung = finalContentList[14]
                                            };
                                        }
                                        if (Table.FirstAttribute.Value == "Einsatzmittel")
                                        {
                                            // The list is reset, so only the last "Einsatzmittel"
                                            // table found is used.
                                            VehicleList = new List<string>();
                                            var content = Table.ToString();
                                            var contentArray = content.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                                            contentArray = contentArray.Skip(10).ToArray();
                                            // Fewer than 11 lines leave the array empty here, and
                                            // the index access throws for this message.
                                            VehicleList.Add(contentArray[0].Replace("<Column value=\"", "").Replace("\" />", "").Trim());
                                            if (contentArray.Count() > 9)
                                            {
                                                // Es sind mehr Fahrzeuge vorhanden
                                                do
                                                {
                                                    contentArray = contentArray.Skip(9).ToArray();
                                                    VehicleList.Add(contentArray[0].Replace("<Column value=\"", "").Replace("\" />", "").Trim());

                                                } while (contentArray.Count() > 9);
                                            }
                                        }
                                    }


                                    // Status defaults to New. Ric, Position and AlarmedVehicles
                                    // stay null and are sent as null in the JSON.
                                    var model = new ConnectOperationModel();
                                    model.Properties = new List<OperationPropertyModel>();

                                    // With a street the address is street, house number and
                                    // Ortsteil, e.g. "Hauptstr. 5, Nord". Without one it is Ort
                                    // alone when it equals Ortsteil, otherwise "Ort - Ortsteil".
                                    if (String.IsNullOrWhiteSpace(einsatzModel.Strasse))
                                    {
                                        // Es liegt keine Strasse vor
                                        if (einsatzModel.Ort == einsatzModel.Ortsteil)
                                        {
                                            // Ort und Ortsteil sind gleich, muss morh nur einmal angeben
                                            model.Address = einsatzModel.Ort ?? "";
                                        }
                                        else
                                        {
                                            model.Address = einsatzModel.Ort + " - " + einsatzModel.Ortsteil;
                                            // Cell values keep their XML escaping, so an escaped
                                            // arrow in the Ortsteil is turned back into a plain
                                            // ">".
                                            model.Address = model.Address.Replace("-&gt;", ">");
                                        }
                                    }
                                    else {
                                        model.Address = einsatzModel.Strasse + " " + einsatzModel.Hausnummer + ", " + einsatzModel.Ortsteil;
                                    }

                                    // Ortszusatz is never dropped. It becomes the facts when
                                    // Bemerkung is blank; otherwise Bemerkung is the facts and a
                                    // non-blank Ortszusatz is stored as a property.
                                    if (String.IsNullOrWhiteSpace(einsatzModel.Bemerkung) && !String.IsNullOrWhiteSpace(einsatzModel.Ortszusatz))
                                    {
                                        // Bemerkung ist nicht gefüllt, aber Ortszusatz
                                        model.Facts = einsatzModel.Ortszusatz ;
                                    }
                                    else
                                    {
                                        // = Bemerkung setzte
                                        model.Facts = einsatzModel.Bemerkung;
                                        //Ortszusatz ist gefüllt, aber auch die Bemerkung, muss in Properties überführt werden
                                        if (!String.IsNullOrWhiteSpace(einsatzModel.Ortszusatz))
                                        {
                                            model.Properties.Add(new OperationPropertyModel
                                            {
                                                Key = "Ortszusatz",
                                                Value = einsatzModel.Ortszusatz
                                            });
                                        }
                                    }
                                    // Start is set to the processing time, not to the Datum read
                                    // from the mail.
                                    model.Keyword = einsatzModel.Einsatzstichwort;

                                    // Aktuelle Zeit als Start
                                    model.Start = DateTime.Now;

                                    // = Weitere Properties anlegen!
                                    // Einsatzobjekt, Meldender, Unterobjekt
                                    model.Properties.Add(new OperationPropertyModel
                                    {
                                        Key = "Objekt",
                                        Value = einsatzModel.Objekt
                                    });
                                    // The four properties from here on are added for every
                                    // operation even when their values are empty, after the
                                    // optional Ortszusatz.
                                    model.Properties.Add(new OperationPropertyModel
                                    {
                                        Key = "Meldender",
                                        Value = einsatzModel.Meldender
                                    });
                                    model.Properties.Add(new OperationPropertyModel
                                    {
                                        Key = "Unterobjekt",
                                        Value = einsatzModel.Unterobjekt
                                    });
                                    // Vehicle names are joined into one value, e.g. "HLF 1, DLK
                                    // 23".
                                    model.Properties.Add(new OperationPropertyModel
                                    {
                                        Key = "Einsatzmittel",
                                        Value = String.Join(", ", VehicleList)
                                    });
                                    try
                                    {
                                        // Convert.ToInt32 rounds the double to the nearest
                                        // integer. Values outside the int range, such as
                                        // 3000000000, throw, and the current Unix time in seconds
                                        // is used instead.
                                        model.Number = Convert.ToInt32(einsatzModel.EinsatzNummer);
                                    }
                                    catch
                                    {
                                        // Falls nicht geht --> Zeitstempel als Nr
                                        model.Number = (int)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds;
                                    }
                           
                                    // Prints a separator of 59 '=' characters around the summary.
                                    Logger.Info("".PadRight(59, '='));
                                    Logger.Info("Neuer Einsatz gefunden:");
                                    Logger.Info("STICHWORT: " + model.Keyword);
                                    Logger.Info("ADRESSE: " + model.Address);
                                    Logger.Info($"EINSATZMITTEL: {VehicleList.Count} Fahrzeuge");
                                    Logger.Info("".PadRight(59, '='));
                                    Logger.Info("Starte Upload nach Connect");
                                    // ConnectUpload returns null for every caught failure,
                                    // including a non-success status code. The retry sends the
                                    // same number, and the request uses the ByNumber strategy.
                                    if (await ConnectUpload(ConnectAPIKey, model) == null)
                                    {
                                        // Upload fehlgeschlagen --> Email wieder als ungelesen markieren, beim nächsten Abruf erneut versuchen
                                        imap.MarkMessageUnseenByUID(uid);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any parse, conversion or index error for one message ends up
                                // here, and the loop continues with the next UID.
                                Logger.Error("Fehler beim auswerten der Email => " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers failures of SelectInbox and Search, including those that follow a
                        // failed login.
                        Logger.Error("Fehler beim auslesen den Postfachs => " + ex.Message);
                    }

                }

            }
            catch (Exception ex)
            {
                // Catches errors from creating or disposing the IMAP client, which lie outside the
                // inner blocks.
                Logger.Error("Allgemeiner Fehler => " + ex.Message);
            }
        }

        /// <summary>
        /// For HTML input, tags and entities are converted first and tabs removed. Then every line
        /// made only of whitespace and colons is deleted; since \s also matches line breaks, runs
        /// of such lines vanish together.
        /// </summary>
        public static string FormatMailBody(string text, bool isHtml)
        {
            var mailBody = isHtml ? HtmlToPlainText(text).Replace("\t", "") : text;
            return System.Text.RegularExpressions.Regex.Replace(mailBody, @"^[\s\:]+$[\r\n]*", string.Empty, System.Text.RegularExpressions.RegexOptions.Multiline);
        }

        public static string HtmlToPlainText(string html)
        {
            // Removes everything from a '<' up to the next '>' or, with the missing end, up to the
            // end of the line.
            const string stripFormatting = @"<[^>]*(>|$)";//match any character between '<' and '>', even when end tag is missing
            var stripFormattingRegex = new System.Text.RegularExpressions.Regex(stripFormatting, System.Text.RegularExpressions.RegexOptions.Multiline);

            // Decoding runs before stripping, so an encoded "&lt;b&gt;" first becomes "<b>" and is
            // then removed as a tag as well.
            var text = html;
            //Decode html specific characters
            text = System.Net.WebUtility.HtmlDecode(text);
            //Strip formatting
            text = stripFormattingRegex.Replace(text, string.Empty);

            return text;
        }

        /// <summary>
        /// Creates a new HttpClient for each call and posts the operation with a bearer token. It
        /// returns the response after a 2xx status and a five second pause, and null after any
        /// exception.
        /// </summary>
        public static async Task<HttpResponseMessage> ConnectUpload(string AccessToken, ConnectOperationModel model)
        {
            try
            {
                // = HTTP Client anlegen
                using (HttpClient client = new HttpClient())
                {
                    // A base address with a path must end with '/', otherwise the last path
                    // segment is replaced when the relative path below is resolved.
                    client.BaseAddress = new Uri(ConnectServiceUrl);

                    // Clear the Accept headers
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    // Create a HttpRequest with POST-method to update the Marker
                    var request = new HttpRequestMessage(HttpMethod.Post, "interfaces/public/operation?UpdateStrategy=ByNumber");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", AccessToken);
                    // Newtonsoft's default settings keep the C# property names, write null
                    // properties, and send the Status enum as its number, so New is 0.
                    var ModeluploadString = JsonConvert.SerializeObject(model);
                    request.Content = new StringContent(ModeluploadString, Encoding.UTF8, "application/json");

                    // Execute the rquest asynchron
                    var response = await client.SendAsync(request);
                    // Throws for any non-2xx status, which the catch below turns into a null
                    // return.
                    response.EnsureSuccessStatusCode();
                    Logger.Debug($"Statuscode: {response.StatusCode}");
                    // Blocks the thread for five seconds after each successful upload, which also
                    // delays the next message in the same pass.
                    Thread.Sleep(5000);
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the response body of a failed request is
                // not read.
                Logger.Error("Fehler beim Connect Upload => " + ex.Message);
                return null;
            }
        }

    }
}
#pragma warning restore 1591
