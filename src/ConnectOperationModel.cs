using System;
using System.Collections.Generic;

namespace RLP_XMLAuswerter
{
    /// <summary>
    /// Payload for the upload. ConnectUpload serializes it with Json.NET, so the property names
    /// become the JSON field names and renaming one changes the request body.
    /// </summary>
    public class ConnectOperationModel
    {
        /// <summary>
        /// Alarm- und Ausrückezeit der Einsatzstelle in UTC.
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// Einsatzstichwort wie es im Einsatzleitsystem ausgelöst wird.
        /// </summary>
        public string Keyword { get; set; }

        /// <summary>
        /// Einsatzadresse wie es im Einsatzleitsystem angelegt wird.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Einsatzbemerkung wie es im Einsatzleitsystem verwendet wird.
        /// </summary>
        public string Facts { get; set; }

        /// <summary>
        /// Alarmnummer wie dem Meldeempfänger oder im Server im XAML übergeben wird. Nur positiv ganze Zahlen erlaubt.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Alarmnummer wie dem Meldeempfänger oder im Server im XAML übergeben wird. Alphanumerischer Connect Einsatz Schlüssel Einsatzort -> z.B. ItmArea:E45D033051. 
        /// Bei diesem Parameter wird die Connect Betriebsnummer ignoriert, alle Einsätze unter eine andere werden im Connect unter anderen Bereichen verwaltet
        /// Um den Grüne Karte Code zu ermitteln kann man über https://connectapi.feuersoftware.com/interfaces/public/operation/ric/ ein POST Request aufrufen das als Body folgenden JSON enthält "{"Latitude": 49.79083, "Longitude": 9.91042}"
        /// (Achtung Beispielwert)
        /// und eine JSON Datei zurückbekommt, z.B.:
        /// 
        /// "[{"Number":10,"Name":"Beispiel Einsatzort","Latitude":50.00484,"Longitude":9.70481}]"
        /// 
        /// die Zahl bei "Number" beziehungsweise der Wert dahinter bei "Ric" kann somit ermittelt werden.
        /// </summary>
        public string Ric { get; set; }

        /// <summary>
        /// Einsatzort wie es im Einsatzleitsystem angelegt wird.
        /// </summary>
        public PositionModel Position { get; set; }
        /// <summary>
        /// Coordinates are kept as strings and passed through unchanged. Program never sets
        /// Position, so it is serialized as null.
        /// </summary>
        public class PositionModel
        {
            public string Latitude { get; set; }
            public string Longitude { get; set; }
        }

        /// <summary>
        /// Freie Schlüssel-Wert-Paare, die im Server oder FSManager konfiguriert werden können.
        /// </summary>
        public List<OperationPropertyModel> Properties { get; set; }

        /// <summary>
        /// Program never changes this default, so every upload is sent with status New.
        /// </summary>
        public OperationStatus Status { get; set; } = OperationStatus.New;

        /// <summary>
        /// Liste der alarmierten Fahrzeug usw. Anstelle Sammelniemldung nehmen (für Leitstellenersatz)
        /// </summary> 
        public List<AlarmedVehicle> AlarmedVehicles { get; set; }
        /// <summary>
        /// Program never fills AlarmedVehicles. Vehicle names are sent as the "Einsatzmittel"
        /// property instead.
        /// </summary>
        public class AlarmedVehicle
        {
            public int Id { get; set; }
            public string RadioIdentifier { get; set; }
        }

        /// <summary>
        /// Legt die Vorgehensweise fest um zu entscheiden wie ein bestehender Einsatz aktualisiert oder sogar geschlossen wird. Falls nichts angegeben wird, gilt ByNumber
        /// </summary>
        public enum UpdateStrategy
        {
            /// <summary>
            /// The strategy used by the upload is fixed in its query string, not taken from this
            /// model.
            /// </summary>
            None = 0,
            ByNumber,
            ByAddress,
            ByPosition
        }


        public enum OperationStatus
        {
            /// <summary>
            /// Explicit values matter because Json.NET writes enums as their numbers by default, so
            /// renumbering changes what is sent.
            /// </summary>
            New = 0,
            Update = 1,
            Cancel = 2,
            Close = 3
        }
    }
}
