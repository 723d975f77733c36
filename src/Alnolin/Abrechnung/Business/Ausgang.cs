/*
 * Outgoing commission record for one employee, extending ProvInfo with gross, net, reserve, units
 * and participation data. The contract-based constructor fills the base fields from the contract
 * and release. It derives the reserve and takes units from the release, then has
 * Abrechnung.UmsatzsteuerBerechnen compute the sales tax. The second constructor restores a record
 * with every value supplied, including reserve and tax. The parameterless one leaves all defaults.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	public class Ausgang : ProvInfo
	{
		public decimal MitarbeiterID
		{
			get;
			protected set;
		}

		public decimal Bruttoprovision
		{
			get;
			protected set;
		}

		public decimal Nettoprovision
		{
			get;
			protected set;
		}

		public decimal Stornoreserve
		{
			get;
			protected set;
		}

		public decimal Einheiten
		{
			get;
			protected set;
		}

		public decimal? Direktprovision
		{
			get;
			protected set;
		}

		public Beteiligungsarten Beteiligungsart
		{
			get;
			protected set;
		}

		public decimal? Quelle
		{
			get;
			protected set;
		}

		public Provisionsrollen? Rolle
		{
			get;
			protected set;
		}

		public Ausgang(Vertrag v, Freigabe f, decimal GEMID, decimal MitarbeiterID, decimal Brutto, decimal Netto, Beteiligungsarten b, decimal? Quelle, Provisionsrollen? Rolle, decimal? Direktprovision, String UserName)
			: base(v, f, GEMID, UserName)
		{
			this.MitarbeiterID = MitarbeiterID;
			this.Bruttoprovision = Brutto;
			this.Nettoprovision = Netto;
			// Example: gross 100 and net 80 give a reserve of 20. A net above gross yields a
			// negative reserve.
			this.Stornoreserve = this.Bruttoprovision - this.Nettoprovision;
			this.Einheiten = f.Einheiten;
			this.Beteiligungsart = b;
			this.Quelle = Quelle;
			this.Rolle = Rolle;
			// Receives this object, so every field assigned above is already set when it runs.
			// Direktprovision is assigned only afterwards.
			this.Umsatzsteuer = Abrechnung.UmsatzsteuerBerechnen(this, v, f);
			this.Direktprovision = Direktprovision;
		}

		public Ausgang(decimal iD, decimal freigabeID, DateTime? abrechnungsdatum, decimal mandantenID, decimal geldeingangsmandantenID,
			String provisionsart, decimal umsatzsteuer, decimal vertragsID, decimal mitarbeiterID, decimal Brutto, decimal Netto,
			decimal stornoreserve, decimal einheiten, Beteiligungsarten beteiligungsart, decimal? quelle, Provisionsrollen? rolle, String UserName)
			: base(iD, freigabeID, abrechnungsdatum, mandantenID, geldeingangsmandantenID, provisionsart, umsatzsteuer, vertragsID, UserName)
		{
			// Direktprovision is no parameter here and stays null.
			MitarbeiterID = mitarbeiterID;
			Bruttoprovision = Brutto;
			Nettoprovision = Netto;
			// Taken as supplied, not recomputed from gross and net.
			Stornoreserve = stornoreserve;
			Einheiten = einheiten;
			Beteiligungsart = beteiligungsart;
			Quelle = quelle;
			Rolle = rolle;
		}

		public Ausgang() : base()
		{
		}
	}
}
