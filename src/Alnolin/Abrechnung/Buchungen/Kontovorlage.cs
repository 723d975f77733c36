/*
 * Expands account-number templates, and loads or stores lists of account definitions as XML. A
 * Kontovorlage holds one template text and its kind (gross, net or cancellation reserve). Konto
 * keeps arrays of debit (Soll) and credit (Haben) templates. ArtenKonto picks the one template of
 * a kind from each array, and ArtenKonten expands both with a placeholder dictionary into two
 * finished strings. The HIC subclasses read and write whole lists through XmlSerializer under the
 * root ArrayOfKonto, registering their subtypes so each element keeps its concrete type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BJ.Sys;
using System.IO;
using System.Text.RegularExpressions;


namespace Alnolin.Abrechnung.Buchungen
{
  public class Kontovorlage
  {
    public enum Arten { Brutto, Netto, Stornoreserve }
    
    /// <summary>
    /// The template is serialized as the element's text content, while Art becomes an attribute of
    /// the same Soll or Haben element.
    /// </summary>
    [XmlText]
    public string Vorlage { get; set; }

    [XmlAttribute]
    public Arten Art { get; set; }

    /// <summary>
    /// Matches a brace pair with no braces inside and captures the text between them, which holds a
    /// key and an optional width after '#'.
    /// </summary>
    static readonly Regex re = new Regex(@"\{([^{}]*)\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches come from the original template, but replacements are made on the growing result.
    /// string.Replace swaps every copy of a placeholder at once, so a repeated placeholder is done
    /// on its first match. A null Vorlage makes Regex.Matches throw ArgumentNullException.
    /// </summary>
    public string Expand(IDictionary<string, string> Ersatzliste)
    {
      string rt = Vorlage;
      var ms = re.Matches(Vorlage);
      foreach (Match m in ms)
      {
        string[] val = m.Groups[1].Value.Split(new[] { '#' });
        if (val.Length == 0)
          continue;
        string k = val[0];
        // An unknown key leaves its placeholder in the result unchanged.
        if (!Ersatzliste.ContainsKey(k))
          continue;

        // Only the text after the first '#' is read as the width. If int.TryParse fails, the
        // placeholder stays as it is. For example, {Nr#6} passes width 6 and fill character '0' to
        // Pad together with the value of Nr.
        if (val.Length > 1)
        {
          var padd = val[1];
          int width = 0;
          if (int.TryParse(padd, out width))
          {
            rt = rt.Replace(m.Value, Ersatzliste[k].Pad(width, '0', true));
          }
        }
        else
        {
          rt = rt.Replace(m.Value, Ersatzliste[k]);
        }
      }
      return rt;
    }
  }

  public struct ArtenKonto
  {
    public Kontovorlage Soll { get; set; }
    public Kontovorlage Haben { get; set; }

    public ArtenKonto(Kontovorlage[] Solls, Kontovorlage[] Habens, Kontovorlage.Arten Art)
    {
      // SingleOrDefault gives null when no template of this kind exists, and throws
      // InvalidOperationException when two or more do.
      Soll = Solls.SingleOrDefault(k => k.Art == Art);
      Haben = Habens.SingleOrDefault(k => k.Art == Art);
    }

    public ArtenKonten Expand(IDictionary<string, string> p) => new ArtenKonten(this, p);
  }
  public struct ArtenKonten
  {
    public string Soll { get; set; }
    public string Haben { get; set; }

    public ArtenKonten(ArtenKonto ak, IDictionary<string, string> p)
    {
      // A missing template gives a null string rather than an exception.
      Soll = ak.Soll?.Expand(p);
      Haben = ak.Haben?.Expand(p);
    }
  }

  public abstract class Konto
  {
    public bool USt { get; set; }
    [XmlElement("Soll")]
    public Kontovorlage[] Soll { get; set; }
    [XmlElement("Haben")]
    public Kontovorlage[] Haben { get; set; }

    /// <summary>
    /// The credit side is the default. Unlike ArtenKonto, this allows duplicates of a kind and
    /// returns the first one. A side with no match gives null.
    /// </summary>
    public Kontovorlage this[Kontovorlage.Arten Art, bool Haben = true]
    {
      get
      {
        Kontovorlage[] kvl = Haben ? this.Haben : Soll;
        foreach (Kontovorlage k in kvl)
        {
          if (k.Art == Art)
            return k;
        }
        return null;
      }
    }

    public ArtenKonto NettoKonto => new ArtenKonto(Soll, Haben, Kontovorlage.Arten.Netto);
    public ArtenKonto BruttoKonto => new ArtenKonto(Soll, Haben, Kontovorlage.Arten.Brutto);
    public ArtenKonto StoResKonto => new ArtenKonto(Soll, Haben, Kontovorlage.Arten.Stornoreserve);

    public ArtenKonten NettoKonten(IDictionary<string, string> p) => NettoKonto.Expand(p);
    public ArtenKonten BruttoKonten(IDictionary<string, string> p) => BruttoKonto.Expand(p);
    public ArtenKonten StoResKonten(IDictionary<string, string> p) => StoResKonto.Expand(p);
  }

  public class ProvKonto : Konto
  {
    public bool Kleinunternehmer { get; set; }
  }

  public class HICProvKonto : ProvKonto
  {
    public HICKategorien Kategorie { get; set; }
    public static IEnumerable<HICProvKonto> Load(string Filename)
    {
      Type[] zusatztypen = new[] { typeof(ProvKonto), typeof(HICProvKonto) };
      XmlSerializer xml = new XmlSerializer(typeof(List<Konto>), null, zusatztypen, new XmlRootAttribute("ArrayOfKonto"), null);
      object o = null;
      using (FileStream fstr = new FileStream(Filename, FileMode.Open))
        o = xml.Deserialize(fstr);

      // Cast is deferred, so an element that is not an HICProvKonto throws InvalidCastException
      // only when the result is enumerated, not here.
      return ((List<Konto>)o).Cast<HICProvKonto>(); 
    }

    /// <summary>
    /// Uses the same root name and extra types as Load, so stored files read back the same way.
    /// FileMode.Create overwrites an existing file.
    /// </summary>
    public static void Store(string Filename, List<Konto> l)
    {
      Type[] zusatztypen = new[] { typeof(ProvKonto), typeof(HICProvKonto) };
      XmlSerializer xml = new XmlSerializer(typeof(List<Konto>), null, zusatztypen, new XmlRootAttribute("ArrayOfKonto"), null);
      using (FileStream fstr = new FileStream(Filename, FileMode.Create))
        xml.Serialize(fstr, l);
    }
  }

  public class GEKonto : Konto
  {
  }

  public class HICGEKonto : GEKonto
  {
    public HICKategorien Kategorie { get; set; }
    /// <summary>
    /// Works like HICProvKonto.Load, but registers the GE subtypes instead of the Prov ones.
    /// </summary>
    public static IEnumerable<HICGEKonto> Load(string Filename)
    {
      Type[] zusatztypen = new[] { typeof(GEKonto), typeof(HICGEKonto) };
      XmlSerializer xml = new XmlSerializer(typeof(List<Konto>), null, zusatztypen, new XmlRootAttribute("ArrayOfKonto"), null);
      object o = null;
      using (FileStream fstr = new FileStream(Filename, FileMode.Open))
        o = xml.Deserialize(fstr);

      return ((List<Konto>)o).Cast<HICGEKonto>();
    }

    public static void Store(string Filename, List<Konto> Konten)
    {
      Type[] zusatztypen = new[] { typeof(GEKonto), typeof(HICGEKonto) };
      XmlSerializer xml = new XmlSerializer(typeof(List<Konto>), null, zusatztypen, new XmlRootAttribute("ArrayOfKonto"), null);
      using (FileStream fstr = new FileStream(Filename, FileMode.Create))
        xml.Serialize(fstr, Konten);
    }

    public override string ToString()
    {
      // For example, Kategorie value K with USt set gives "K mit USt".
      return $"{Kategorie} {(USt ? "mit" : "ohne")} USt";
    }
  }
}
