/*
 * Books the flat commission (Pauschalprovision) for a contract's AV1 as two opposite entries.
 * Setup must run before BucheProvision: it resolves the client's credit and debit accounts, then
 * the AV1's stage on the comparison date, then the formula for that stage. If any step fails, a
 * message is reported and the formula stays null, so BucheProvision books nothing. BucheProvision
 * evaluates the formula, checks it against the success commission and collects the bookings in
 * Ergebnis.
 */
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business
{
    public class PauschalAbrechnung(NormalAbrechnung a) : VertragsTeilAbrechnung(a)
    {
        /// <summary>
        /// Remains null until Setup finds both accounts.
        /// </summary>
        public Pauschalkonten? Konten;

        /// <summary>
        /// Set only when accounts and stage were found; it can still be null if the search returns
        /// no result or no formula.
        /// </summary>
        private string? formel;

        private const int MSG_KEINE_PAUSCHALKONTEN = 1;
        private const int MSG_KEINE_STUFE = 2;

        /// <summary>
        /// Turns a message code into its text; codes other than the two below produce no message.
        /// </summary>
        internal override void Melden(int Meldung)
        {
            switch (Meldung)
            {
                case MSG_KEINE_PAUSCHALKONTEN:
                    Melden("Gutschriftskonto und/oder Belastungskonto nicht im Mandanten festgelegt! Die Pauschalprovision wird daher nicht weiter berücksichtigt.");
                    break;
                case MSG_KEINE_STUFE:
                    Melden($"Stufe des AV1 (ID {v.AV1}) bei seinem Mandanten (ID {v.Mandant}) konnte zum Vergleichsdatum {f.Vergleichsdatum.ToShortDateString()} nicht ermittelt werden! Die Pauschalprovision wird daher nicht weiter berücksichtigt.");
                    break;
            }
        }

        public List<Ausgangsbuchung> Ergebnis { get; private set; } = [];

        public void Setup()
        {
            Pauschalkonten? GetPauschalkonten()
            {
                var konten = v.dm.Pauschal[v.Mandant];

                // A negative account ID counts as not configured.
                if (konten is null || konten.Gutschriftskonto<0 || konten.Belastungskonto<0)
                {
                    Melden(MSG_KEINE_PAUSCHALKONTEN);
                    return null;
                }

                return konten;
            }

            void LoadFormel()
            {
                var stufe = GetMitarbeiterStufe();

                if (stufe is null) return;

                var result = this.v.ProzenteSuche(v.AV1, v.Produkt, v.Mandant, f.Provisionsart, f.Vergleichsdatum, stufe.Stufe, true);
                formel = result?.Pauschformel;
            }

            MitarbeiterStufe? GetMitarbeiterStufe()
            {
                var ms = v.dm.Stufen[v.Mandant, v.AV1, f.Vergleichsdatum];

                if (ms is null)
                {
                    Melden(MSG_KEINE_STUFE);
                    return null;
                }

                return ms;
            }



            // Accounts are checked first, so a client without accounts reports only that message
            // and no stage lookup is made.
            Konten = GetPauschalkonten();
            if (Konten is null) return;

            LoadFormel();
        }

        public void BucheProvision()
        {
            if (formel is null) return;

            var pausch = v.Provisionsberechnung(formel, f);

            void ValidateProvision()
            {
                // Example: pausch 120 and Erfolgsprovision 100 throw; pausch -5 and
                // Erfolgsprovision -10 pass, because neither amount is positive.
                if (pausch > Abrechnung.Erfolgsprovision && (pausch > 0 || Abrechnung.Erfolgsprovision > 0))
                    throw new AbrechnungsException("Es soll mehr Pauschalprovision gezahlt werden als Erfolgsprovision angefallen ist");
            }

            ValidateProvision();

            // A zero amount produces no bookings.
            if (pausch == 0M || Konten is null || Konten.Gutschriftskonto<0 || Konten.Belastungskonto<0) return;

            // Credit and debit carry the same amount with opposite signs, so the pair nets to
            // zero.
            Add(pausch, Konten.Gutschriftskonto);
            Add(-pausch, Konten.Belastungskonto);
            Abrechnung.Melden($"{pausch} Euro Pauschalprovision wurden für den AV1 vom Gutschriftskonto des Mandanten gegen das Belastungskonto des Mandanten gebucht");
        }

        /// <summary>
        /// Each booking is made for the AV1 in role AV1 with participation type NichtAnBP, under
        /// the receiving client of the payment.
        /// </summary>
        public void Add(decimal Pauschalbetrag, decimal Konto)
            => Ergebnis.Add(new Ausgangsbuchung(v, f, g.Geldeingangsmandant, Konto, Pauschalbetrag, Pauschalbetrag, Beteiligungsarten.NichtAnBP, v.AV1, Provisionsrollen.AV1, null, Abrechnung.Username));
    }
}
