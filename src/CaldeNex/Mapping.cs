/*
 * Holds a serializable pair of strings, ProvAlnolin and ProvGesellschaft, both set by the
 * constructor and still writable afterwards through their public setters.
 */
using System;

namespace CaldeNex
{
    [Serializable]
    public class Mapping
    {
        public string ProvAlnolin { get; set; }
        public string ProvGesellschaft { get; set; }

        public Mapping(string ProvAlnolin, string ProvGesellschaft)
        {
            this.ProvAlnolin = ProvAlnolin;
            this.ProvGesellschaft = ProvGesellschaft;
        }
    }


}
