/*
 * Wraps one Exchange store item, opened by URI through the ExOLEDB provider, as an IMailMessage.
 * The constructor opens StoreConnection, reads the sender, recipients, subject, attachment flag
 * and permanent URL, and loads the raw message text. Any failure there is logged with the step
 * reached, and the exception is rethrown. Later operations reopen the item by its permanent URL.
 * DeleteMessage, BlockMessage and BodyPlainText use StoreConnection, while OrginalMessage,
 * SetHeader and ClientMessages open a connection of their own. Dispose closes StoreConnection.
 */
using System;
using ADODB;
using PellaLor.Enterprise.Interface;
using System.Collections;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// Summary description for ExchangeMailMessage.
	/// </summary>
	public class ExchangeMailMessage : PellaLor.Enterprise.Interface.IMailMessage, IDisposable
	{
		private PellaLor.Enterprise.Interface.IUser _owner;
		private bool _hasAttachments = false;
		private string _originalMessage = "";
		/// <summary>
		/// Stays null until ClientMessages succeeds once; after that the cached array is returned.
		/// </summary>
		private string[] _clientMessages = null;
		private string _subject = "";
		private string _blockedByFilter;

		/// <summary>
		/// The item's permanent URL, read in the constructor and used everywhere afterwards to
		/// reopen the item.
		/// </summary>
		private string _permanentUri;

		/// <summary>
		/// The recipient fields are kept as raw semicolon-separated strings and split when read;
		/// _from is already reduced to a bare address.
		/// </summary>
		string _from;
		string _to;
		string _bcc;
		string _cc;
		
		/// <summary>
		/// The public-folder fields are filled only when segment 5 of the lowercased URI is "public
		/// folders"; BlockMessage then moves the item within that public folder instead of the
		/// owner's mailbox.
		/// </summary>
		private bool _isPublicFolder = false;
		private string _publicFolderName;
		private string _publicFolderPath;
		private string _publicFolderDomain;

		/// <summary>
		/// Opened in the constructor and kept open until Dispose.
		/// </summary>
		public ADODB.Connection StoreConnection;

		/// <summary>
		/// Set only when the "clean" field exists and the "toolbar/enabled" value is non-null.
		/// </summary>
		public bool IsClean = false;

		public ExchangeMailMessage(PellaLor.Enterprise.Interface.IUser owner, string loadFromUri)
		{
			// Records the last step reached, so the error log shows how far loading got.
			int methodPosition = 0;
			_owner = owner;
			// A URI with fewer than six segments throws at the next line, before the try block, so
			// that case is not logged here.
			string[] pathParts = loadFromUri.ToLower().Split('/');
			if(pathParts[5] == "public folders")
			{
				_isPublicFolder = true;
				_publicFolderName = pathParts[6];
				_publicFolderPath = pathParts.Length > 8 ? string.Join("/", pathParts, 7, (pathParts.Length - 8)) : "";
				_publicFolderDomain = pathParts[4];
			}

			StoreConnection = new ADODB.ConnectionClass(); 
			StoreConnection.Provider = "ExOleDB.DataSource";
			ADODB.Record rec = new ADODB.RecordClass();
			try
			{
				methodPosition = 1;
				StoreConnection.Open(loadFromUri, "", "", -1);
				methodPosition = 2;
				rec.Open(loadFromUri, StoreConnection, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				methodPosition = 3;
				if(rec.Fields["http://www.pellalor.com/enterprise/clean"] != null)
					if(rec.Fields["http://www.pellalor.com/enterprise/toolbar/enabled"].Value != null)
						IsClean = Convert.ToBoolean(rec.Fields["http://www.pellalor.com/enterprise/toolbar/enabled"].Value);

				// Fails if the field value is null; the catch below then logs the error and
				// rethrows.
				_permanentUri = rec.Fields["http://schemas.microsoft.com/exchange/permanenturl"].Value.ToString();
				_permanentUri = _permanentUri.Replace("'", "'");

				methodPosition = 4;
				if(rec.Fields["urn:schemas:httpmail:fromemail"] != null && rec.Fields["urn:schemas:httpmail:fromemail"].Value != null)
					_from = rec.Fields["urn:schemas:httpmail:fromemail"].Value.ToString();
				else if(rec.Fields["urn:schemas:httpmail:sender"] != null && rec.Fields["urn:schemas:httpmail:sender"].Value != null)
				{
					string tmp = rec.Fields["urn:schemas:httpmail:sender"].Value.ToString();
					if (tmp.IndexOf("<") > -1)
						tmp = tmp.Substring(tmp.IndexOf("<") + 1);
					if (tmp.IndexOf(">") > -1)
						tmp = tmp.Substring(0, tmp.IndexOf(">"));
					_from = tmp;
				}
				else if(rec.Fields["urn:schemas:mailheader:from"] != null && rec.Fields["urn:schemas:mailheader:from"].Value != null)
				{
					string tmp = rec.Fields["urn:schemas:mailheader:from"].Value.ToString();
					if (tmp.IndexOf("<") > -1)
						tmp = tmp.Substring(tmp.IndexOf("<") + 1);
					if (tmp.IndexOf(">") > -1)
						tmp = tmp.Substring(0, tmp.IndexOf(">"));
					_from = tmp;
				}
				else if(rec.Fields["urn:schemas:httpmail:reply-to"] != null && rec.Fields["urn:schemas:httpmail:reply-to"].Value != null)
				{
					string tmp = rec.Fields["urn:schemas:httpmail:reply-to"].Value.ToString();
					if (tmp.IndexOf("<") > -1)
						tmp = tmp.Substring(tmp.IndexOf("<") + 1);
					if (tmp.IndexOf(">") > -1)
						tmp = tmp.Substring(0, tmp.IndexOf(">"));
					_from = tmp;
				}

				if(rec.Fields["urn:schemas:httpmail:to"].Value != null)
					_to = rec.Fields["urn:schemas:httpmail:to"].Value.ToString();
				if(rec.Fields["urn:schemas:httpmail:bcc"].Value != null)
					_bcc = rec.Fields["urn:schemas:httpmail:bcc"].Value.ToString();
				if(rec.Fields["urn:schemas:httpmail:cc"].Value != null)
					_cc = rec.Fields["urn:schemas:httpmail:cc"].Value.ToString();
				
				// A value that cannot be converted leaves _hasAttachments false.
				if(rec.Fields["urn:schemas:httpmail:hasattachment"].Value != null)
				{
					try
					{
						_hasAttachments = Convert.ToBoolean(rec.Fields["urn:schemas:httpmail:hasattachment"].Value);
					}
					catch{}
				}
				if(rec.Fields["urn:schemas:httpmail:subject"].Value != null)
					_subject = rec.Fields["urn:schemas:httpmail:subject"].Value.ToString();
				else
					_subject = loadFromUri.Substring(loadFromUri.LastIndexOf("/") + 1).Replace(".EML", "");
				methodPosition = 5;
				// Runs while the record is still open; GetOriginalMessage logs its own errors and
				// does not throw.
				GetOriginalMessage(ref rec);
				methodPosition = 6;
				rec.Close();
				methodPosition = 7;
			}
			catch(Exception exc)
			{
				System.Collections.Specialized.NameValueCollection values = new System.Collections.Specialized.NameValueCollection();
				values.Add("MethodPosition", methodPosition.ToString());
				if(owner == null)
					values.Add("Owner", "owner == null");
				else
					values.Add("Owner", owner.MailboxUsername+"::"+owner.Username);
				values.Add("LoadFromUri", loadFromUri);

				ExceptionManager.Publish(exc, ExceptionLogLevel.Medium, values);
				try
				{
					rec.Close();
				}
				catch{}
				try
				{
					StoreConnection.Close();
				}
				catch{}
				throw exc;
			}
		}
		#region Public

		#region Interface implementation
		public string PermanentLocation
		{
			get
			{
				return _permanentUri;
			}
		}

		/// <summary>
		/// Sets the read flag inside a transaction on StoreConnection while holding a lock on that
		/// object. On failure it rolls back, logs the error and returns normally.
		/// </summary>
		private void MarkAsRead(ref ADODB.Record rec)
		{
			try
			{
				lock(StoreConnection) 
				{
					StoreConnection.BeginTrans();
					rec.Fields["urn:schemas:httpmail:read"].Value = true;
					rec.Fields.Update();
					StoreConnection.CommitTrans();
				}
			}
			catch(Exception exc)
			{
				try
				{
					StoreConnection.RollbackTrans();
				}
				catch{}

				ExceptionManager.Publish(exc);
			}
		}

		/// <summary>
		/// Opens the item read-write by its permanent URL and deletes it. Returns true on success,
		/// or false after logging a failure.
		/// </summary>
		public bool DeleteMessage()
		{
			ADODB.Record mailboxItem = new ADODB.RecordClass();
			try
			{
				mailboxItem.Open(_permanentUri, this.StoreConnection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				mailboxItem.DeleteRecord(this.PermanentLocation, false);
				mailboxItem.Close();
				return true;
			}
			catch(Exception exc)
			{
				ExceptionManager.Publish(exc);
				try
				{
					mailboxItem.Close();
				}
				catch{}
			}
			return false;
		}

		/// <summary>
		/// Delete takes precedence. Example: a PostProcessing value with both adDelete and
		/// adMarkAsRead only deletes the item; without adDelete, the adMarkAsRead bit decides
		/// whether the moved item is marked read.
		/// </summary>
		public bool BlockMessage()
		{
			if((Configuration.PostProcessing & POSTPROCESSING_TYPE.adDelete) == POSTPROCESSING_TYPE.adDelete)
				return this.DeleteMessage();
			else
				return BlockMessage((Configuration.PostProcessing & POSTPROCESSING_TYPE.adMarkAsRead) == POSTPROCESSING_TYPE.adMarkAsRead);
		}

		/// <summary>
		/// Moves the item to "PellaLor/&lt;new GUID&gt;.EML" under the owner's mailbox or the
		/// public folder. Returns false after logging any failure.
		/// </summary>
		public bool BlockMessage(bool markAsRead)
		{
			ADODB.Record mailboxItem = new ADODB.RecordClass();
			try
			{
				mailboxItem.Open(_permanentUri, this.StoreConnection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				if(markAsRead)
				{
					this.MarkAsRead(ref mailboxItem);
				}
				bool exists = false;
				try
				{
					string destinationPath = "";
					if(_isPublicFolder)
					{
						destinationPath = ExchangeServer.FormatPublicFolderItemPath(_publicFolderName, _publicFolderDomain, "PellaLor/"+Guid.NewGuid().ToString("D")+".EML");
					}
					else
					{
						destinationPath = ExchangeServer.FormatItemPath(Owner.MailboxUsername, Owner.MailboxDomainName, "PellaLor/"+Guid.NewGuid().ToString("D")+".EML");
					}
					mailboxItem.MoveRecord("", destinationPath, "", "", ADODB.MoveRecordOptionsEnum.adMoveOverWrite, false);
				}
				catch(System.Runtime.InteropServices.COMException exc)
				{
					// On this one COM error code, the PellaLor folder is created and the move is
					// retried once, using a fresh GUID name. Any other COM error is rethrown to
					// the outer catch, which makes the method return false.
					if(exc.ErrorCode == -2146824561)
					{
						ExceptionManager.PublishMessage("Creating spamfolder");
						if(_isPublicFolder)
						{
							ExchangeServer.Current.CreatePFSPAMfolder(ref StoreConnection, _publicFolderName, _publicFolderDomain);
						}
						else
						{
							ExchangeServer.Current.CreateSPAMfolder(ref this.StoreConnection, this.Owner.MailboxUsername, this.Owner.MailboxDomainName);
						}
						ExceptionManager.PublishMessage("Folder Created");
						exists = true;
					}
					else
						throw exc;
				}
				
				if(exists == true)
					try
					{
						string destinationPath = "";
						if(_isPublicFolder)
						{
							destinationPath = ExchangeServer.FormatPublicFolderItemPath(_publicFolderName, _publicFolderDomain, "PellaLor/"+Guid.NewGuid().ToString("D")+".EML");
						}
						else
						{
							destinationPath = ExchangeServer.FormatItemPath(Owner.MailboxUsername, Owner.MailboxDomainName, "PellaLor/"+Guid.NewGuid().ToString("D")+".EML");
						}
						mailboxItem.MoveRecord("", destinationPath, "", "", ADODB.MoveRecordOptionsEnum.adMoveOverWrite, false);
					}
					catch(Exception exc) 
					{
						ExceptionManager.Publish(exc);
						return false;
					}
				// Reached when the first move succeeded, or when the folder was created and the
				// retry succeeded.
				return true;
			}
			catch(Exception exc)
			{
				ExceptionManager.Publish(exc);
			}
			finally
			{
				try
				{
					mailboxItem.Close();
				}
				catch{}
			}
			return false;
		}

		public PellaLor.Enterprise.Interface.IUser Owner
		{
			get
			{
				return _owner;
			}
		}

		/// <summary>
		/// Example: "a@x;b@y" gives two entries, while "a@x;" gives "a@x" and an empty string. A
		/// null field gives an empty array.
		/// </summary>
		public string[] BccEmail
		{
			get
			{
				if(_bcc == null)
					return new string[0];
				return _bcc.Split(';');
			}
		}

		public string[] CcEmail
		{
			get
			{
				if(_cc == null)
					return new string[0];
				return _cc.Split(';');
			}
		}

		public string MessageBody
		{
			get
			{
				// Always throws; callers have to use BodyPlainText or OrginalMessage instead.
				throw new NotImplementedException("Messagebody not implemented");
			}
		}

		public bool IsSpecifiedOriginalMessage
		{
			get
			{
				// Always returns true.
				return true;
			}
		}

		public string[] Attachments
		{
			get
			{
				// Returns an empty array only when the item has no attachments; otherwise the
				// getter throws.
				if(_hasAttachments == false)
					return new string[0];
				throw new NotSupportedException("Attachements getter not supported");
			}
		}

		/// <summary>
		/// Reads the record's whole stream as text into _originalMessage. Failures are logged and
		/// not thrown, which leaves the previous value in place.
		/// </summary>
		private void GetOriginalMessage(ref ADODB.Record adoRecord)
		{
			int methodPosition = 1;
			ADODB.Stream stream = new ADODB.StreamClass();
			try
			{
				methodPosition = 2;
				stream.Open(adoRecord, ConnectModeEnum.adModeRead, StreamOpenOptionsEnum.adOpenStreamFromRecord, "", "");
				methodPosition = 3;
				stream.Position = 0;
				// The bytes are decoded as ASCII.
				stream.Charset = "ascii"; 
				_originalMessage = stream.ReadText(-1);
				methodPosition = 4;
				stream.Close();
				methodPosition = 5;
			}
			catch(Exception exc)
			{
				System.Collections.Specialized.NameValueCollection values = new System.Collections.Specialized.NameValueCollection();
				values.Add("MethodPosition", methodPosition.ToString());
				if(_owner == null)
					values.Add("Owner", "owner == null");
				else
					values.Add("Owner", _owner.MailboxUsername+"::"+_owner.Username);

				values.Add("LoadFromUri", _permanentUri);

				ExceptionManager.Publish(exc, ExceptionLogLevel.Medium, values);
				try
				{
					stream.Close();
				}
				catch{}
			}
		}

		public string OrginalMessage
		{
			get
			{
				// An empty value triggers a reload through a separate connection. If the loaded
				// text is also empty, every get reloads again.
				if(_originalMessage == "")
				{
					
					ADODB.Connection connection = new ADODB.ConnectionClass();
					connection.Provider = "ExOLEDB.DataSource";
					int methodPosition = 0;
					try
					{
						connection.Open(_permanentUri, "", "", -1);
						ADODB.Record rec = new ADODB.RecordClass();
						rec.Open(_permanentUri, connection, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
						GetOriginalMessage(ref rec);
						rec.Close();
					}
					catch(Exception exc)
					{
						System.Collections.Specialized.NameValueCollection values = new System.Collections.Specialized.NameValueCollection();
						values.Add("MethodPosition", methodPosition.ToString());
						if(_owner == null)
							values.Add("Owner", "owner == null");
						else
							values.Add("Owner", _owner.MailboxUsername+"::"+_owner.Username);

						values.Add("LoadFromUri", _permanentUri);

						ExceptionManager.Publish(exc, ExceptionLogLevel.Medium, values);
					}
					finally
					{
						try
						{
							if(connection.State != (int)ADODB.ObjectStateEnum.adStateClosed)
								connection.Close();
						}
						catch{}
					}
				}
				return _originalMessage;
			}
		}

		/// <summary>
		/// ";;" marks the body as not yet loaded. Once loaded, the body comes from CDO and is
		/// cached, unless the body itself is ";;".
		/// </summary>
		private string mvarBodyPlainText = ";;";
		public string BodyPlainText
		{
			get
			{
				if(mvarBodyPlainText == ";;")
				{
					CDO.Message message = new CDO.MessageClass();
					ADODB.Record rec = new ADODB.RecordClass();
					rec.Open(_permanentUri, StoreConnection, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
					try
					{
						((CDO.IMessage)message).DataSource.OpenObject(rec, "_Record");
						mvarBodyPlainText = ((CDO.IMessage)message).TextBody;
						message = null;
					}
					finally
					{
						rec.Close();
					}
				}
				return mvarBodyPlainText;
			}
		}
		
		public string[] Headers
		{
			get
			{
				throw new NotImplementedException("Headers property not implmented.");
			}
		}

		public string[] ToEmail
		{
			get
			{
				if(_to == null)
					return new string[0];
				return _to.Split(';');
			}
		}

		public string SenderEmail
		{
			get
			{
				return _from;
			}
		}

		/// <summary>
		/// Appends a newline and "name:value" to the item's header property inside a transaction.
		/// Example: existing "A: 1" plus SetHeader("X","y") gives "A: 1", a newline, then "X:y". If
		/// the read fails, the text starts with the newline. Errors are logged and not thrown.
		/// </summary>
		public void SetHeader(string headerName, string headerValue)
		{
			int methodPosition = 0;
			ADODB.Connection connection = new ADODB.ConnectionClass();
			connection.Provider = "ExOLEDB.DataSource";
			try
			{
				connection.Open(_permanentUri, "", "", -1);
				methodPosition = 1;
				connection.BeginTrans();
				ADODB.Record rec = new ADODB.RecordClass();
				rec.Open(_permanentUri, connection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				methodPosition = 2;
				string headers = "";
				try
				{
					headers = rec.Fields["http://schemas.microsoft.com/mapi/proptag/x007d001f"].Value.ToString();
				}
				catch{}
				headers = headers + Environment.NewLine + headerName + ":" + headerValue;
				rec.Fields["http://schemas.microsoft.com/mapi/proptag/x007d001f"].Value = headers;
				rec.Fields.Update();
				methodPosition = 3;
				connection.CommitTrans();
			}
			catch(Exception exc)
			{
				System.Collections.Specialized.NameValueCollection values = new System.Collections.Specialized.NameValueCollection();
				values.Add("MethodPosition", methodPosition.ToString());
				if(_owner == null)
					values.Add("Owner", "owner == null");
				else
					values.Add("Owner", _owner.MailboxUsername+"::"+_owner.Username);

				values.Add("LoadFromUri", _permanentUri);
				ExceptionManager.Publish(exc, values);
			}
			finally
			{
				if(connection.State != (int)ADODB.ObjectStateEnum.adStateClosed)
					connection.Close();
			}
		}

		/// <summary>
		/// Consumes the query fields: with a count of 2, the values of item0 and item1 are
		/// collected and both fields are deleted. Count is then set to "0" and the change is
		/// committed, so a later read of the same item finds nothing. The result is cached on
		/// success.
		/// </summary>
		public string[] ClientMessages
		{
			get
			{
				int methodPosition = 0;
				if(_clientMessages == null)
				{
					
					ADODB.Connection connection = new ADODB.ConnectionClass();
					connection.Provider = "ExOLEDB.DataSource";
					try
					{
						connection.Open(_permanentUri, "", "", -1);
						methodPosition = 1;
						connection.BeginTrans();
						methodPosition = 2;
						ADODB.Record rec = new ADODB.RecordClass();
						rec.Open(_permanentUri, connection, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
						methodPosition = 3;
						int count = 0;
						if(rec.Fields["http://www.pellalor.com/enterprise/query/count"] != null)
							if(rec.Fields["http://www.pellalor.com/enterprise/query/count"].Value != null)
								count = Convert.ToInt32(rec.Fields["http://www.pellalor.com/enterprise/query/count"].Value);
						// A zero or missing count uses this message as a signal. The catch below
						// skips logging for it, the cache stays null, an empty array is returned,
						// and the next get queries again.
						if(count == 0)
							throw new Exception("no new messages");
						methodPosition = 4;
						ArrayList result = new ArrayList();
						for(int i = 0; i < count; i++)
						{
							if(rec.Fields["http://www.pellalor.com/enterprise/query/item"+i] != null)
								if(rec.Fields["http://www.pellalor.com/enterprise/query/item"+i].Value != null)
									result.Add(rec.Fields["http://www.pellalor.com/enterprise/query/item"+i].Value.ToString());
							rec.Fields.Delete("http://www.pellalor.com/enterprise/query/item"+i);
						}
						methodPosition = 5;
						rec.Fields["http://www.pellalor.com/enterprise/query/count"].Value = "0";
						rec.Fields.Update();
						methodPosition = 6;
						connection.CommitTrans();
						methodPosition = 7;
						rec.Close();
						_clientMessages = result.ToArray(typeof(string)) as string[];
					}
					catch(Exception exc)
					{
						if(exc.Message != "no new messages")
						{
							System.Collections.Specialized.NameValueCollection values = new System.Collections.Specialized.NameValueCollection();
							values.Add("MethodPosition", methodPosition.ToString());
							if(Owner == null)
								values.Add("Owner", "owner == null");
							else
								values.Add("Owner", Owner.MailboxUsername+"::"+Owner.Username);

							values.Add("LoadFromUri", _permanentUri);
							ExceptionManager.Publish(exc, ExceptionLogLevel.Verbose, values);
						}
					}
					finally
					{
						if(connection.State != (int)ADODB.ObjectStateEnum.adStateClosed)
							connection.Close();
					}
				}
				if(_clientMessages == null)
					return new string[0];
				return _clientMessages;
			}
		}

		/// <summary>
		/// Closes StoreConnection, ignoring errors, and drops the owner reference. Operations that
		/// use StoreConnection will fail after this.
		/// </summary>
		public void Dispose()
		{
			try
			{
				this.StoreConnection.Close();
			}
			catch{}
			_owner = null;
			GC.SuppressFinalize(this);
		}

		public string Subject
		{
			get
			{
				return _subject;
			}
		}

		/// <summary>
		/// A plain stored value; nothing in this class sets or reads it.
		/// </summary>
		public string BlockedByFilterGUID
		{
			get
			{
				return _blockedByFilter;
			}
			set
			{
				_blockedByFilter = value;
			}
		}

		#endregion
		#endregion
	}
}
