/*
 * Holds the results of a commission run as a tree. A MandantenAbrechnung collects one
 * VertragsAbrechnung per contract, which is a normal, a cancellation (Storno) or an error result.
 * NormalAbrechnung owns partial calculations (team, incoming, override, flat-rate) that reach the
 * contract, release and formula through their Parent. Messages from Melden(string) are stored at
 * each level and passed up the Parent chain. Bookings and errors are gathered upward on every read
 * into fresh lists.
 */
namespace Alnolin.Abrechnung.Business;

public abstract class BaseAbrechnung
{
	/// <summary>
	/// Null for the root; Melden forwards along it, and VertragsTeilAbrechnung casts it to
	/// NormalAbrechnung.
	/// </summary>
	protected internal readonly BaseAbrechnung? Parent;
	private readonly List<string> Meldungen = new();

	protected BaseAbrechnung(BaseAbrechnung? parent = null)
	{
		Parent = parent;
	}

	public List<string> GetMeldungen()
	{
		// Returns a copy, so callers cannot change the stored messages.
		return new List<string>(Meldungen);
	}

	internal virtual void Melden(int Meldung)
	{
		// The int overload has no implementation here; any call that reaches this base version
		// throws.
		throw new NotImplementedException("Melden(int) aus Abrechnungsdaten darf nicht direkt aufgerufen werden!");
	}

	internal virtual void Melden(string Meldung)
	{
		Meldungen.Add(Meldung);
		// A message is stored at every level, so one raised in a TeamAbrechnung under a
		// NormalAbrechnung whose parent is a MandantenAbrechnung ends up in all three lists.
		Parent?.Melden(Meldung);
	}

}

public class MandantenAbrechnung : BaseAbrechnung
{
	public readonly List<VertragsAbrechnung> Vertraege = new();

	public MandantenAbrechnung() : base(null) { }

	public void Add(VertragsAbrechnung va)
	{
		Vertraege.Add(va);
	}

	public Dictionary<Freigabe, (Vertrag, Exception, string)> Fehler
	{
		get
		{
			// Built fresh on each read and keyed by release, so contracts sharing a Freigabe merge
			// into one entry.
			Dictionary<Freigabe, (Vertrag, Exception, string)> Fehler = new();
			foreach (VertragsAbrechnung v in Vertraege)
				foreach ((Exception, string) Fehlermeldung in v.GetFehler())
					// Several errors of one release share its entry: the first exception, the messages line by line.
					Fehler[v.freigabe] = Fehler.TryGetValue(v.freigabe, out var bisher)
						? (v.vertrag, bisher.Item2, bisher.Item3 + Environment.NewLine + Fehlermeldung.Item2)
						: (v.vertrag, Fehlermeldung.Item1, Fehlermeldung.Item2);

			return Fehler;
		}
	}

	/// <summary>
	/// Flattens all contracts again on every access.
	/// </summary>
	public List<ProvInfo> Buchungen => Vertraege.SelectMany(va => va.Buchungen).ToList();
	public List<Eingang> Eingaenge => Vertraege.SelectMany(va => va.Eingaenge).ToList();
	public List<Ausgang> Ausgaenge => Vertraege.SelectMany(va => va.Ausgaenge).ToList();

}


public abstract class VertragsAbrechnung : BaseAbrechnung
{
	public readonly Vertrag vertrag;
	public readonly Freigabe freigabe;
	public string Username { get; }

	public VertragsAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent = null) : this(vertrag, freigabe, Parent, "Abrechnung")
	{ }

	private List<(Exception, string)> Fehler = new();

	public VertragsAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung Parent, string Username) : base(Parent)
	{
		this.vertrag = vertrag;
		this.freigabe = freigabe;
		this.Username = Username;
	}

	/// <summary>
	/// An error result counts as failed even when its error list is empty.
	/// </summary>
	internal bool IstErfolgreich => this is not FehlerAbrechnung && Fehler.Count == 0;

	public void AddFehler(Exception ex, string Meldung)
	{
		Fehler.Add((ex, Meldung));
	}

	public List<(Exception, string)> GetFehler()
	{
		return new List<(Exception, string)>(Fehler);
	}

	public List<ProvInfo> Buchungen
	{
		get
		{
			List<ProvInfo> list = new List<ProvInfo>();
			// Storno results contribute their Ergebnis, and normal results contribute incoming
			// then outgoing bookings; error results yield an empty list.
			switch (this)
			{
				case StornoAbrechnung s:
					list.AddRange(s.Ergebnis);
					break;
				case NormalAbrechnung n:
					list.AddRange(n.Einnahmen);
					list.AddRange(n.Ausgaben);
					break;
			}
			return list;
		}
	}
	public List<Eingang> Eingaenge => Buchungen.OfType<Eingang>().ToList();
	public List<Ausgang> Ausgaenge => Buchungen.OfType<Ausgang>().ToList();
}



