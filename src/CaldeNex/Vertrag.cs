/*
 * Loads contract records for billing from the database. GetVertraege runs one joined query for a
 * list of contract IDs and turns each result row into a Vertrag through Load. TransferVertrag
 * feeds it the IDs found by a full-text search. Load copies only the columns present in a row, so
 * subclasses and other queries can reuse it with narrower or wider result sets.
 */
using Alnolin.DBSpecial.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using BJ.Collections;
using BJ.DB;

namespace CaldeNex;

public class Vertrag
{
    public double Erkennung { get; set; } = 0.0;
    public decimal ID { get; set; }
    public string Policenummer { get; set; }

    public string Antragsnummer { get; set; }

    public DateTime Antragsdatum { get; set; }

    public DateTime Beginndatum { get; set; }

    public decimal KB1 { get; set; }
    public string KB1Name { get; set; }

    public bool KB1_IsRegionalbestand { get; set; }

    public decimal? AV1 { get; set; }

    public string AV1Name { get; set; }

    public string AV1Status { get; set; }

    public decimal? AV2 { get; set; }

    public string AV2Name { get; set; }

    public string Vertragsstatus { get; set; }

    public string StatusGruppe { get; set; }

    public decimal Beitrag { get; set; }
    public decimal VermProz { get; set; }
    public decimal Einheiten { get; set; }
    public decimal Wertungssumme { get; set; }
    public string Zahlweise { get; set; }
    public string ZahlweiseLang { get; set; }

    public string VN_Name { get; set; }

    public string VN_Vorname { get; set; }

    public decimal Mandant { get; set; }
    public decimal Produkt { get; set; }
    public decimal KundenID { get; set; }


    /// <summary>
    /// Every column is optional: when one is absent, its property keeps its current value, so a
    /// fresh object keeps its defaults. Some columns are renamed on the way, PoliceNr into
    /// Policenummer and Mandanten into Mandant. Subclasses call this first and then read their own
    /// columns.
    /// </summary>
    public virtual void Load(DataRow row)
    {
        if (row.ContainsColumns("ID"))
        {
            ID = row.Get<decimal>("ID");
        }

        // ToString turns a DBNull value into an empty string, unlike the Get calls that pass a
        // null fallback.
        if (row.ContainsColumns("PoliceNr"))
        {
            Policenummer = row["PoliceNr"].ToString();
        }

        if(row.ContainsColumns("VN_Vorname"))
        {
            VN_Vorname = row.Get<string>("VN_Vorname", null);
        }

        if(row.ContainsColumns("VN_Name"))
        {
            VN_Name = row.Get<string>("VN_Name", null);
        }

        if (row.ContainsColumns("Antragsdatum"))
        {
            Antragsdatum = row.Get<DateTime>("Antragsdatum");
        }

        if (row.ContainsColumns("Antragsnummer"))
        {
            Antragsnummer = row["Antragsnummer"].ToString();
        }

        if (row.ContainsColumns("AV1"))
        {
            AV1 = row.Get<decimal>("AV1");
        }

        if (row.ContainsColumns("AV1Name"))
        {
            AV1Name = row["AV1Name"].ToString();
        }

        if (row.ContainsColumns("AV1Status"))
        {
            AV1Status = row["AV1Status"].ToString();
        }

        // AV2 is read as nullable with a null fallback. It comes from v.Mitarbeiter2, whose
        // Mitarbeiter row the query joins with a LEFT JOIN.
        if (row.ContainsColumns("AV2"))
        {
            AV2 = row.Get<decimal?>("AV2", null);
        }

        if (row.ContainsColumns("AV2Name"))
        {
            AV2Name = row["AV2Name"].ToString();
        }

        if (row.ContainsColumns("KB1"))
        {
            KB1 = row.Get<decimal>("KB1");
        }

        if (row.ContainsColumns("KB1Name"))
        {
            KB1Name = row["KB1Name"].ToString();
        }

        if (row.ContainsColumns("Beginndatum"))
        {
            Beginndatum = row.Get<DateTime>("Beginndatum");
        }

        if (row.ContainsColumns("Beitrag"))
        {
            Beitrag = row.Get("Beitrag", 0.0m);
        }

        if (row.ContainsColumns("Zahlweise"))
        {
            Zahlweise = row["Zahlweise"].ToString();
        }

        if (row.ContainsColumns("ZahlweiseLang"))
        {
            ZahlweiseLang = row["ZahlweiseLang"].ToString();
        }

        if (row.ContainsColumns("Mandanten"))
        {
            Mandant = row.Get<decimal>("Mandanten");
        }

        if (row.ContainsColumns("Einheiten"))
        {
            Einheiten = row.Get<decimal>("Einheiten");
        }

        if (row.ContainsColumns("Wertungssumme"))
        {
            Wertungssumme = row.Get<decimal>("Wertungssumme");
        }

        if (row.ContainsColumns("VermProz"))
        {
            VermProz = row.Get<decimal>("VermProz");
        }

        if (row.ContainsColumns("Vertragsstatus"))
        {
            Vertragsstatus = row["Vertragsstatus"].ToString();
        }

        if (row.ContainsColumns("StatusGruppe"))
        {
            StatusGruppe = row["StatusGruppe"].ToString();
        }

        if (row.ContainsColumns("Zahlweise"))
        {
            Zahlweise = row["Zahlweise"].ToString();
        }

        if (row.ContainsColumns("Produkt"))
        {
            Produkt = row.Get<decimal>("Produkt");
        }

        if (row.ContainsColumns("KundenID"))
        {
            KundenID = row.Get<decimal>("KundenID");
        }

        // The query computes this flag as 1 or 0, depending on whether the customer advisor's
        // Taetigkeit is 'Regionalbestand'.
        if (row.ContainsColumns("KB1_IsRegionalbestand"))
        {
            KB1_IsRegionalbestand = row.Get<bool>("KB1_IsRegionalbestand");
        }
    }

