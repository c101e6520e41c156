/*
 * Process-wide cache of objects under case-insensitive string keys, reached through static Add and
 * Get, which route to one lazily created instance. Each entry carries either an absolute deadline
 * or a lifetime measured from its last use. An hourly timer, which fires on a thread-pool thread,
 * removes expired entries; Get does not check expiry itself.
 */
using System;
using System.Timers;
using System.Collections;

namespace PellaLor.Enterprise.Common.Cache
{
	public sealed class ObjectCache
	{
		#region Variables definition
		private static ObjectCache cacheObject;
		/// <summary>
		/// The case-insensitive hash and comparer make "Key" and "key" name the same entry.
		/// </summary>
		private Hashtable cacheItems = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
		/// <summary>
		/// 3600000 ms is one hour between sweeps; the constructor starts the timer.
		/// </summary>
		private System.Timers.Timer cacheTimer = new System.Timers.Timer(3600000);
		#endregion
		
		#region Object definition
		private enum CacheItemType
		{
			adCacheAbsolute = 0,
			adCacheRelative = 1
		}
		
		private class CacheItem
		{
			public CacheItemType CacheType;
			/// <summary>
			/// Absolute items compare now against Expires as a tick count; relative items compare
			/// against LastUsed plus Expires. Example: a 5-minute lifetime is 3,000,000,000 ticks,
			/// so an item last used at 10:00 expires just after 10:05.
			/// </summary>
			public bool Expired
			{
				get
				{
					if (this.CacheType == CacheItemType.adCacheAbsolute) 
					{
						return (DateTime.Now.Ticks > this.Expires);
					}
					else
					{
						return (DateTime.Now.Ticks > (this.LastUsed.Ticks + this.Expires));
					}
				}
			}
			
			private Object _data = null;
			/// <summary>
			/// Its meaning depends on CacheType: a point in time for absolute items, a span for
			/// relative ones, both in 100-ns ticks.
			/// </summary>
			public long Expires = 0;
			public DateTime LastUsed = DateTime.Now;

			public CacheItem(CacheItemType type, long expires, object data)
			{
				this.CacheType = type;
				this.Expires = expires;
				this._data = data;
			}

			/// <summary>
			/// Both reading and writing count as use and push back a relative item's expiry.
			/// </summary>
			public object Data 
			{
				get
				{
					this.LastUsed = DateTime.Now;
					return this._data;
				}
				set
				{
					this.LastUsed = DateTime.Now;
					this._data = value;
				}
			}
		}
		#endregion
		
		#region Public methods
		public static void Add(string key, Object data, TimeSpan ExpiresIn)
		{
			GetCacheObject.AddItem(key, new CacheItem(CacheItemType.adCacheRelative, ExpiresIn.Ticks, data));
		}
		public static void Add(string key, Object data, DateTime ExpiresAbsolute)
		{
			GetCacheObject.AddItem(key, new CacheItem(CacheItemType.adCacheAbsolute, ExpiresAbsolute.Ticks, data));
		}
		public static Object Get(string key)
		{
			return GetCacheObject.GetItemData(key);
		}
		#endregion
		
		#region modules
		/// <summary>
		/// Lazy singleton guarded by a lock on the type; every static method goes through it.
		/// </summary>
		private static ObjectCache GetCacheObject
		{
			get
			{
				lock(typeof(ObjectCache))
				{
					if (cacheObject == null) 
					{
						cacheObject = new ObjectCache();
					}
					return cacheObject;
				}
			}
		}
		
		public ObjectCache()
		{
			cacheTimer.Elapsed += new ElapsedEventHandler(cacheTimer_Elapsed);
			cacheTimer.Enabled = true;
		}
		
		/// <summary>
		/// Keys are copied to an array first because removing from the Hashtable while enumerating
		/// its Keys would throw.
		/// </summary>
		private void cacheTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			lock (cacheItems.SyncRoot)
			{
				object[] keys = new Object[cacheItems.Keys.Count];
				CacheItem item;
				
				cacheItems.Keys.CopyTo(keys, 0);
				
				foreach (object key in keys)
				{
					item = cacheItems[key] as CacheItem;
					if (item != null && item.Expired) {
						cacheItems.Remove(key);
					}
				}
			}
		}
		
		/// <summary>
		/// For an existing key, an absolute item replaces the old entry outright. A relative item
		/// only copies its data into the old entry, which keeps the old entry's type and lifetime
		/// and counts as a use.
		/// </summary>
		private void AddItem(string key, CacheItem item)
		{
			lock (cacheItems.SyncRoot)
			{
				if (cacheItems.ContainsKey(key))
				{
					if (item.CacheType == CacheItemType.adCacheAbsolute) {
						cacheItems.Remove(key);
						cacheItems.Add(key, item);
					}
					else {
						((CacheItem)cacheItems[key]).Data = item.Data;
					}
				}
				else
					cacheItems.Add(key, item);
			}
		}
		
		/// <summary>
		/// Reads without the lock and without checking Expired, so an expired item is still
		/// returned until the next sweep. A null result means the key is missing or was stored with
		/// null.
		/// </summary>
		private object GetItemData(string key)
		{
			CacheItem item;
			
			item = cacheItems[key] as CacheItem;
			
			if (!(item == null)) 
			{
				return item.Data;
			}
			
			return null;
		}
		
		#endregion
	}
}
