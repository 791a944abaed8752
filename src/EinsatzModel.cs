/*
 * Holds one operation as read from the "Einsaetze" table of an alarm mail attachment. Program
 * fills every field by fixed column position 0 to 14 and then maps them onto the address, facts
 * and properties of the upload model.
 */
using System;

namespace RLP_XMLAuswerter
{
    public class EinsatzModel
    {
        public double EinsatzNummer { get; set; }
        public DateTime Datum { get; set; }
        public string Meldender { get; set; }
        public string TelefonnummerDesMeldenden { get; set; }
        public string Meldeweg { get; set; }
        public string Einsatzstichwort { get; set; }
        public string Meldebild { get; set; }
        public string Ort { get; set; }
        public string Ortsteil { get; set; }
        public string Strasse { get; set; }
        public string Hausnummer { get; set; }
        public string Objekt { get; set; }
        public string Unterobjekt { get; set; }
        public string Ortszusatz { get; set; }
        public string Bemerkung { get; set; }
    }
}
