/*
 * Common base for incoming and outgoing commission records: release, mandants, kind, tax, contract
 * and user. The first constructor copies values from a contract and release and leaves ID and
 * Umsatzsteuer at zero for derived classes or callers to set. The second sets every field directly
 * from supplied values.
 */
using System;

namespace Alnolin.Abrechnung.Business
{
	public class ProvInfo
	{
		/// <summary>
		/// Only ID has a public setter, so it can be assigned after construction.
		/// </summary>
		public decimal ID
		{
			get;
			set;
		}

		public decimal FreigabeID
		{
			get;
			protected set;
		}

		public DateTime? Abrechnungsdatum
		{
			get;
			protected set;
		}

		public decimal MandantenID
		{
			get;
			protected set;
		}

		public decimal GeldeingangsmandantenID
		{
			get;
			protected set;
		}

		public String Provisionsart
		{
			get;
			protected set;
		}

		public decimal Umsatzsteuer
		{
			get;
			protected set;
		}

		public decimal VertragsID
		{
			get;
			protected set;
		}

		public String Username
		{
			get; protected set;
		}

		public ProvInfo(Vertrag v, Freigabe f, decimal GEMID, String UserName)
		{
			// A release without an ID yields -1 here.
			FreigabeID = f.ID ?? -1;
			Abrechnungsdatum = f.Abrechnungsdatum;
			MandantenID = f.Abrechnungsmandant;
			GeldeingangsmandantenID = GEMID;
			Provisionsart = f.Provisionsart;
			VertragsID = v.ID;

			Username = UserName;
		}

		public ProvInfo(decimal iD, decimal freigabeID, DateTime? abrechnungsdatum, decimal mandantenID, decimal geldeingangsmandantenID,
			String provisionsart, decimal umsatzsteuer, decimal vertragsID, String UserName)
		{
			ID = iD;
			FreigabeID = freigabeID;
			Abrechnungsdatum = abrechnungsdatum;
			MandantenID = mandantenID;
			GeldeingangsmandantenID = geldeingangsmandantenID;
			Provisionsart = provisionsart;
			Umsatzsteuer = umsatzsteuer;
			VertragsID = vertragsID;

			Username = UserName;
		}

		public ProvInfo()
		{
		}
	}
}
