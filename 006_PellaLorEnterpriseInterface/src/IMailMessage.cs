using System;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for MailMessage.
	/// </summary>
	public interface IMailMessage : IDisposable
	{
		string SenderEmail { get;}
		/// <summary>
		/// Headers here is a string array, whereas IMessage exposes a StringCollection.
		/// </summary>
		string [] Headers { get;}

		string MessageBody { get;}

		string[] ToEmail { get; }

		string[] BccEmail { get; }

		string[] CcEmail { get; }

		string OrginalMessage { get; }

		string[] Attachments { get; }

		/// <summary>
		/// Sets the specified header to a new value or removes it if value is null
		/// </summary>
		/// <param name="headerName">Header Name</param>
		/// <param name="headerValue">Header Value</param>
		void SetHeader(string headerName, string headerValue);
		
		/// <summary>
		/// Tells whether OrginalMessage holds the raw source; check it before relying on that text.
		/// </summary>
		bool IsSpecifiedOriginalMessage{get;}
		IUser Owner{ get;}

		string [] ClientMessages{ get;}

		string Subject{ get;}

		/// <summary>
		/// Settable so the blocking filter can record its GUID before the server module blocks the
		/// message.
		/// </summary>
		string BlockedByFilterGUID
		{
			get;
			set;
		}

		string BodyPlainText { get;}
	}
}
