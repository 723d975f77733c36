/*
 * Records override bookings for a contract part: each Add call appends one Ausgangsbuchung for
 * f.Override to Ergebnis, with the target chosen by the formula's distribution type.
 */
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business
{
    public class OverrideAbrechnung : VertragsTeilAbrechnung
    {
        public List<Ausgangsbuchung> Ergebnis { get; private set; } = new List<Ausgangsbuchung>();

        public OverrideAbrechnung(NormalAbrechnung a)
            : base(a)
        {
        }

        /// <summary>
        /// Normal distribution books to the billing client with v.Hauptkonto; any other type books
        /// to the holding client and that client's main account from the client settings. The
        /// chosen account is passed twice, and so is the override amount.
        /// </summary>
        internal void Add()
        {
            decimal mandant, konto;
            if (this.g.IsNormal)
            {
                this.Melden("Gemäß Verteilungsart \"Normal\" wird der Override auf den Abrechnungsmandanten(!) gebucht.");
                mandant = this.f.Abrechnungsmandant;
                konto = v.Hauptkonto;
            }
            else
            {
                this.Melden("Gemäß Verteilungsart \"" + this.g.Verteilungsart + "\" wird der Override auf das Hauptkonto des Holdingmandanten gebucht.");
                mandant = v.HoldingMandant;
                konto = v.dm.ManEinstellungen.HauptkontoFor(v.HoldingMandant);
            }
            this.Ergebnis.Add(new Ausgangsbuchung(
                this.v,
                this.f,
                this.g.Geldeingangsmandant,
                konto,
                this.f.Override,
                this.f.Override,
                this.f.Einheiten,
                mandant,
                Beteiligungsarten.Override,
                konto,
                null,
                null,
                this.Abrechnung.Username
                )
            );
        }
    }
}
