/*
 * Lets derived classes report progress to subscribers by raising Progress through OnProgress with
 * a count, current position and VID.
 */
namespace Alnolin.Abrechnung.Business
{
    public class ProgressEventArgs : EventArgs
    {
        public int Count { get; set; }
        public int Current { get; set; }
        public decimal VID { get; set; }
    }

    public class Base
    {
        public event EventHandler<ProgressEventArgs>? Progress;

        protected virtual void OnProgress(ProgressEventArgs e)
        {
            Progress?.Invoke(this, e);
        }
    }
}
