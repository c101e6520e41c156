using System;
using System.EnterpriseServices;
using System.Runtime.InteropServices;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// Handles events triggered when new messages arrive in the Exchange store, they are
	/// passed to a remote PellaLor server that does the actual processing.
	/// </summary>
	[Transaction(TransactionOption.Supported)]
	[ObjectPooling(true, 1, 20)]
	[JustInTimeActivation(true)]
	[EventTrackingEnabled(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ProgId("PellaLor.SinkProcessor")]
	[GuidAttribute("39AaF165-7EfA-9300-6090-0DD9D8FD64EF")]
	public class ExchangeStoreEventHandler : System.EnterpriseServices.ServicedComponent,
		CDO.IExStoreSyncEvents, CDO.IExStoreSystemEvents
	{
		/// <summary>
		/// Static, so all pooled instances share one connector. It is created on first use.
		/// </summary>
		static ExchangeServerClient _connector= null;
		/// <summary>
		/// Counts consecutive OnSyncSave failures. It is reset after a successful hand-off.
		/// </summary>
		static int _failureCount= 0;

		/// <summary>
		/// Constructor
		/// </summary>
		public ExchangeStoreEventHandler()
		{
		}

		/// <summary>
		/// Event arrives in the IExStoreSyncEvents interface
		/// </summary>
		/// <param name="pEventInfo"></param>
		/// <param name="bstrURLItem"></param>
		/// <param name="lFlags"></param>
		[AutoComplete(true)]
		public void OnSyncSave(CDO.IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags)
		{
			// An empty URL is ignored. The finally block is skipped here, so pEventInfo is not
			// released on this path.
			if (""==bstrURLItem)
			{
				return;
			}

			try
			{
				CDO.EVT_SINK_FLAGS evtSinkFlags= (CDO.EVT_SINK_FLAGS)lFlags;

				// The order of these checks matters. Uncommitted saves and folders are dropped
				// first. New items are forwarded only as client messages, and only for URLs with
				// the SEM marker, with the raw flags passed on. Only non-new, delivered items go
				// on to the URL filters below.
				if( ( evtSinkFlags & CDO.EVT_SINK_FLAGS.EVT_SYNC_COMMITTED)
					!= CDO.EVT_SINK_FLAGS.EVT_SYNC_COMMITTED)
				{
					// Only act once the save has been committed
					return;
				}		
				else if ( ( evtSinkFlags & CDO.EVT_SINK_FLAGS.EVT_IS_COLLECTION)
					== CDO.EVT_SINK_FLAGS.EVT_IS_COLLECTION)
				{
					// The item is a folder, not a message
					return;
				}
				else if ( ( evtSinkFlags & CDO.EVT_SINK_FLAGS.EVT_NEW_ITEM)
					== CDO.EVT_SINK_FLAGS.EVT_NEW_ITEM)
				{
					if (bstrURLItem.IndexOf("SEM-{542B1694-52FE-457d-AE04-28119274CAB6}")>-1)
					{
						if (null==_connector)
						{
							_connector= new ExchangeServerClient();
						}

						if (null!=_connector)
						{
							_connector.ProcessClientMessage(bstrURLItem, lFlags);
						}
					}
					return;
				}
				else if ( ( evtSinkFlags & CDO.EVT_SINK_FLAGS.EVT_IS_DELIVERED)
					!= CDO.EVT_SINK_FLAGS.EVT_IS_DELIVERED)
				{
					// This message has not been delivered
					return;
				}

				// Items under these locations are never forwarded to ProcessMessage.
				if(bstrURLItem.IndexOf("NON_IPM_SUBTREE")>-1)
				{
					// PellaLor rules message.
					return;
				}

				if(bstrURLItem.IndexOf("/PellaLor/")>-1)
				{
					// PellaLor admin report.
					return;
				}

				if(bstrURLItem.IndexOf("SEM-{542B1694-52FE-457d-AE04-28119274CAB6}")>-1)
				{
					// Message queued for MountedStore.
					return;
				}

				if (null==_connector)
				{
					_connector= new ExchangeServerClient();
				}

				if (null!=_connector)
				{
					_connector.ProcessMessage(bstrURLItem);
				}
				// Only reached when no exception was thrown.
				_failureCount= 0;
			}
			catch(System.Exception ex)        
			{
				_failureCount++;
				// Logs on the 10th, 20th, … 90th consecutive failure, which is nine entries at
				// most. From 100 on, nothing is logged.
				if ((_failureCount<100)
					&&((_failureCount%10)==0))
				{
					try
					{
						System.Diagnostics.EventLog.WriteEntry("PellaLor", "PellaLor Exchange Module failed "
							+_failureCount+" times, please check that the PellaLor service is running.\n\n"+ex.ToString(),
							System.Diagnostics.EventLogEntryType.Error);
					}
					catch
					{
					}
				}
			}
			finally
			{
				// Runs on every path past the empty-URL check, including the early returns.
				System.Runtime.InteropServices.Marshal.ReleaseComObject(pEventInfo);
			}
		}

		/// <summary>
		/// Event arrives in the IExStoreSyncEvents interface
		/// </summary>
		/// <param name="pEventInfo"></param>
		/// <param name="bstrURLItem"></param>
		/// <param name="lFlags"></param>
		[AutoComplete(true)]
		public void OnSyncDelete(CDO.IExStoreEventInfo pEventInfo, string bstrURLItem, int lFlags)
		{
		}

		/// <summary>
		/// Event arrives in the IExStoreSystemEvents interface
		/// </summary>
		/// <param name="bstrMDBGuid"></param>
		/// <param name="bstrMDBName"></param>
		/// <param name="lFlags"></param>
		[AutoComplete(true)]
		public void OnMDBStartUp(string bstrMDBGuid, string bstrMDBName, int lFlags)
		{
			try
			{
				if (null==_connector)
				{
					_connector= new ExchangeServerClient();
				}
				_connector.ProcessTimer("message://MDBStartup/"+bstrMDBGuid+"/"+bstrMDBName);
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(),
					System.Diagnostics.EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Event arrives in the IExStoreSystemEvents interface
		/// </summary>
		/// <param name="bstrMDBGuid"></param>
		/// <param name="lFlags"></param>
		[AutoComplete(true)]
		public void OnMDBShutDown(string bstrMDBGuid, int lFlags)
		{
			try
			{
				if (null==_connector)
				{
					_connector= new ExchangeServerClient();
				}
				_connector.ProcessTimer("message://MDBShutDown/"+bstrMDBGuid);
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(),
					System.Diagnostics.EventLogEntryType.Error);				
			}
		}

		/// <summary>
		/// Event arrives in the IExStoreSystemEvents interface
		/// </summary>
		/// <param name="bstrURLItem"></param>
		/// <param name="lFlags"></param>
		[AutoComplete(true)]
		public void OnTimer(string bstrURLItem, int lFlags)
		{
			try
			{
				if (null==_connector)
				{
					_connector= new ExchangeServerClient();
				}
				_connector.ProcessTimer(bstrURLItem);
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry("PellaLor Exchange Module", ex.ToString(),
					System.Diagnostics.EventLogEntryType.Error);
			}		
		}

		/// <summary>
		/// Checks if this object can be pooled.
		/// </summary>
		/// <returns>true</returns>
		protected override bool CanBePooled()
		{
			// Lets COM+ put instances back in the pool (1 to 20). The static connector and failure
			// count outlive each instance.
			return true;
		}
	}
}