    /// <summary>
    /// Wandelt das Suchergebnis der Volltextsuche in die Datensätze zur Abrechnung
    /// </summary>
    /// <param name="vGefunden"></param>
    /// <returns></returns>
    public static List<Vertrag> TransferVertrag(List<Vertragssuche.Vertrag> vGefunden, double Dist)
    {
        // The lambda appends a comma after every ID whose flag is false. With the flag set on the
        // last ID, IDs 5 and 9 give "5,9".
        string vids = vGefunden.Concatenate((v, l) => l ? v.ID.ToString() : v.ID.ToString() + ',');

        // Every returned contract gets the same Dist as its Erkennung.
        return GetVertraege(vids, Dist);
    }


    /// <summary>
    /// Each result row is read into a fresh Vertrag. When Distanz is given, it is stored as
    /// Erkennung on all of them.
    /// </summary>
    public static List<Vertrag> GetVertraege(string VIDs, double? Distanz = null)
    {
        // Keeps only digits, commas, dots, minus signs and whitespace, because the list is pasted
        // straight into the SQL IN clause. An empty list reads NULL there, which finds nothing.
        VIDs = new string((VIDs ?? string.Empty).Where(ch => char.IsDigit(ch) || ch == ',' || ch == '.' || ch == '-' || char.IsWhiteSpace(ch)).ToArray());

        List<Vertrag> lv = new List<Vertrag>();
        // Inner joins drop any contract that lacks a joined row: product, person, customer link,
        // current status, status group, main agent, customer advisor or payment mode. Only the
        // second agent is optional. Only status rows valid at the server's current time count.
        // DISTINCT removes only identical rows, so a contract whose person is linked to several
        // customers can appear more than once. Names are built as Titel Vorname Name, with LTRIM
        // removing leading blanks: no title, Vorname 'A' and Name 'B' give 'A B'. A NULL Name
        // makes the whole name NULL.
        string qLoadVB =
            @"
        SELECT DISTINCT v.ID, v.Policenummer AS PoliceNr, v.Antragsnummer, v.Antragsdatum, v.Beginndatum, 
        k.Mitarbeiter AS KB1, LTRIM(LTRIM(ISNULL(kb1.Titel, '') + ' ' + ISNULL(kb1.Vorname, '')) + ' ' + kb1.Name) KB1Name,  
        (
          SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = kb1.ID
        ) AS KB1_IsRegionalbestand,
        v.Mitarbeiter AS AV1, LTRIM(LTRIM(ISNULL(av1.Titel, '') + ' ' + ISNULL(av1.Vorname, '')) + ' ' + av1.Name) AV1Name, 
        v.Mitarbeiter2 AS AV2, LTRIM(LTRIM(ISNULL(av2.Titel, '') + ' ' + ISNULL(av2.Vorname, '')) + ' ' + av2.Name) AV2Name, 
        vs.Status AS Vertragsstatus, vi.Gruppe AS StatusGruppe, v.Beitrag, v.Zahlweise AS Zahlweise, z.Lang AS ZahlweiseLang, 
        vn.Name AS [VN_Name], vn.Vorname AS [VN_Vorname], v.Mandanten, v.Einheiten, v.Vermittlerprozente AS VermProz,
        v.Produkte AS Produkt, v.Wertungssumme, kp.KundenID, av1.Status As AV1Status
        FROM vertraege v 
        JOIN Produkte p ON p.ID=v.Produkte 
        JOIN Person vn ON vn.ID=v.Person 
        JOIN KundenPersonen AS kp ON kp.PersonID = vn.ID 
        JOIN Kunden AS k ON k.ID = kp.KundenID 
        JOIN vertragsstatus AS vs ON vs.Vertraege=v.ID 
          AND GETDATE() BETWEEN vs.Datum AND vs.GueltigBis 
        JOIN Vertragsstati AS vi ON vi.Art = vs.Status
        JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
        LEFT JOIN Mitarbeiter AS av2 ON av2.ID = v.Mitarbeiter2
        JOIN Mitarbeiter AS kb1 ON kb1.ID = k.Mitarbeiter
        JOIN Zahlweisen AS z ON z.Kurz = v.Zahlweise
        WHERE v.ID IN (" + (VIDs.Trim() == "" ? "NULL" : VIDs) + ")";

        // The connection is disposed after the rows are read, and the returned objects hold no
        // reference to it.
        using (DbConnection cnn = ConnectionManager.GetConnection())
        {

            DataTable dt = cnn.Fill(qLoadVB);

            foreach(DataRow r in dt.Rows)
            {
                Vertrag v = new Vertrag();
                v.Load(r);
                if (Distanz.HasValue)
                {
                    v.Erkennung = Distanz.Value;
                }
                lv.Add(v);
            }
        }

        return lv;
    }
}