public class NormalAbrechnung : VertragsAbrechnung
{
	/// <summary>
	/// Keyed by team number 1 or 2; Dictionary.Add throws if DoTeams runs twice on one instance.
	/// </summary>
	private readonly Dictionary<int, TeamAbrechnung> Teams = new();
	private EingangsAbrechnung Eingang;
	private OverrideAbrechnung Override;
	private PauschalAbrechnung Pauschal;

	public Provisionsformel provisionsformel;
	public decimal Erfolgsprovision;
	public decimal Verwaltungsprovision;
	public decimal SummeDirektProvision;

	//Konstruktoren
	public NormalAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung? Parent = null) : base(vertrag, freigabe, Parent) { }
	public NormalAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung? Parent, string Username) : base(vertrag, freigabe, Parent, Username) { }

	//Öffentliche Eigenschaften

	public List<Eingangsbuchung> Einnahmen
	{
		get
		{
			// Empty until DoEingang has run for an EAP release.
			if (this.Eingang == null)
				return new List<Eingangsbuchung>();
			return new List<Eingangsbuchung>(this.Eingang.Ergebnis);
		}
	}
	public List<Ausgangsbuchung> Ausgaben
	{
		get
		{
			List<Ausgangsbuchung> Ergebnis = new List<Ausgangsbuchung>();

			void Add(IEnumerable<Ausgangsbuchung> Buchungen)
			{
				if (Buchungen != null)
					Ergebnis.AddRange(Buchungen);
			}

			// Order is teams, then override, then flat-rate; parts never created are skipped.
			foreach (TeamAbrechnung team in Teams.Values)
				Add(team?.Ergebnis);

			Add(Override?.Ergebnis);
			Add(Pauschal?.Ergebnis);
			return Ergebnis;
		}
	}

	//Berechnungsfunktionen

	internal void DoEingang(decimal holdingMandant, Vertrag v, decimal Gesellschaft)
	{
		if (freigabe.IsEAP)
		{
			DoEingangInternal();
		}
		else
		{
			Melden("Da die Provisionsart nicht EAP ist, wird der Eingang nicht verteilt (AB-45)");
		}

		void DoEingangInternal()
		{
			Melden("Der Eingang wird nun verteilt");
			Eingang = new EingangsAbrechnung(this);

			// Splitting needs both a differing holding client and a non-normal formula; either
			// alone takes the single-booking path.
			bool UnterschiedlicheMandanten = holdingMandant != freigabe.Abrechnungsmandant;
			bool NichtNormal = !provisionsformel.IsNormal;
			bool unnormal = UnterschiedlicheMandanten && NichtNormal;

			if (unnormal)
				VerarbeiteVereinnahmtUnnormal();
			else
				VerarbeiteVereinnahmt();
		}

		void VerarbeiteVereinnahmtUnnormal()
		{
			// Example: Team1 100, Team2 50, Direkt 20, Verwaltung 10, Override 30 gives 120 here
			// and 40 for the holding client, the same 160 that VerarbeiteVereinnahmt would book in
			// one entry.
			Eingangsbuchung Buchung = new Eingangsbuchung(v,
				freigabe,
				provisionsformel.Geldeingangsmandant,
				freigabe.Team1Betrag + freigabe.Team2Betrag - SummeDirektProvision - Verwaltungsprovision,
				Gesellschaft,
				Username);
			Eingang.Add(Buchung);

			Eingangsbuchung eBuchung2 = new Eingangsbuchung(v,
				freigabe,
				provisionsformel.Geldeingangsmandant,
				freigabe.Override + Verwaltungsprovision,
				Gesellschaft,
				holdingMandant,
				Username);
			Eingang.Add(eBuchung2);

			Eingang.Melden("Der Holdingmandant unterscheidet sich vom Abrechnungsmandanten oder die Verteilungsart " +
				"ist nicht \"Normal\"; daher wird der Override auf Abrechnungs- und Holdingmandanten aufgeteilt.");

			return;
		}
		void VerarbeiteVereinnahmt()
		{
			// Override + Team1 + Team2 - Direkt, booked entirely to the incoming client.
			Eingangsbuchung Buchung = new Eingangsbuchung(v,
				freigabe,
				provisionsformel.Geldeingangsmandant,
				freigabe.Override + freigabe.Team1Betrag + freigabe.Team2Betrag - SummeDirektProvision,
				Gesellschaft,
				Username);
			Eingang.Add(Buchung);

			Eingang.Melden("Der Abrechnungsmandant entspricht dem Holdingmandant oder die Verteilungsart " +
				"ist \"Normal\"; daher wurde der gesamte Eingang auf den Abrechnungsmandanten gebucht.");
		}
	}
	internal void DoTeams()
	{
		Melden("Team 1 wird nun verteilt");
		TeamVerteilen(1);
		// Team 1 is always distributed; Team 2 is distributed only when its amount is non-zero.
		if (freigabe.Team2Betrag != 0m)
		{
			Melden("Team 2 wird nun verteilt");
			TeamVerteilen(2);
		}

		void TeamVerteilen(int TeamNr)
		{
			TeamAbrechnung Team = new TeamAbrechnung(this);
			// Registered before Setup, so Ausgaben includes this team even if distribution stops
			// early.
			Teams.Add(TeamNr, Team);
			Team.Setup(TeamNr);
			for (int i = 0; i < Team.Vorgesetzte.Count; i++)
			{
				FdlAbrechnung Fdl = Team.GetEineNeueLeereFdlAbrechnung(TeamNr);

				// A failed setup leaves TeamVerteilen entirely, skipping the remaining superiors
				// and AssertBankNotGesprengt.
				if (!Fdl.Setup(Team.Vorgesetzte[i]))
					return;

				// All-zero superiors are neither checked nor booked, and they do not trigger the
				// NurAV stop.
				if (!Fdl.IsAllesNull())
				{
					Fdl.CheckErfolgskonto();
					Fdl.CheckAusgeschieden();
					Fdl.CheckDv();

					Team.Buche(Fdl, TeamNr);
					Team.CheckZufuehrer(Fdl);

					// With NurAV, only the first superior with non-zero values is booked; break
					// still reaches the assertion below.
					if (provisionsformel.IsNurAV)
					{
						Team.Melden("Wegen der Verteilungsart \"" + provisionsformel.Verteilungsart + "\" endet die Verteilung hier.");
						break;
					}
				}
			}

			// AB-681: Immerhin die Kasse sollte noch einen Rest.
			Team.AssertBankNotGesprengt();
		}
	}
	internal void DoOverride()
	{
		// With no override, the Override field stays null and Ausgaben skips it.
		if (freigabe.Override == 0m)
			return;
		Melden("Override wird nun verteilt");
		Override = new OverrideAbrechnung(this);
		Override.Add();
	}
	internal void DoPauschal()
	{
		// Runs unconditionally, unlike the override step.
		Pauschal = new PauschalAbrechnung(this);
		Pauschal.Setup();
		Pauschal.BucheProvision();
	}
}







