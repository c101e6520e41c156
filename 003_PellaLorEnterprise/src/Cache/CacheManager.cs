/*
 * Keeps string-keyed objects in memory through one process-wide instance, pairing each entry with
 * an expiry rule stored under the same key in a second dictionary. Add stores the value and its
 * rule. The indexer checks the rule and refreshes sliding rules on each hit. A background thread,
 * started with the instance, removes expired entries through Remove every ten seconds. Whenever
 * both dictionaries are locked at once, cacheData is taken before dataExpires.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;
using PellaLor.Enterprise;

namespace PellaLor.Enterprise.Cache
{
	public class CacheManager
	{
		/// <summary>
		/// Created on the first read of Current and never replaced.
		/// </summary>
		private static CacheManager manager;
		/// <summary>
		/// The false argument makes keys case-sensitive; holds the cached values.
		/// </summary>
		private HybridDictionary cacheData;
		/// <summary>
		/// Uses the same keys as cacheData, each mapped to the IExpires rule for that entry.
		/// </summary>
		private HybridDictionary dataExpires;
		private Thread expireThread;
		
		#region Signleton Instance
		
		/// <summary>
		/// Private, so the only instance comes from Current; as a background thread, the sweeper
		/// does not keep the process alive.
		/// </summary>
		private CacheManager()
		{
			cacheData = new HybridDictionary(false);
			dataExpires = new HybridDictionary(false);
			
			expireThread = new Thread(new ThreadStart(RemoveExpired));
			expireThread.Name = "CacheManagerExpireThread";
			expireThread.IsBackground = true;
			expireThread.Start();
		}
		
		/// <summary>
		/// Builds the instance lazily under a lock on the type, so concurrent first calls share one
		/// instance and one sweep thread.
		/// </summary>
		public static CacheManager Current
		{
			get
			{
				lock(typeof(CacheManager))
				{
					if (manager == null) 
					{
						manager = new CacheManager();
					}
					return manager;
				}
			}
		}
		
		#endregion
		
		#region Add delegate
		
		/// <summary>
		/// Expects the key to be absent from both dictionaries, because HybridDictionary.Add throws
		/// on a duplicate; the public Add overloads remove it first. Notify starts a sliding rule's
		/// window at insertion.
		/// </summary>
		private void AddInternal(
			string key, 
			object value,
			IExpires expires
			)
		{
			lock(cacheData)
			{
				cacheData.Add(key, value);
			}

			lock(dataExpires)
			{
				expires.Notify();
				dataExpires.Add(key, expires);
			}
		}
		#endregion
		
		#region Add functions
		
		/// <summary>
		/// Replaces any entry under the same key; the value counts as expired once the local clock
		/// reaches expires.
		/// </summary>
		public void Add(string key, object value, DateTime expires)
		{
			lock(cacheData)
			{
				if (cacheData.Contains(key)) {
					Remove(key);
				}
				
				AddInternal(key, value, new ExpireAbsolute(expires));
			}
		}
		
		/// <summary>
		/// The entry stays live as long as it is read at least once per expiresIn; for example, 90
		/// seconds becomes maxSeconds 90.
		/// </summary>
		public void Add(string key, object value, TimeSpan expiresIn)
		{
			lock(cacheData)
			{
				if (cacheData.Contains(key)) {
					Remove(key);
				}
				
				AddInternal(key, value, new ExpireSliding(expiresIn));
			}
		}
		
		#endregion
		
		#region Remove function
		
		/// <summary>
		/// A key missing from either dictionary is simply ignored there.
		/// </summary>
		public void Remove(string key)
		{
			lock(cacheData)
			{
				cacheData.Remove(key);
			
				lock(dataExpires)
				{
					dataExpires.Remove(key);
				}
			}
		}
		
		public void RemoveStartingWith(string prefix)
		{
			ArrayList keys = new ArrayList();
			lock(cacheData)
			{
				// Keys are copied out first because removing from cacheData while enumerating its
				// Keys would throw; each Remove then takes the lock again.
				foreach (string key in cacheData.Keys) if (key.StartsWith(prefix)) keys.Add(key);
			}
			foreach (string key in keys) Remove(key);
		}
		
		#endregion
		
		#region default indexer
		/// <summary>
		/// Returns null both for a missing key and for an expired one that the sweep has not yet
		/// deleted; a live hit on a sliding rule restarts its window.
		/// </summary>
		public object this[string key]
		{
			get
			{
				lock(cacheData)
				{
					if (cacheData.Contains(key)) {
						if (dataExpires.Contains(key)) {
							if (((IExpires)dataExpires[key]).IsExpired) {							
								return null;
							} else {
								((IExpires)dataExpires[key]).Notify();
							}
						}
						return cacheData[key];
					} else {
						return null;
					}
				}
			}
		}
		#endregion
		
		#region Expire Timer function
		
		/// <summary>
		/// Gathers expired keys under the dataExpires lock, removes them after releasing it, then
		/// sleeps 10 seconds, so an entry can linger up to about that long after expiring.
		/// </summary>
		private void RemoveExpired()
		{
			try
			{
				ArrayList expiredKeys = new ArrayList();
				
				while (true) {
					
					lock(dataExpires)
					{
						foreach (DictionaryEntry data in dataExpires)
						{
							// A null rule counts as expired.
							if (data.Value == null || ((IExpires)data.Value).IsExpired) {
								expiredKeys.Add(data.Key);
							}
						}
					}
					
					for (int i=0; i<expiredKeys.Count; i++)
					{
						Remove(expiredKeys[i].ToString());
					}
					
					expiredKeys.Clear();
					
					Thread.Sleep(10000);
				}
			}
			catch (Exception ex) {
				// Any exception ends the loop and the thread, so no further sweeps run; the
				// exception is only published.
				ExceptionManager.Publish(ex);
			}
		}
		#endregion
		
		#region IExpires
		
		internal interface IExpires
		{
			void Notify();
			bool IsExpired {
				get;
			}
		}
		#endregion
	
		#region ExpireAbsolute
		
		/// <summary>
		/// A fixed deadline; Notify does nothing, so reads never extend it.
		/// </summary>
		internal class ExpireAbsolute : IExpires
		{
			private DateTime expireDate;
			
			public ExpireAbsolute(DateTime expire)
			{
				this.expireDate = expire;
			}
			
			public void Notify()
			{
			}
			
			public bool IsExpired
			{
				get
				{
					return DateTime.Now >= expireDate;
				}
			}
		}
		
		#endregion
		
		#region ExpireSliding
		
		/// <summary>
		/// Expired once more than maxSeconds have passed since the last Notify; the strict
		/// comparison keeps an entry at exactly maxSeconds live.
		/// </summary>
		internal class ExpireSliding : IExpires
		{
			private DateTime lastAccessed = DateTime.Now;
			private int maxSeconds = 0;
			
			public ExpireSliding(int seconds)
			{
				this.maxSeconds = seconds;
			}
			public ExpireSliding(int minutes, int seconds)
			{
				this.maxSeconds = (minutes * 60) + seconds;
			}
			/// <summary>
			/// Example: 1 h, 2 min, 3 s gives ((1*60+2)*60)+3 = 3723 seconds.
			/// </summary>
			public ExpireSliding(int hours, int minutes, int seconds)
			{
				this.maxSeconds = (((hours * 60) + minutes) * 60) + seconds;
			}
			
			/// <summary>
			/// TotalSeconds is rounded to a whole number, so 90.4 seconds becomes 90; a span beyond
			/// int range makes the conversion throw.
			/// </summary>
			public ExpireSliding(TimeSpan expires)
			{
				this.maxSeconds = System.Convert.ToInt32(expires.TotalSeconds);
			}
			
			public void Notify()
			{
				lastAccessed = DateTime.Now;
			}			
			
			public bool IsExpired
			{
				get
				{
					return ((DateTime.Now - lastAccessed).TotalSeconds) > maxSeconds;
				}
			}
		}
		
		#endregion
	}
}
