  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for User.
	/// </summary>
	public interface IUser
	{
		string UniqueID
		{
			get;
		}
		string Username
		{
			get;
		}

		/* Used in EML mode
		 */
		string MailboxUsername
		{
			get;
		}
		/* Used in EML mode
		 */
		string MailboxDomainName
		{
			get;
		}

		string Fullname
		{
			get;
		}

		/// <summary>
		/// Changed only through EnableFilter and DisableFilter; IMailServerModule.UpdateUserState
		/// propagates the new state.
		/// </summary>
		bool FilterEnabled
		{
			get;
		}
		bool ToolbarEnabled
		{
			get;
		}

		void EnableFilter();
		void DisableFilter();
		void EnableToolbar();
		void DisableToolbar();
	}
}
