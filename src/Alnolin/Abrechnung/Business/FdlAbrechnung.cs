/*
 * Works out one structure level's share of a team's commission. Setup finds the level's step and
 * percentage entry, then derives gross, net and cancellation reserve from the team's distribution
 * amount. The team object is shared state: each level adds its gross to Team.Verbraucht, and later
 * levels receive only their percentage share minus what is already consumed. After Setup returns
 * true, the public Check methods and IsAllesNull adjust or inspect the result, by redirecting it
 * to the client's main account, moving it into the reserve, tallying success or direct-contract
 * commission on the team's settlement, or flagging an all-zero entry. Each step reports its
 * outcome as text through Melden.
 */
using System;
using static Alnolin.Abrechnung.Business.Beteiligungsarten;
using System.Linq;

namespace Alnolin.Abrechnung.Business
{
    public class FdlAbrechnung : BaseAbrechnung
    {
        /// <summary>
        /// Parent must be a TeamAbrechnung, or the cast throws InvalidCastException; v, f and g
        /// below all read through it, so every level of one team sees the same objects.
        /// </summary>
        private TeamAbrechnung Team => (TeamAbrechnung)this.Parent;

        private Vertrag v => this.Team.v;

        private Freigabe f => this.Team.f;

        private Provisionsformel g => this.Team.g;

        /// <summary>
        /// Message codes handled by Melden(int); each maps to one fixed or interpolated text.
        /// </summary>
        private const int MSG_AUSGESCHIEDEN_EAP = 1;

        private const int MSG_AUSGESCHIEDEN = 2;

        private const int MSG_NUR_AV = 3;

        private const int MSG_PROVISION = 4;

        private const int MSG_BANK_GESPRENGT = 5;

        private const int MSG_VERTEILUNG = 6;

        private const int MSG_PROZENTE_NULL = 7;

        private const int MSG_ALLES_NULL = 8;

        private const int MSG_DV = 9;

        /// <summary>
        /// Level being settled; its Vorgesetzter is the first candidate recipient.
        /// </summary>
        public MitarbeiterStrukt Ebene;

        public MitarbeiterStufe Stufe;

        /// <summary>
        /// Recipient actually credited; starts as Ebene.Vorgesetzter and is replaced by
        /// v.Hauptkonto when the percentage is zero or the employee counts as departed.
        /// </summary>
        public decimal AktuellerMitarbeiter;

        /// <summary>
        /// Set only from TeamNr == 1 in the constructor and read only by CheckDv.
        /// </summary>
        private bool IsTeam1;

        public decimal Brutto;

        public decimal Netto;

        public decimal Stornoreserve;

        /// <summary>
        /// Set only by CheckDv, holding the gross moved out before it is zeroed.
        /// </summary>
        public decimal DirektProvision;

        public Beteiligungsarten Beteiligungsart;

        internal Vertrag.Prozentesuchergebnis Prozente { get; private set; }

        public FdlAbrechnung(TeamAbrechnung a, int TeamNr)
            : base(a)
        {
            this.IsTeam1 = TeamNr == 1;
        }

