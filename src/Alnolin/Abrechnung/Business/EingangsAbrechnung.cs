/*
 * Collects the incoming bookings of a contract-part settlement; callers append each
 * Eingangsbuchung through Add and read them back in order from Ergebnis.
 */
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business
{
    public class EingangsAbrechnung : VertragsTeilAbrechnung
    {
        public List<Eingangsbuchung> Ergebnis { get; private set; } = new List<Eingangsbuchung>();

        public EingangsAbrechnung(NormalAbrechnung a)
            : base(a)
        {
        }

        public void Add(Eingangsbuchung b)
        {
            this.Ergebnis.Add(b);
        }
    }
}
