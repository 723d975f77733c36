using System;

namespace Alnolin.Abrechnung.Business
{
	public class Ausgangsstorno : Ausgang
	{
		public String StornierteProvisionsart { get; set; }

		/// <summary>
		/// Gross and net are scaled by Faktor, so the reserve scales with them. Direktprovision is
		/// passed as null, so it stays null.
		/// </summary>
		public Ausgangsstorno(Vertrag v, Freigabe f, Ausgang AltProvision, decimal Faktor, String UserName)
			: base(v, f, AltProvision.GeldeingangsmandantenID, AltProvision.MitarbeiterID, AltProvision.Bruttoprovision * Faktor, AltProvision.Nettoprovision * Faktor, AltProvision.Beteiligungsart,
				AltProvision.Quelle, AltProvision.Rolle, Direktprovision: null, UserName: UserName)
		{
			// Provisionsart comes from f, so the reversed record's kind is kept here.
			StornierteProvisionsart = AltProvision.Provisionsart;
			// Replaces f.Einheiten with the old units times Faktor.
			Einheiten = AltProvision.Einheiten * Faktor;
			MandantenID = AltProvision.MandantenID;
		}

		public Ausgangsstorno() : base()
		{
		}
	}
}
