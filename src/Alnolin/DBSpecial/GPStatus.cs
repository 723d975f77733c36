namespace Alnolin.DBSpecial.Helper.Kunde
{
    /// <summary>
    /// Stand der Gesprächsprotokolle eines Kunden.
    /// </summary>
    public enum GPStatus
    {
        /// <summary>Kein Protokoll, kein Termin und keine Beratung.</summary>
        Offen = 0,
        /// <summary>Protokoll vorhanden, aber kein Dokument dazu.</summary>
        KeinDokument = 1,
        /// <summary>Dokument vorhanden, aber nicht unterschrieben.</summary>
        NichtSigniert = 2,
        /// <summary>Ein Dokument ist unterschrieben.</summary>
        Signiert = 3
    }
}
