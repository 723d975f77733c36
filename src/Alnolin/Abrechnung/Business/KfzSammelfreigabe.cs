/*
 * Differs from Sammelfreigabe only in Process. That method first runs the inherited processing and
 * then ProcessInPhasen, with the same connection and user name, in that order.
 */
using System.Data.Common;

namespace Alnolin.Abrechnung.Business;

public class KfzSammelFreigabe : Sammelfreigabe
{
    internal KfzSammelFreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art,
        string Provisionsart, DbConnection Connection) :
        base(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart)
    {
    }

    protected override void Process(DbConnection Connection, string Username)
    {
        base.Process(Connection, Username);
        ProcessInPhasen(Connection, Username);
    }
}
