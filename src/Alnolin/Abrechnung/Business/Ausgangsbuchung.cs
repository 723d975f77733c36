/*
 * Booking variant of Ausgang that only adds constructors. The second one first runs the full first
 * constructor. It then overwrites the units taken from the release and the MandantenID taken from
 * its Abrechnungsmandant.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	public class Ausgangsbuchung : Ausgang
	{
		public Ausgangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal MitarbeiterID, decimal Brutto, decimal Netto, Beteiligungsarten b,
			decimal? Quelle, Provisionsrollen? Rolle, decimal? Direktprovision = null, String UserName = "")
			: base(v, f, GEMID, MitarbeiterID, Brutto, Netto, b, Quelle, Rolle, Direktprovision, UserName)
		{
		}

		public Ausgangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal MitarbeiterID, decimal Brutto, decimal Netto, decimal Einheiten,
			decimal MandantenID, Beteiligungsarten b, decimal? Quelle, Provisionsrollen? Rolle, decimal? Direktprovision = null, String UserName = "") : this(v, f, GEMID, MitarbeiterID, Brutto, Netto, b, Quelle, Rolle, Direktprovision, UserName)
		{
			// The sales tax was already computed in the chained constructor, before these
			// overrides.
			this.Einheiten = Einheiten;
			this.MandantenID = MandantenID;
		}

		public Ausgangsbuchung() : base()
		{
		}
	}
}
