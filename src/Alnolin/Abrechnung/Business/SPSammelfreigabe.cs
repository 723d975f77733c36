/*
 * Computes releases in which a yearly formula result is turned into a monthly amount and split
 * between two teams. The constructor loads the employees whose current career-plan level is marked
 * for splitting. Both BerechneVorbereitet and GibFrei turn the formula result into a monthly
 * amount and pass it to TeileSP. GibFrei also assigns an ID and a billing number, saves the
 * release or records the user, and adds it to Freigaben. Check rebuilds Meldungen from the bulk
 * contract check.
 */
using System.Data;
using System.Data.Common;
using BJ.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business;

public class SPSammelfreigabe : Sammelfreigabe
{
    /// <summary>
    /// Read once in the constructor; TeileSP only tests membership. A level change after
    /// construction is not seen.
    /// </summary>
    private List<decimal> SPTeilung;

    internal override Freigabe BerechneVorbereitet(Vertrag vertrag, decimal mandant, string provisionsart,
        Provisionsformel formel, Dictionary<string, string> konstanten, decimal abrechnungsnummer)
    {
        Freigabe freigabe = NeueFreigabe(vertrag, mandant, provisionsart);
        freigabe.SetzeVergleichsdatum(vertrag.Antragsdatum, Probelaufzeitpunkt);
        // The formula yields a yearly value, so 1200 becomes 100 per month.
        decimal f_A_monatlich = Convert.ToDecimal(formel.CalcVorbereitet(vertrag.ID, formel.Ausgang, freigabe, konstanten)) / 12M;
        TeileSP(freigabe, vertrag, f_A_monatlich);
        freigabe.Abrechnungsnummer = abrechnungsnummer;
        return freigabe;
    }

    internal SPSammelfreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art,
        string Provisionsart, DbConnection Connection) :
        base(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart)
    {
        string sql = @"SELECT Mitarbeiter FROM Mitarbeiterstufe s INNER JOIN Karriereplan k ON k.ID=s.Karriereplan WHERE Mandanten=@MandantenID AND GETDATE() BETWEEN Beginn AND Ende AND SPTeilung=1";
        SPTeilung = Connection.Fill(sql, ["@MandantenID", AusfuehrungsMandant]).AsList<decimal>();
    }

    public override void AllesFreigeben(DbConnection Connection, string Username)
    {
        base.AllesFreigeben(Connection, Username);
    }

    private protected override double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt)
    {
        // Passes the contract's own formula evaluation into the overload below, which takes the
        // calculation as a delegate.
        return GibFrei(Connection, Username, vertrag, MandantenID, ProvisionsArt,
                       (freigabe, formel) => vertrag.CalcAusgang(freigabe, formel));
    }

    internal double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt,
                             Func<Freigabe, Provisionsformel, double> calcAusgang)
    {
        if (vertrag == null)
            throw new VertragNotFoundException("Vertrag muss existieren!");
        // An ID is drawn only when persisting; otherwise the release stays without an ID.
        decimal? ID = Persistieren ? DorbenexHelper.GetNewID("Provisionseingang", Connection, null) : null;
        Freigabe freigabe = NeueFreigabe(vertrag, MandantenID, ProvisionsArt);
        freigabe.ID = ID;
        // A cache hit skips setting the comparison date. On a miss the date is set first, because
        // Laden loads the formula valid at freigabe.Vergleichsdatum.
        Provisionsformel formel = FormelCache.FirstOrDefault(pf => pf.Mandant == MandantenID && pf.ProvisionsArt == ProvisionsArt && pf.Produkt == vertrag.Produkt);
        if (formel == null)
        {
            freigabe.SetzeVergleichsdatum(vertrag.Antragsdatum, Probelaufzeitpunkt);
            formel = Provisionsformel.Laden(vertrag.Produkt, MandantenID, ProvisionsArt, freigabe.Vergleichsdatum);
        }
        decimal f_A_monatlich = Convert.ToDecimal(calcAusgang(freigabe, formel)) / 12M;
        TeileSP(freigabe, vertrag, f_A_monatlich);
        freigabe.Abrechnungsnummer = NaechsteAbrechnungsnummer(Connection, MandantenID);
        // Only releases with a nonzero team share are saved or stamped with the user. Every
        // release, including all-zero ones, is still added to Freigaben.
        if (freigabe.Team1Betrag != 0M || freigabe.Team2Betrag != 0M)
        {
            if (Persistieren)
                freigabe.Speichern(Connection, Username);
            else
                freigabe.Username = Username;
        }
        Freigaben.Add(freigabe);
        return Convert.ToDouble(freigabe.SollBetrag);
    }

    /// <summary>
    /// Team 2 gets the agent percentage only when AV1 is in SPTeilung; team 1 gets the remainder.
    /// For example, 100 at 30 % gives 30.00 and 70.00. Because Team1 is the difference, the two
    /// shares always add up exactly to IstBetrag despite the rounding. If AV1 is not in the list,
    /// team 1 gets all 100.
    /// </summary>
    internal void TeileSP(Freigabe freigabe, Vertrag vertrag, decimal f_A_monatlich)
    {
        freigabe.SollBetrag = f_A_monatlich;
        freigabe.IstBetrag = f_A_monatlich;
        decimal Anteil = vertrag.Vermittlerprozente;
        if (!SPTeilung.Contains(vertrag.AV1))
            Anteil = 0;
        freigabe.Team2Betrag = Math.Round(Anteil * freigabe.IstBetrag / 100, 2, MidpointRounding.AwayFromZero);
        freigabe.Team1Betrag = freigabe.IstBetrag - freigabe.Team2Betrag;
        freigabe.Override = 0;
        freigabe.Einheiten = 0;
    }

    public override void Check(DbConnection Connection)
    {
        base.Check(Connection);
        // Whatever base.Check put into Meldungen is cleared, so only the messages built below
        // remain.
        Meldungen.Clear();
        DataTable Daten = GetFreigaben(Connection, VertragsIDs);
        // All contracts are checked in one call, and the per-contract problems are read from the
        // result by ID.
        Vertrag.ProvInfosAll Result = Vertrag.CheckProvAll(Provisionsart, Daten.AsList<decimal>("VID").ToArray());
        foreach (DataRow Row in Daten.Rows)
        {
            decimal VertragsID = (decimal)Row["VID"];
            string Antragsnummer = (string)Row["ANr"];
            // A missing policy number is shown with a placeholder text instead of failing the
            // cast.
            string PNr = DBNull.Value.Equals(Row["PNr"]) ? "(unbekannt)" : (string)Row["PNr"];
            string FDL = (string)Row["FDL"];
            string Gesell = (string)Row["Gesell"];
            string GNr = (string)Row["GNr"];
            string Betreuer = (string)Row["Betreuer"];
            string Sparte = (string)Row["Sparte"];
            decimal Jahresbeitrag = Row.Get<decimal>("Jahresbeitrag");
            // Every problem message of the contract is recorded with status Fehler.
            Result.VertragsProbleme[VertragsID].Meldungen.ForEach(m => AddMeldung(Meldungen, Antragsnummer, m.Text, 0, GNr, PNr, FDL,
                                                                                  Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte));
        }
    }

    protected override void Process(DbConnection Connection, string Username)
    {
        base.Process(Connection, Username);
        ProcessInPhasen(Connection, Username);
    }
}