        /// <summary>
        /// The texts interpolate current fields, so each code must be reported after the values it
        /// prints are set; codes outside 1 to 9 produce no message.
        /// </summary>
        internal override void Melden(int Meldung)
        {
            switch (Meldung)
            {
                case MSG_AUSGESCHIEDEN_EAP:
                    this.Melden("Da der Mitarbeiter ausgeschieden ist und keine Sonderregelung bzgl. trotzdem fortzuführender Abrechnung besteht, wird die gesamte EAP in die Stornoreserve gebucht.");
                    break;
                case MSG_AUSGESCHIEDEN:
                    this.Melden("Da der Mitarbeiter ausgeschieden ist und keine Sonderregelung bzgl. trotzdem fortzuführender Abrechnung besteht, wird die gesamte Provision auf das Hauptkonto des Mandanten gebucht.");
                    break;
                case MSG_NUR_AV:
                    this.Melden($"Wegen der Verteilungsart \"{this.g.Verteilungsart}\" kriegt {this.Ebene.Name} die volle Bruttoprovision von {this.Brutto} Euro.");
                    break;
                case MSG_PROVISION:
                    this.Melden($"{this.Brutto} Euro ({this.Prozente.Prozent}% - Struktur) für {this.Ebene.Name}");
                    break;
                case MSG_BANK_GESPRENGT:
                    this.Melden("BruttoProvision wird auf 0 gesetzt, da der Teamleiter weniger bekommen soll als sein Mitarbeiter");
                    break;
                case MSG_VERTEILUNG:
                    this.Melden($"Brutto {this.Brutto} Euro = Netto {this.Netto} Euro + Stornoreserve {this.Stornoreserve} Euro.");
                    break;
                case MSG_PROZENTE_NULL:
                    this.Melden("Die Prozente sind 0, daher soll auf das Hauptkonto des Mandanten gebucht werden (lt. OM 15.03.11 u. IL 17.03.11)");
                    break;
                case MSG_ALLES_NULL:
                    this.Melden("Provision, Einheiten und Prozente sind 0, daher wird der ganze Eintrag ignoriert");
                    break;
                case MSG_DV:
                    this.Melden("Für den Mitarbeiter liegt bei der Gesellschaft ein aktiver Direktvertrag für die Spartengruppe vor, weshalb Brutto, Netto und Stornoreserve auf Null gesetzt werden.");
                    break;
            }
        }

        /// <summary>
        /// Returns false, after logging, when no step or percentage entry is found; Beteiligungsart
        /// is fixed from the original superior before the loop, so a later switch to the main
        /// account does not change it.
        /// </summary>
        public bool Setup(MitarbeiterStrukt Ebene)
        {
            this.Ebene = Ebene;
            this.AktuellerMitarbeiter = Ebene.Vorgesetzter;
            this.Beteiligungsart = ((this.Team.Eigenprovisionsmitarbeiter == this.AktuellerMitarbeiter) ? FdlMitEigenprov : FdlOhneEigenprov);
            var i = 0;
            // Repeats the lookups while the percentage is zero, because SetupProzente then swaps
            // the recipient to v.Hauptkonto and the step and percentages must be fetched again for
            // it. The counter breaks when i is 51 before the increment, after 52 passes, leaving a
            // zero percentage in place.
            do
            {
                if (!this.SetupStufe() || !this.SetupProzente())
                {
                    return false;
                }
                if (i++ > 50)
                {
                    Console.WriteLine("FdlAbrechnung.Setup: Zähler über 50!");
                    break;
                }
            }
            while (Prozente.Prozent == 0);

            // Reached only with a percentage entry in hand; this also adds the gross to
            // Team.Verbraucht.
            this.BestimmeFdlProvision();
            return true;
        }

        private void BestimmeFdlProvision()
        {
            // Gross must exist before it is added to Team.Verbraucht and split into net and
            // reserve.
            this.BestimmeBrutto();
            this.BestimmeNettoUndStornoreserve();
        }

        private bool SetupStufe()
        {
            // The step is looked up for the current recipient, so it changes once the recipient
            // becomes the main account.
            this.Stufe = this.v.dm.Stufen[this.v.Mandant, this.AktuellerMitarbeiter, this.f.Vergleichsdatum];
            if (this.Stufe == null)
            {
                this.v.logFehler(null, this.f, "Keine gültige Mitarbeiterstufe für " + this.Ebene.Name + " gefunden!");
                return false;
            }
            return true;
        }

