/*
 * Data holder pairing a VID with a timestamp and a string dictionary.
 */
using System;
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business;

internal class CacheElement
{
	public decimal VID { get; set; }
	public DateTime Update { get; set; }
	public Dictionary<string, string> VKonstanten { get; set; }
}
