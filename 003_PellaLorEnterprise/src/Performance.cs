/*
 * Keeps a static table of performance counters keyed by name, with keys compared ignoring case.
 */
using System;
using System.Collections;
using System.Diagnostics;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// Summary description for Performance.
	/// </summary>
	public class Performance
	{
		private const string PERF_CAT = "PellaLor Exchange Module";
		private static Hashtable smCounters;
		static Performance()
		{
			// The hash code provider and the comparer both ignore case, so hashing and equality
			// agree on names that differ only in case.
			smCounters = new Hashtable( new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
		}

		private static void CreateCategory()
		{
			CounterCreationDataCollection CCDC = new CounterCreationDataCollection();
			CounterCreationData CCD = new CounterCreationData();
			CCD.CounterType = PerformanceCounterType.ElapsedTime;
			CCD.CounterName = "Uptime";
			CCDC.Add(CCD);
		}

		public static PerformanceCounter GetCounter(string counterName, PerformanceCounterType counterType)
		{
			return null;
		}

		public static void AddCounter(string counterName, PerformanceCounter counter)
		{
			// Names compare without regard to case, so adding "Hits" after "HITS" throws rather
			// than replacing the first counter.
			if(!smCounters.ContainsKey(counterName))
			{
				smCounters.Add(counterName, counter);
			}
			else throw new Exception("Counter already exists");
		}

	}
}
