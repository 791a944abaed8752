/*
 * Starts the built program as a child process with the given arguments and tests its start-up and
 * its mail body formatting. Programmstart is also used by AlarmMailTests. With two parameters the
 * program must list the four it needs and stop before its SSL setup. FormatMailBody in HTML mode
 * removes tags and decodes entities; in text mode it keeps both, and both modes drop blank and
 * colon-only lines.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RLP_XMLAuswerter.Tests
{
    public class ProgramTests
    {
        // Das gebaute Programm, gestartet wie ein Benutzer es startet, in einem eigenen Arbeitsordner (logfile.txt)
        internal static ProcessStartInfo Programmstart(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // The dll is expected next to the test assembly in its output folder.
            start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "RLP_XMLAuswerter.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            return start;
        }

        [Fact]
        public void StartOhneVierParameterNenntDieParameterUndGehtNichtWeiter()
        {
            using var process = Process.Start(Programmstart("localhost", "alarm"));
            var output = process.StandardOutput.ReadToEnd();
            // Reading the output to its end first keeps the child from blocking on a full pipe
            // before the 30-second wait.
            Assert.True(process.WaitForExit(30000));

            Assert.Contains("StartParameter werden ausgelesen => Count (2)", output);
            Assert.Contains("1. Parameter = EmailServer", output);
            Assert.Contains("2. Parameter = EmailBenutzer", output);
            Assert.Contains("3. Parameter = EmailPasswort", output);
            Assert.Contains("4. Parameter = ConnectApiKey", output);
            // Missing SSL output shows the program stopped before connecting.
            Assert.DoesNotContain("Setzte SSl Protokoll", output);
        }

        [Fact]
        public void HtmlMailBodyWirdKlartextOhneLeereUndDoppelpunktZeilen()
        {
            // "<p>\t:</p>" leaves a tab and colon line and the blank line is empty, so both go;
            // &#223; becomes ß.
            var html = "<p>Einsatz &amp; Alarm</p>\n\n<p>\t:</p>\n<b>Ort:</b> Hauptstra&#223;e 12";

            Assert.Equal("Einsatz & Alarm\nOrt: Hauptstraße 12", Program.FormatMailBody(html, true));
        }

        [Fact]
        public void TextMailBodyBehaeltTagsUndVerliertLeereUndDoppelpunktZeilen()
        {
            // The whitespace-only and ":" lines are dropped, while <b> and &amp; stay as written.
            var text = "<b>Stichwort</b>\n \n:\nB3 &amp; Brand";

            Assert.Equal("<b>Stichwort</b>\nB3 &amp; Brand", Program.FormatMailBody(text, false));
        }
    }
}
