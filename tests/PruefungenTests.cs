/*
 * Tests checks that run against a freshly seeded test database: the execution lock around the
 * billing run, overdue service orders, SP contract checks with the open-release index, and the bAV
 * advisor lookup. Each test creates a TestDatenbank in a using block, inserts its rows with
 * parameterised SQL, and then asserts on the business objects that read them through
 * ConnectionManager connections. The only shared state is that database. The collection attribute
 * keeps these tests from running alongside others in the same collection.
 */
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;
using BJ.DB;

namespace Tests;

[Collection("Datenbank")]
public class PruefungenTests
{
    [Fact]
    public void NurEinLaufHaeltDieAusfuehrungssperre()
    {
        using var db = new TestDatenbank();
        using (var fremd = ConnectionManager.GetConnection())
        {
            // Wie ein anderer Prozess: die SQL-Sperre ist vergeben, der Semaphor dieses Prozesses frei.
            fremd.ExecuteNonQuery("EXEC sp_getapplock @Resource='Abrechnung.Service:Datenverarbeitung', @LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0");
            using var abgewiesen = ConnectionManager.GetConnection();
            // TryEnter signals a refusal by returning null rather than throwing.
            Assert.Null(AbrechnungsAusfuehrung.TryEnter(abgewiesen));
        }
        // The test relies on the foreign lock being gone once fremd is disposed, because eins must
        // then obtain it.
        using var eins = ConnectionManager.GetConnection();
        using var zwei = ConnectionManager.GetConnection();
        IDisposable sperre = AbrechnungsAusfuehrung.TryEnter(eins);
        Assert.NotNull(sperre);
        // While sperre is held, a second connection in the same process is refused as well.
        Assert.Null(AbrechnungsAusfuehrung.TryEnter(zwei));
        // A billing run started while the lock is held fails with an AbrechnungsException flagged
        // as IstFachlich.
        Assert.True(Assert.Throws<AbrechnungsException>(() => new Abrechnung(1).Abrechnen()).IstFachlich);
        // Releasing the first lock is what allows zwei to enter afterwards.
        sperre.Dispose();
        using IDisposable danach = AbrechnungsAusfuehrung.TryEnter(zwei);
        Assert.NotNull(danach);
    }

    [Fact]
    public void ServiceauftragIstAbFristTagenUeberfaellig()
    {
        using var db = new TestDatenbank();
        // Contract 1 has been due for 7 days and is open. Contract 2 has been due for 6 days and
        // is open. Contract 3 has been completed.
        db.Ausfuehren("INSERT INTO Nacharbeiten (Vertraege, ErledigTermin, Erledigtdatum) VALUES (1, @Alt, NULL), (2, @Neu, NULL), (3, @Alt, @Neu)",
            "@Alt", DateTime.Today.AddDays(-7), "@Neu", DateTime.Today.AddDays(-6));

        // With the default Frist, only contract 1 is reported: 2 is one day short, 3 is completed
        // and 4 has no row.
        Assert.Equal([1m], new ServiceauftragCheck(1, 2, 3, 4).Ueberfaellige());
        Assert.False(new ServiceauftragCheck(2).Ueberfaellig());
        // Lowering Frist to 6 makes contract 2 overdue. The repeated ID 2 still counts as a single
        // contract.
        Assert.True(new ServiceauftragCheck(2, 2) { Frist = 6 }.Ueberfaellig());
        // The single-contract check throws when the check was built for two different contracts.
        Assert.Throws<InvalidOperationException>(() => new ServiceauftragCheck(1, 2).Ueberfaellig());
    }

