using System;
using System.Security;
using System.Collections.Specialized;

using ADODB;

using PellaLor.Enterprise.Interface;


namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// This object represents a mail message in exchange
	/// </summary>
	[Serializable()]
	[System.Runtime.InteropServices.ComVisible(false)]
	public class ExchangeProcessingMessage: ProcessingMessage
	{
		/// <summary>
		/// Stays null when none of the four sender fields below has a value.
		/// </summary>
		private string mSender= null;
		private string[] mTo= new string[]{};
		private string[] mCC= new string[]{};
		private string[] mBCC= new string[]{};
		private string mOriginalMessage= "";
		private StringCollection mAllHeaders= new StringCollection();

		private MESSAGE_FILTER_RESULT mFilterResult= MESSAGE_FILTER_RESULT.UNSPECIFIED;
		
		private string mOwnerUniqueID= null;
		private IUser mOwner= null;
		private bool mHasBeenPreProcessed= false;

		/// <summary>
		/// Reads the sender, the recipients, the message text and the preprocessing
		/// header from the Exchange record of a message.
		/// </summary>
		/// <param name="messageRecord">The ADODB record of the message</param>
		/// <param name="ownerUniqueId">The unique ID of the message owner</param>
		public ExchangeProcessingMessage(ref Record messageRecord, string ownerUniqueId)
		{
			mOwnerUniqueID= ownerUniqueId;

			if (messageRecord.Fields["urn:schemas:httpmail:fromemail"]!=null
				&& messageRecord.Fields["urn:schemas:httpmail:fromemail"].Value!=null)
			{
				mSender= messageRecord.Fields["urn:schemas:httpmail:fromemail"].Value.ToString();
			}
			else if (messageRecord.Fields["urn:schemas:httpmail:sender"]!=null
				&& messageRecord.Fields["urn:schemas:httpmail:sender"].Value!=null)
			{
				string temp= messageRecord.Fields["urn:schemas:httpmail:sender"].Value.ToString();
				if(temp.IndexOf("<")>-1)
				{
					temp= temp.Substring(temp.IndexOf("<")+1);
				}
				if(temp.IndexOf(">")>-1)
				{
					temp= temp.Substring(0, temp.IndexOf(">"));
				}

				mSender= temp;
			}
			else if (messageRecord.Fields["urn:schemas:mailheader:from"]!=null
				&& messageRecord.Fields["urn:schemas:mailheader:from"].Value!=null)
			{
				string temp= messageRecord.Fields["urn:schemas:mailheader:from"].Value.ToString();
				if(temp.IndexOf("<")>-1)
				{
					temp= temp.Substring(temp.IndexOf("<")+1);
				}
				if(temp.IndexOf(">")>-1)
				{
					temp= temp.Substring(0, temp.IndexOf(">"));
				}

				mSender= temp;
			}
			else if (messageRecord.Fields["urn:schemas:httpmail:reply-to"]!=null
				&& messageRecord.Fields["urn:schemas:httpmail:reply-to"].Value!=null)
			{
				string temp= messageRecord.Fields["urn:schemas:httpmail:reply-to"].Value.ToString();
				if(temp.IndexOf("<")>-1)
				{
					temp= temp.Substring(temp.IndexOf("<")+1);
				}
				if(temp.IndexOf(">")>-1)
				{
					temp= temp.Substring(0, temp.IndexOf(">"));
				}

				mSender= temp;
			}

			if (messageRecord.Fields["urn:schemas:httpmail:to"].Value!=null)
			{
				// Split on commas only, so entries keep their spaces: "a@x, b@y" gives "a@x" and "
				// b@y". An empty value gives one empty entry. If the field has no value, the list
				// stays an empty array.
				mTo= messageRecord.Fields["urn:schemas:httpmail:to"].Value.ToString().Split(new char[]{','});
			}

			if (messageRecord.Fields["urn:schemas:httpmail:bcc"].Value!=null)
			{
				mBCC= messageRecord.Fields["urn:schemas:httpmail:bcc"].Value.ToString().Split(new char[]{','});
			}

			if (messageRecord.Fields["urn:schemas:httpmail:cc"].Value!=null)
			{
				mCC= messageRecord.Fields["urn:schemas:httpmail:cc"].Value.ToString().Split(new char[]{','});
			}
			
			// Open a ADODB.Stream object and load the message body
			Stream stream = new StreamClass();
			try
			{
				stream.Open( messageRecord, ConnectModeEnum.adModeRead, StreamOpenOptionsEnum.adOpenStreamFromRecord, "", "" );
				// ADO only lets Charset be set while Position is 0, so this rewind must come
				// first.
				stream.Position = 0;
				// The body is always decoded as ASCII, whatever charset the message declares.
				stream.Charset = "ascii";
				// -1 reads all remaining text.
				mOriginalMessage= stream.ReadText( -1 );
			}
			finally
			{
				// A failing Close is swallowed so it cannot replace an exception thrown by the
				// read.
				try
				{
					stream.Close();
				}
				catch
				{
				}
			}

			if (messageRecord.Fields["urn:schemas:mailheader:X-SEM-PREPROCESSING"]!=null
				&& messageRecord.Fields["urn:schemas:mailheader:X-SEM-PREPROCESSING"].Value!=null)
			{
				try
				{
					// If the header value cannot be converted, the result stays UNSPECIFIED. A
					// header that holds UNSPECIFIED itself also does not count as preprocessed.
					mFilterResult= (MESSAGE_FILTER_RESULT)Convert.ToInt32(messageRecord.Fields["urn:schemas:mailheader:X-SEM-PREPROCESSING"].Value);
				}
				catch
				{
				}
				if (mFilterResult != MESSAGE_FILTER_RESULT.UNSPECIFIED)
				{
					mHasBeenPreProcessed= true;
				}
			}
		}

		/// <summary>
		/// The original message in its entirety
		/// </summary>
		public override string OriginalMessage
		{
			get { return mOriginalMessage; }
		}

		/// <summary>
		/// The sender of the message
		/// </summary>
		public override string SenderEmail
		{
			get { return mSender; }
		}

		/// <summary>
		/// The To list of recipients
		/// </summary>
		public override string[] To
		{
			get { return mTo; }
		}

		/// <summary>
		/// The CC list of recipients
		/// </summary>
		public override string[] CC
		{
			get { return mCC; }
		}

		/// <summary>
		/// The BCC list of recipients
		/// </summary>
		public override string[] BCC
		{
			get { return mBCC; }
		}

		/// <summary>
		/// The current result of the message processing
		/// </summary>
		public override MESSAGE_FILTER_RESULT ProcessingResult
		{
			get { return mFilterResult; }
			// Setting this does not change HasBeenPreProcessed, which is fixed at construction.
			set { mFilterResult= value; }
		}

		/// <summary>
		/// All headers in the message
		/// </summary>
		public override StringCollection Headers
		{
			get { return mAllHeaders; }
		}

		/// <summary>
		/// The message owner
		/// </summary>
		public override IUser Owner
		{
			get { return mOwner; }
			set { mOwner= value; }
		}

		/// <summary>
		/// The unique ID of the message owner
		/// </summary>
		public override string OwnerUniqueID
		{
			get { return mOwnerUniqueID; }
		}

		/// <summary>
		/// Used to determine if the message has been seen previously by this or another
		/// instance of PellaLor.  The value is determined at object creation by checking
		/// for the preprocessing header.
		/// </summary>
		public override bool HasBeenPreProcessed
		{
			get { return mHasBeenPreProcessed; }
		}
	}
}
