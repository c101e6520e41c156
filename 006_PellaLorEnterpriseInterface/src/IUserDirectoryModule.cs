  namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Summary description for IUserDirectoryModule.
	/// </summary>
	public interface IUserDirectoryModule : IModule
	{
		IUser[] AllUsers { get;}
		/// <summary>
		/// Each counter is an int and should match the number of entries in AllUsers with that flag
		/// set.
		/// </summary>
		int ToolbarEnabledUsers { get;}
		int FilterEnabledUsers { get;}

		/// <summary>
		/// UserDirectory indexer
		/// </summary>
		IUser this [string Username, string UserDomain] { get; }
		/// <summary>
		/// Looks up a user by IUser.UniqueID; the indexer looks up by name and domain instead.
		/// </summary>
		IUser GetUserFromUniqueID(string uniqueID);
	}
}
