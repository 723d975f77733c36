/*
 * Incoming payment record from a company, extending ProvInfo with an amount and GesellschaftenID.
 * The contract-based constructor computes the sales tax via Abrechnung.UmsatzsteuerBerechnen after
 * setting both. The second constructor restores a record with its tax supplied.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	public class Eingang : ProvInfo
	{
		public decimal Betrag
		{
			get;
			protected set;
		}

		public decimal GesellschaftenID
		{
			get;
			protected set;
		}

		public Eingang(Vertrag v, Freigabe f, decimal GEMID, decimal Betrag, decimal GesID, String UserName)
			: base(v, f, GEMID, UserName)
		{
			this.Betrag = Betrag;
			GesellschaftenID = GesID;

			// Unlike in Ausgang, no release is passed to the tax calculation.
			Umsatzsteuer = Abrechnung.UmsatzsteuerBerechnen(this, v);
		}

		public Eingang(decimal iD, decimal freigabeID, DateTime? abrechnungsdatum, decimal mandantenID, decimal geldeingangsmandantenID, String provisionsart,
			decimal umsatzsteuer, decimal vertragsID, decimal betrag, decimal gesellschaftenID, String UserName)
			: base(iD, freigabeID, abrechnungsdatum, mandantenID, geldeingangsmandantenID, provisionsart, umsatzsteuer, vertragsID, UserName)
		{
			Betrag = betrag;
			GesellschaftenID = gesellschaftenID;
		}

		public Eingang() : base()
		{
		}
	}

}
