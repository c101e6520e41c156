/*
 * Abstract IMessage base where subclasses supply addresses, raw text, headers, owner and result.
 * SerializableAttribute is not inherited, so each concrete subclass needs its own attribute to be
 * serialized.
 */
using System;
using System.Collections.Specialized;

  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for ProcessingMessage.
	/// </summary>
	[Serializable()]
	public abstract class ProcessingMessage : IMessage
	{
		public abstract string SenderEmail
		{
			get;
		}
		public abstract string[] To
		{
			get;
		}
		public abstract string[] CC
		{
			get;
		}
		public abstract string[] BCC
		{
			get;
		}
		public abstract string OriginalMessage
		{
			get;
		}
		public abstract StringCollection Headers
		{
			get;
		}
		public abstract string OwnerUniqueID
		{
			get;
		}
		public abstract IUser Owner
		{
			get;
			set;
		}
		/// <summary>
		/// A subclass that does not override this reports every message as not preprocessed.
		/// </summary>
		public virtual bool HasBeenPreProcessed
		{
			get
			{
				return false;
			}
		}
		public abstract MESSAGE_FILTER_RESULT ProcessingResult
		{
			get;
			set;
		}
	}
}
