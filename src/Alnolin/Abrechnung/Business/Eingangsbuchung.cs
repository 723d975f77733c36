/*
 * Booking variant of Eingang. The second constructor replaces the MandantenID that the base took
 * from the release, after the base has already computed the sales tax.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	public class Eingangsbuchung : Eingang
	{
		public Eingangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal Betrag, decimal GesID, String UserName)
			: base(v, f, GEMID, Betrag, GesID, UserName)
		{
		}

		public Eingangsbuchung(Vertrag v, Freigabe f, decimal GEMID, decimal Betrag, decimal GesID, decimal MandantenID, String UserName)
			: base(v, f, GEMID, Betrag, GesID, UserName)
		{
			this.MandantenID = MandantenID;
		}

		public Eingangsbuchung() : base()
		{
		}
	}
}
