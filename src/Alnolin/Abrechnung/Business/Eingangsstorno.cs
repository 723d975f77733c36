/*
 * Reversal of an Eingang whose amount and tax are scaled by Faktor, keeping the old record's
 * mandants and company.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	public class Eingangsstorno : Eingang
	{
		/// <summary>
		/// Uses "Abrechnung" as the user name.
		/// </summary>
		public Eingangsstorno(Vertrag v, Freigabe f, Eingang AltProvision, decimal Faktor) : this(v, f, AltProvision, Faktor, "Abrechnung")
		{ }

		public Eingangsstorno(Vertrag v, Freigabe f, Eingang AltProvision, decimal Faktor, String UserName)
			: base(v, f, AltProvision.GeldeingangsmandantenID, AltProvision.Betrag * Faktor, AltProvision.GesellschaftenID, UserName)
		{
			MandantenID = AltProvision.MandantenID;
			// Replaces the tax the base computed. Example: old tax 19 and Faktor 0.5 give 9.5.
			Umsatzsteuer = AltProvision.Umsatzsteuer * Faktor;
		}

		public Eingangsstorno() : base()
		{
		}
	}
}
