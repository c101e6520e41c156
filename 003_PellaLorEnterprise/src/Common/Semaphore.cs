/*
 * A counting semaphore. Request blocks while no permits remain and then takes one, and Release
 * returns one and wakes a waiter. Reset restores the count given to the constructor, and P and V
 * call Request and Release.
 */
using System;
using System.Runtime.Remoting.Contexts;
using System.Threading;

namespace PellaLor.Enterprise.Common
{
	/// <summary>
	/// Summary description for Semaphore.
	/// </summary>
	[Synchronization]
	public class Semaphore
	{
		private int _freeRequests = 0;
		private int _maxFreeRequests = 0;
		public Semaphore():this(1)
		{}
		public Semaphore(int maxRequests)
		{
			if(maxRequests <=0 )
			{
				throw new ArgumentException("Argument must be greather than 0", "maxRequest");
			}
			
			_maxFreeRequests = _freeRequests = maxRequests;
		}
		public void Request()
		{
			lock(this)
			{
				while(_freeRequests <= 0) Monitor.Wait(this);
				_freeRequests--;
			}
		}
		public void Release()
		{
			lock(this)
			{
				_freeRequests++;
				// Pulse wakes one waiting thread, which rechecks the count in its while loop
				// before taking a permit.
				if(_freeRequests > 0) 
					Monitor.Pulse(this);
			}
		}
		public void V()
		{
			Release();
		}
		public void P()
		{
			Request();
		}
		public void Reset()
		{
			lock(this)
			{
				_freeRequests = _maxFreeRequests;
			}
		}
	}
}