        private bool SetupProzente()
        {
            // Uses the step found just before, so SetupStufe must run first.
            this.Prozente = this.v.ProzenteSuche(this.AktuellerMitarbeiter, this.v.Produkt, this.f.Abrechnungsmandant, this.f.Provisionsart, this.f.Vergleichsdatum, this.Stufe.Stufe, false);

            if (this.Prozente == null)
            {
                this.v.logFehler(null, this.f, "Keinen gültigen Prozenteeintrag für " + this.Ebene.Name + " gefunden!");
                return false;
            }
            if (this.Prozente.Prozent == 0.00m)
            {
                // Changing the recipient here is what makes Setup loop again.
                this.AktuellerMitarbeiter = this.v.Hauptkonto;
                this.Melden(MSG_PROZENTE_NULL);
            }
            return true;
        }

        private void BestimmeBrutto()
        {
            // Both branches are followed by the sign check, so a result pointing the other way
            // than the distribution amount ends at zero.
            if (this.g.IsNurAV) { this.NurAVProvision(); }
            else this.StandardProvision();
            this.CheckNegativProvision();
        }

        private void NurAVProvision()
        {
            // The whole distribution amount, ignoring the percentage and what was already
            // consumed.
            this.Brutto = Team.Verteilungsbetrag;
            this.Melden(MSG_NUR_AV);
        }

        private void StandardProvision()
        {
            // Differential share: amount 1000, 30 percent and 200 already consumed give 300 - 200
            // = 100 before MR2.
            this.Brutto = Vertrag.MR2((Team.Verteilungsbetrag * Prozente.Prozent / 100m) - Team.Verbraucht);
            this.Melden(MSG_PROVISION);
        }

        private void CheckNegativProvision()
        {
            // Zeroes the gross when its sign differs from the distribution amount's: amount 1000,
            // 20 percent and 300 consumed give -100, which becomes 0. A zero gross against a
            // negative amount also counts as differing.
            if (Brutto < 0.00m ^ Team.Verteilungsbetrag < 0.00m)
            {
                this.Brutto = 0m;
                this.Melden(MSG_BANK_GESPRENGT);
            }
        }

        private void BestimmeNettoUndStornoreserve()
        {
            // Adds even a zeroed gross; later levels of the same team subtract this running total.
            this.Team.Verbraucht += this.Brutto;
            // Example: gross 100, factor 1 and 20 percent give a reserve of 20, so net 80.
            var stornoreserve = Vertrag.MR2(this.Prozente.Stornofaktor * this.g.Stornoprozent * this.Brutto / 100m);
            if (stornoreserve * this.Brutto < 0.00m)
            {
                throw new Exception("Brutto und Stornoreserve hätten aufgrund von Stornofaktor oder Stornoprozenten aus Prozenten oder Formel verschiedenes Vorzeichen. Das ist unzulässig!");
            }
            // Caps the reserve at the gross in its own direction: factor 2 and 60 percent on gross
            // 100 give 120, capped to 100, so net is 0.
            this.Stornoreserve = (this.Brutto < 0.00m) ? Math.Max(stornoreserve, this.Brutto) : Math.Min(stornoreserve, this.Brutto);
            this.Netto = this.Brutto - this.Stornoreserve;

            this.Melden(MSG_VERTEILUNG);
        }

        public bool IsAllesNull()
        {
            // Needs Prozente from Setup; true only when gross, units and percentage are all
            // exactly zero.
            var allesNull = this.Brutto == 0.00m && this.f.Einheiten == 0.00m && Prozente.Prozent == 0.00m;
            if (allesNull)
            {
                this.Melden(MSG_ALLES_NULL);
            }
            return allesNull;
        }

        public void CheckErfolgskonto()
        {
            // Membership is checked for the current recipient, so a switch to the main account
            // changes the outcome; the gross is added to the team settlement's success commission.
            if (this.v.dm.Erfolgskonten[this.v.Mandant].Contains(this.AktuellerMitarbeiter))
            {
                this.Team.Abrechnung.Erfolgsprovision += this.Brutto;
            }
        }

