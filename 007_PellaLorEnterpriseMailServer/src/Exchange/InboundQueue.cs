/*
 * Runs a fixed pool of worker threads that take message strings from a shared queue, map each one
 * to a user and pass it to the engine's filter. EnqueueMessage adds items under mSyncObject and
 * wakes waiting workers. Each worker blocks in DeQueueMessage until an item arrives or stopping is
 * flagged. The threads start in the constructor, and Dispose sets the stop flag, wakes every
 * waiter and joins each thread.
 */
using System;
using System.Threading;
using System.Collections;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.MailServer.Exchange
{
	internal class InboundQueue : IDisposable
	{
		private readonly Object mSyncObject = new Object();
		private Queue mQueue = Queue.Synchronized(new Queue(10, 1.5f));
		private Thread[] mThreads;
		private int mMaxThreads = 10;
		private bool mStopping = false;
		public InboundQueue(int threadCount)
		{
			mMaxThreads = threadCount;
			InitializeThreads();
		}

		private void InitializeThreads()
		{
			mThreads = new Thread[mMaxThreads];
			for (int i = 0; i < mMaxThreads; i++)
			{
				mThreads[i] = new Thread(new ThreadStart(ProcessMessages));
				mThreads[i].Name = "SfExInboundProcessor#" + i;
				mThreads[i].Start();
			}
		}

		private void CloseThreads()
		{
			lock (this.mSyncObject)
			{
				mStopping = true;
				Monitor.PulseAll(this.mSyncObject);
			}
			for (int i = 0; i < mMaxThreads; i++)
			{
				// Each worker ends once its current message is done; the join waits up to one
				// second for it.
				mThreads[i].Join(new TimeSpan(0, 0, 1));
			}
			mThreads = null;
		}

		public void EnqueueMessage(string message)
		{
			lock (this.mSyncObject)
			{
				lock (mQueue.SyncRoot)
				{
					mQueue.Enqueue(message);
				}
				// Workers wait only while the queue is empty, so waking them when the first item
				// arrives is enough; they pick up later items as they loop back.
				if (mQueue.Count == 1)
				{
					Monitor.PulseAll(this.mSyncObject);
				}
			}
		}

		private string DeQueueMessage()
		{
			lock (this.mSyncObject)
			{
				// The loop re-checks after each wake, because another worker may already have
				// taken the item.
				while (mQueue.Count == 0 && !mStopping)
				{
					Monitor.Wait(this.mSyncObject);
				}
				lock (mQueue.SyncRoot)
				{
					// When stopping with an empty queue, Dequeue throws and null is returned; the
					// worker skips null and then sees mStopping.
					try
					{
						return mQueue.Dequeue().ToString();
					}
					catch (Exception ex)
					{
						return null;
					}
				}
			}
		}

		private void ProcessMessages()
		{
			IUser user = null;
			string userId = "";
			string domain = "";
			string message;
			while (!mStopping)
			{
				message = DeQueueMessage();
				if (message != null && message != "")
				{
					try
					{
						if(message.StartsWith(@"file://")){
							userId = domain = "";
							ExchangeServer.ExtractUserDetailsFromString(message, ref userId, ref domain);
							user = ExchangeServer.Current.PellaLorEngine.UserDirectory[userId, domain];
						}else{
							// Other messages hold a unique user ID and a body, split at the first
							// '|'. A message with no '|' makes split[1] throw, which the catch
							// publishes.
							string[] split = message.Split(new char[] { '|' }, 2);
							user = ExchangeServer.Current.PellaLorEngine.UserDirectory.GetUserFromUniqueID(
								split[0]);
							message = split[1];
						}
						if (user == null)
						{
							ExceptionManager.Publish(new NullReferenceException("Unable to map \"" + message + "\" to user"));
						}
						else if (user.FilterEnabled == true)
						{
							IMailMessage netMessage = new ExchangeMailMessage(user, message);
							ExchangeServer.Current.PellaLorEngine.FilterMessage(netMessage, true);
						}
					}
					catch (Exception ex)
					{
						ExceptionManager.Publish(ex);
					}
				}
			}
		}

		public void Dispose()
		{
			CloseThreads();
		}

	}
}