    /// <summary>
    /// SP-Verträge 1–5 der Kunden 11–15 (15 wird ignoriert), Formel für Produkt 5; Vertrag 4 hat einen offenen
    /// Antragsservice und eine offene sp-Freigabe, Vertrag 5 nur eine abgerechnete und einen Info-Antragsservice.
    /// </summary>
    [Fact]
    public void CheckProvAllMeldetAntragsserviceOffeneFreigabeUndGespraechsprotokoll()
    {
        using var db = new TestDatenbank();
        db.Ausfuehren(@"
INSERT INTO Mandanten (ID, Hauptkonto) VALUES (1, 900);
INSERT INTO Kunden (ID, SGIgnorieren) VALUES (11, 0), (12, 0), (13, NULL), (14, 0), (15, 1);
INSERT INTO Vertraege (ID, Mandanten, Produkte, Kunden, Antragsdatum) VALUES (1, 1, 5, 11, '2024-01-01'), (2, 1, 5, 12, '2024-01-01'),
  (3, 1, 5, 13, '2024-01-01'), (4, 1, 5, 14, '2024-01-01'), (5, 1, 5, 15, '2024-01-01');
INSERT INTO Provisionsformel (ID, Mandanten, Produkte, Provisionsart, beginn, ende, Ausgang) VALUES (1, 1, 5, 'SP', '2000-01-01', '2099-12-31', '1');
INSERT INTO Gespraechsprotokoll (ID, Kunden, Datum) VALUES (1, 11, @Alt), (2, 12, @Neu), (4, 14, @Neu);
INSERT INTO BER_Beratung (ID, Kunde) VALUES (3, 13);
INSERT INTO BER_Termin (ID, Beratung, Zeit) VALUES (30, 3, @Neu);
INSERT INTO DMS_Dokument (ID, Signiert) VALUES (1, 0), (2, 1);
INSERT INTO DMS_Relation (Dokument, Relation, Pointer, Erstellt) VALUES (1, 'BER_Termin', 30, @Neu), (2, 'Gesprächsprotokoll', 4, @Neu),
  (2, 'Gespraechsprotokoll', 4, @Neu);
INSERT INTO Betreuungsgrund (Grund, Gruppe) VALUES ('Antrag', 'AS');
INSERT INTO Nacharbeiten (Vertraege, Grund, Datum, NurInfo) VALUES (4, 'Antrag', @Neu, 0), (5, 'Antrag', @Neu, 1);
INSERT INTO Provisionseingang (ID, Vertraege, Art, Abrechdatum) VALUES (1, 4, 'sp', NULL), (2, 5, 'SP', @Neu), (3, 5, 'EAP', NULL);",
            "@Alt", DateTime.Today.AddMonths(-25), "@Neu", DateTime.Today.AddMonths(-24));

        // Contract 6 has no row, and customer 15 has SGIgnorieren = 1, so contract 5 should
        // produce no message.
        Vertrag.ProvInfosAll ergebnis = Vertrag.CheckProvAll("SP", [1, 2, 3, 4, 5, 6]);

        // Contract 1's protocol is 25 months old. Contract 2's protocol has no DMS relation.
        // Contract 3 reaches an unsigned document through its BER_Termin. Contract 4's protocol is
        // signed, but it has a non-info Antragsservice and an unbilled release with lower-case
        // 'sp', which still matches SP. The NULL SGIgnorieren of customer 13 is checked like 0.
        Assert.Equal(["1: Der Kunde hat kein Gesprächsprotokoll der letzten 24 Monate.",
                      "2: Zum Gesprächsprotokoll des Kunden gibt es kein Dokument.",
                      "3: Das Gesprächsprotokoll des Kunden ist nicht unterschrieben.",
                      "4: Es gibt einen offenen Antragsservice.", "4: Es gibt bereits eine nicht abgerechnete Freigabe der Provisionsart SP.",
                      "6: Der Vertrag existiert nicht!"],
            ergebnis.VertragsProbleme.SelectMany(p => p.Value.Meldungen.Select(m => $"{p.Key}: {m.Text}")));

        var index = new VertragsIndex();
        using (var connection = ConnectionManager.GetConnection())
            index.Load(connection);
        // The index holds contract/type pairs of unbilled Provisionseingang rows, matched
        // regardless of case. 5/eap and 4/SP are open, 5/SP is already billed, and 4 has no LFP
        // row.
        Assert.Equal([true, true, false, false], [index[5, "eap"], index[4, "SP"], index[5, "SP"], index[4, "LFP"]]);
    }

    [Fact]
    public void BavManagerFindetBetreuerBeiderSeiten()
    {
        using var db = new TestDatenbank();
        // Arbeitgeber Person 1, Arbeitnehmer Person 2; bevorzugt wird der Kunde, dessen eigene Person es ist.
        db.Ausfuehren(@"
INSERT INTO Vertraege (ID, Person) VALUES (200, 1), (201, 1);
INSERT INTO bAV (BAV_VPRef, BAV_Finanzierungdurch) VALUES (200, 'Arbeitgeber  '), (201, 'Arbeitnehmer');
INSERT INTO VersLV (LV_PoliceRef, LV_VersPerson, LV_Foerderungsart) VALUES (200, 2, 'bav'), (201, 2, 'riester');
INSERT INTO Kunden (ID, Mitarbeiter, Person) VALUES (30, 10, 1), (31, 11, 9), (32, 12, 2);
INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (31, 1), (30, 1), (31, 2), (32, 2);");

        // The DataManager loads the bAV data only for the contract IDs passed in.
        var dm = new DataManager([200, 201]);

        BavVertragsdaten bav = dm.Bav[200];
        // The trailing blanks of 'Arbeitgeber  ' are trimmed. The employer advisor 10 comes from
        // customer 30, whose own Person is 1, rather than from 31, which is only linked through
        // KundenPersonen. The employee advisor 12 comes from customer 32 for person 2.
        Assert.Equal(("Arbeitgeber", 10m, 12m), (bav.Finanzierungsart, bav.ArbeitgeberBetreuer, bav.ArbeitnehmerBetreuer));
        // Contract 201 is a 'riester' policy rather than 'bav', so no bAV data is returned for it.
        Assert.Null(dm.Bav[201]);
        // BetreuerIDs collects the advisors that were actually found, so 11 from customer 31 is
        // absent.
        Assert.Equal([10m, 12m], dm.Bav.BetreuerIDs.Order());
    }
}