public class FehlerAbrechnung : VertragsAbrechnung
{
	public Exception ex;

	public FehlerAbrechnung(Vertrag vertrag, Freigabe freigabe, Exception ex, string? Meldung = null) : this(vertrag, freigabe, ex, Meldung, "Abrechnung")
	{ }

	/// <summary>
	/// No parent, so its messages reach no other result; an error entry is added only when Meldung
	/// is given.
	/// </summary>
	public FehlerAbrechnung(Vertrag vertrag, Freigabe freigabe, Exception ex, string? Meldung, string Username) : base(vertrag, freigabe, null!, Username)
	{
		this.ex = ex;
		if (Meldung != null)
			AddFehler(ex, Meldung);
	}
}



public class StornoAbrechnung : VertragsAbrechnung
{
	public List<ProvInfo> Ergebnis { get; private set; } = new List<ProvInfo>();
	private decimal Faktor;
	public StornoAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung? Parent = null) : this(vertrag, freigabe, Parent, "Abrechnung")
	{ }

	public StornoAbrechnung(Vertrag vertrag, Freigabe freigabe, BaseAbrechnung? Parent, string Username) : base(vertrag, freigabe, Parent, Username)
	{
		// Example: 40 percent gives -0.4, applied to each reversed old booking; a missing
		// percentage gives 0.
		Faktor = -freigabe.Stornoprozente.GetValueOrDefault() / 100;
	}

	public void Add(Eingangsstorno s)
	{
		this.Ergebnis.Add(s);
	}

	public void Add(Ausgangsstorno s)
	{
		this.Ergebnis.Add(s);
	}

	public void AddStorniert(Eingang AltProvision)
	{
		Add(new Eingangsstorno(vertrag, freigabe, AltProvision, Faktor, Username));
	}

	public void AddStorniert(Ausgang AltProvision)
	{
		Add(new Ausgangsstorno(vertrag, freigabe, AltProvision, Faktor, Username));
	}
}

public abstract class VertragsTeilAbrechnung : BaseAbrechnung
{
	/// <summary>
	/// Null when the parent is not a NormalAbrechnung; v, f and g dereference it without a check.
	/// </summary>
	protected internal NormalAbrechnung? Abrechnung => Parent as NormalAbrechnung;
	protected internal Vertrag v => this.Abrechnung.vertrag;
	protected internal Freigabe f => this.Abrechnung.freigabe;
	protected internal Provisionsformel g => this.Abrechnung.provisionsformel;

	public VertragsTeilAbrechnung(BaseAbrechnung Parent) : base(Parent) { }
}