        public void CheckAusgeschieden()
        {
            var ausgeschieden = false;
            if (!this.Ebene.WeiterAbrechnen)
            {
                // Without a billing date, today is used.
                var abrechnungstag = (this.f.Abrechnungsdatum ?? DateTime.Now).Date;
                var aktivAmAbrechnungstag = this.Ebene.MMZeitraum.Contains(abrechnungstag);
                var aktivAmVergleichsdatum = this.Ebene.MMZeitraum.Contains(this.f.Vergleichsdatum);
                // Bit 1 means active on the billing day and bit 2 means active on the comparison
                // date. Case 0 (neither) counts as departed, case 1 throws, and case 2 (active
                // then, gone now) counts as departed unless the client pays departed staff. Case 3
                // leaves the flag false.
                switch ((aktivAmAbrechnungstag ? 1 : 0) + (aktivAmVergleichsdatum ? 2 : 0))
                {
                    case 0:
                        ausgeschieden = true;
                        break;
                    case 1:
                        throw new Exception("Der Provisionsempfänger war zum Stichtag nicht für den Mandanten tätig!");
                    case 2:
                        ausgeschieden = !this.v.dm.ManEinstellungen.ZahltProvAnAusgeschiedene(this.Ebene.Mandant);
                        break;
                }
            }
            if (ausgeschieden)
            {
                // For EAP the amount stays with the employee but goes wholly into the reserve;
                // otherwise the gross is kept and redirected to the main account as
                // Beteiligungsart A.
                if (this.f.IsEAP)
                {
                    this.SetzeAusgeschiedenEAP();
                    this.MeldeAusgeschiedenEAP();
                }
                else
                {
                    this.SetzeAusgeschieden();
                    this.MeldeAusgeschieden();
                }
            }

        }

        private void MeldeAusgeschiedenEAP()
        {
            this.Melden(MSG_AUSGESCHIEDEN_EAP);
        }

        private void SetzeAusgeschiedenEAP()
        {
            this.Stornoreserve = this.Brutto;
            this.Netto = 0m;
        }

        private void SetzeAusgeschieden()
        {
            this.AktuellerMitarbeiter = this.v.Hauptkonto;
            this.Beteiligungsart = Beteiligungsarten.A;
        }

        private void MeldeAusgeschieden()
        {
            this.Melden(MSG_AUSGESCHIEDEN);
        }


        public void CheckDv()
        {

            // Direct-contract lookup for the current recipient at this company, product group and
            // date.
            var dv = this.v.dm.Direktvertraege[this.AktuellerMitarbeiter, this.v.Gesellschaft, this.f.IsSP, this.f.Vergleichsdatum, null, this.v.Spartengruppe];
            // Lazy sequence of superiors from Team.Vorgesetzte up to, but not including, the first
            // entry whose Vorgesetzter is the current recipient.
            var vorgesetzte = Team.Vorgesetzte.TakeWhile(ebene => ebene.Vorgesetzter != AktuellerMitarbeiter).Select(ebene => ebene.Vorgesetzter);
            var team2 = this.f.Team2Betrag != 0;

            // Needs a direct contract, team 1, no team-2 amount unless v.DV1trotzAV2, and a direct
            // contract for each earlier superior; All is true when there are none.
            var dveinreichen = dv != null && this.IsTeam1 && (!team2 || this.v.DV1trotzAV2) && vorgesetzte.All(m => (this.v.GetSpDv(m) ?? this.v.GetDv(m)) != null);

            // Further excluded for SP entries and unless the team flag UnterDVdesAV1eingereicht is
            // set.
            dveinreichen &= !this.f.IsSP;
            dveinreichen = dveinreichen && this.Team.UnterDVdesAV1eingereicht;

            if (dveinreichen)
            {

                // The gross moves into the direct-commission total before the three amounts are
                // zeroed, and DirektProvision keeps its value.
                this.Team.Abrechnung.SummeDirektProvision += this.Brutto;
                this.DirektProvision = this.Brutto;

                this.Brutto = this.Netto = this.Stornoreserve = 0m;

                this.Melden(MSG_DV);
            }
        }

    }
}
