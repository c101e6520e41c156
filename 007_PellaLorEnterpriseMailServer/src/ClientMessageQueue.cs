using System;
using System.Collections;
using System.Threading;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// Summary description for ClientMessageQueue.
	/// </summary>
	internal class ClientMessageQueue: IDisposable
	{
		#region Static
		/// <summary>
		/// Created by the first StartClientMessagesProcessing call and reused by every later call.
		/// </summary>
		private static ClientMessageQueue instance = null;
		/// <summary>
		/// Creating the instance starts the ten workers in the constructor before this first URI is
		/// queued; they wait in Dequeue until there is work.
		/// </summary>
		public static void StartClientMessagesProcessing(string onPath)
		{
			if(instance == null)
			{
				instance = new ClientMessageQueue();
			}

			instance.Enqueue(onPath);
		}
		#endregion

		#region Instanciated
		/// <summary>
		/// Holds URIs that are waiting for a worker; the initial capacity of 10 is not a limit.
		/// </summary>
		private Queue itemQueue = Queue.Synchronized(new Queue(10));
		private Hashtable activeUsers = Hashtable.Synchronized(new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer()));
		/// <summary>
		/// Enqueue and Dequeue both lock this object, and Dequeue waits on it for the pulse that
		/// Enqueue sends.
		/// </summary>
		private object syncObject = new object();
		private Thread[] threads;

		/// <summary>
		/// Starts the workers immediately; each one blocks in Dequeue because the queue is still
		/// empty.
		/// </summary>
		public ClientMessageQueue()
		{
			threads = new Thread[10];
			lock(threads.SyncRoot)
			{
				for(int i = 0; i < threads.Length; i++)
				{
					threads[i] = new Thread(new ThreadStart(ProcessMessage));
					threads[i].Start();
				}
			}
		}

		public void Enqueue(string messageURI)
		{
			if(messageURI == "")
				return;
			lock(syncObject)
			{
				string user = "";
				string domain = "";
				ExchangeServer.ExtractUserDetailsFromString(messageURI, ref user, ref domain);
				// Drops the URI when the user already has a pass queued or running, since that
				// pass will see any new items anyway.
				if(activeUsers.ContainsKey(domain.Trim()+"\\"+user.Trim()))
					return;
				PellaLor.Enterprise.Interface.IUser usr = ExchangeServer.Current.PellaLorEngine.UserDirectory[user.Trim(), domain.Trim()];

				// An unknown user is logged and dropped without adding a key, so a later URI for
				// the same user is looked up again.
				if(usr == null)
				{
					ExceptionManager.Publish(new NullReferenceException("Unable to process client message - User "+domain+"\\"+user+" not found"), ExceptionLogLevel.Medium);
					return;
				}
				activeUsers.Add(domain.Trim()+"\\"+user.Trim(), usr);

				itemQueue.Enqueue(messageURI);
				// Wakes one waiting worker, but only when this URI took the queue from empty to
				// one item.
				if(itemQueue.Count == 1)
					Monitor.Pulse(syncObject);
			}
		}
		
		/// <summary>
		/// Blocks until an item is present; Monitor.Wait releases syncObject while waiting and
		/// takes it back before returning. Returns null if the dequeue itself throws.
		/// </summary>
		private string Dequeue()
		{
			lock(syncObject)
			{
				while(itemQueue.Count == 0)
					Monitor.Wait(syncObject);
				try
				{
					return itemQueue.Dequeue().ToString();
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Holds one row of a store query: the item's DAV:href as Path and its DAV:displayname as
		/// Name.
		/// </summary>
		private struct MailboxItem
		{
			public string Path;
			public string Name;

			public MailboxItem(string path, string name)
			{
				Path = path;
				Name =  name;
			}
		}
	
		/// <summary>
		/// Loops until the thread is aborted. Dispose causes that abort, and the resulting
		/// ThreadAbortException is swallowed here.
		/// </summary>
		private void ProcessMessage()
		{
			try
			{
				while(true)
				{
					{
						string messageUri = Dequeue();
						if(messageUri != null)
						{
							if(messageUri.Trim().Length != 0)
							{
								string user = "";
								string domain = "";
								ExchangeServer.ExtractUserDetailsFromString(messageUri, ref user, ref domain);
								// Reuses the IUser that Enqueue looked up and stored under the
								// same key.
								PellaLor.Enterprise.Interface.IUser usr = (PellaLor.Enterprise.Interface.IUser)activeUsers[domain.Trim()+"\\"+user.Trim()];
								string userFolderPath = ExchangeServer.FormatItemPath(user, domain, "NON_IPM_SUBTREE/SEM-{542B1694-52FE-457d-AE04-28119274CAB6}");

								ADODB.ConnectionClass connection = new ADODB.ConnectionClass();
								connection.Provider = "ExOLEDB.DataSource";
								// Set when any subfolder holds items; it decides between queuing
								// the URI again and releasing the user.
								bool checkAgain = false;
								try
								{
									connection.Open(userFolderPath, "", "", -1);
									// Items are read only at the second level, from subfolders of
									// the top-level folders; the names of both levels go to the
									// engine.
									MailboxItem[] folders = GetSubFolders(userFolderPath, ref connection);
									foreach(MailboxItem mailboxFolder in folders)
									{
										MailboxItem[] subFolders = GetSubFolders(mailboxFolder.Path, ref connection);
										foreach(MailboxItem subFolder in subFolders)
										{
											MailboxItem[] items = GetFolderItems(subFolder.Path, ref connection);
											if(items.Length > 0)
											{
												checkAgain = true;
											}
											foreach(MailboxItem mailboxItem in items)
											{
												try
												{
													PellaLor.Enterprise.Interface.IMailMessage message = new ExchangeMailMessage(usr, mailboxItem.Path);
													try
													{
														ActivityLog.LogActivityEvent(PellaLor.Enterprise.Interface.ACTIVITY_TYPE.adLogProcessed, PellaLor.Enterprise.Interface.STATUS_TYPE.adUnspecified, "Processing User config message ("+usr.Username+")");
														// An exception from the engine is logged, and the
														// item is still deleted below, so a failing message
														// is not processed again.
														ExchangeServer.Current.PellaLorEngine.ProcessClientMessages(mailboxFolder.Name, subFolder.Name, ref message);
													}
													catch(Exception exc)
													{
														ExceptionManager.Publish(exc);
													}
													((ExchangeMailMessage)message).DeleteMessage();
													message.Dispose();
												}
												catch(Exception exc)
												{
													ExceptionManager.Publish(exc);
												}
											}
										}
									}
								}
								catch(Exception exc)
								{
									ExceptionManager.Publish(exc);
								}
								finally
								{
									if(connection.State != (int)ADODB.ObjectStateEnum.adStateClosed)
										connection.Close();
								}
								// Queuing again leaves the key in activeUsers, so new Enqueue
								// calls for this user stay ignored until a pass finds no items.
								if(checkAgain)
									itemQueue.Enqueue(messageUri);
								else
									activeUsers.Remove(domain.Trim()+"\\"+user.Trim());
							}
						}
					}
				}
			}
			catch(System.Threading.ThreadAbortException){}
		}

		/// <summary>
		/// Lists the direct child folders of fromPath. Single quotes are doubled because the path
		/// sits inside the single-quoted SCOPE string; the result is empty when there are none.
		/// </summary>
		private MailboxItem[] GetSubFolders(string fromPath, ref ADODB.ConnectionClass connection)
		{
			string query = string.Format("SELECT \"DAV:href\", \"DAV:displayname\" FROM SCOPE('SHALLOW TRAVERSAL OF \"{0}\"') WHERE \"DAV:isfolder\"=True",fromPath.Replace("'", "''"));
			ArrayList arrayList = new ArrayList();
			object recordsAffected;
			ADODB.Recordset rec = connection.Execute(query, out recordsAffected, -1);
			while(rec.EOF == false)
			{
				arrayList.Add(new MailboxItem(rec.Fields["DAV:href"].Value.ToString(), rec.Fields["DAV:displayname"].Value.ToString()));
				rec.MoveNext();
			}
			rec.Close();
			return arrayList.ToArray(typeof(MailboxItem)) as MailboxItem[];
		}

		/// <summary>
		/// Same shallow query as GetSubFolders, but it keeps only non-folder items.
		/// </summary>
		private MailboxItem[] GetFolderItems(string fromPath, ref ADODB.ConnectionClass connection)
		{
			string query = string.Format("SELECT \"DAV:href\", \"DAV:displayname\" FROM SCOPE('SHALLOW TRAVERSAL OF \"{0}\"') WHERE \"DAV:isfolder\"=False",fromPath.Replace("'", "''"));
			ArrayList arrayList = new ArrayList();
			object recordsAffected;
			ADODB.Recordset rec = connection.Execute(query, out recordsAffected, -1);
			while(rec.EOF == false)
			{
				arrayList.Add(new MailboxItem(rec.Fields["DAV:href"].Value.ToString(), rec.Fields["DAV:displayname"].Value.ToString()));
				rec.MoveNext();
			}
			rec.Close();
			return arrayList.ToArray(typeof(MailboxItem)) as MailboxItem[];
		}

		/// <summary>
		/// Aborts every worker and clears threads, so a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if(threads != null)
			{
				lock(threads.SyncRoot)
				{
					for(int i = 0; i < threads.Length; i++)
					{
						threads[i].Abort();
					}
					threads = null;
				}
			}
		}
		#endregion
	}
}
