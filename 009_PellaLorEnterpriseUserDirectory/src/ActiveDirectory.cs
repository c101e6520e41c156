/*
 * Resolves mailbox users against Active Directory and keeps two layers of cache. The first layer
 * is a pair of case-insensitive in-memory tables: one keyed by "alias@domain" and one mapping
 * unique ID to that key. The second is a SQLite file, UserCache.dat, beside the assembly, which
 * stores each user's filter and toolbar flags. The constructor registers the instance in a static
 * field and makes sure the TUsers table exists, so it must run before any ActiveDirectoryUser is
 * built or changed. Lookups by mailbox name or unique ID try memory first, then SQLite, then the
 * directory, and register what they find in the in-memory tables. AllUsers periodically reloads
 * mail-enabled directory entries homed on this machine, and UpdateCache inserts or updates one
 * user's row.
 */
using System;
using System.IO;
using System.Text;
using PellaLor.Enterprise;
using System.Diagnostics;
using PellaLor.Enterprise.Interface;
using PellaLor.Enterprise.Common.Cache;
using System.Collections;
using System.DirectoryServices;
using System.Data;

namespace PellaLor.Enterprise.UserDirectory
{
    public sealed class ActiveDirectory : IUserDirectoryModule, IModule
    {
        /// <summary>
        /// Per-user bit flags; a state may combine both enabled bits, and zero means neither
        /// feature is on.
        /// </summary>
        [System.Flags()]
        internal enum USER_ENABLED_STATE
        {
            adUserDisabled = 0,
            adUserToolbarEnabled = 2,
            adUserFilterEnabled = 4
        }
        /// <summary>
        /// Matches one person/user object by exact userPrincipalName, where {0} is the account part
        /// and {1} the domain.
        /// </summary>
        internal const string LDAPQUERY_SEARCH_USER = "(&(objectCategory=person)(objectClass=user)(userPrincipalName={0}@{1}))";
        /// <summary>
        /// Prefix search on alternate mailbox, UPN or Exchange alias; {0} must be LDAP-escaped
        /// before formatting so the trailing * stays the only wildcard.
        /// </summary>
        internal const string LDAPQUERY_SEARCH_UNKNOWN = "(&(|(otherMailbox={0}*)(userPrincipalName={0}*)(mailnickname={0}*)))";
        /// <summary>
        /// Matches public folders not hidden from address lists, plus mail-enabled people or users
        /// whose home server name ends in /cn={0}, excluding entries whose userAccountControl has
        /// the 2 bit set under the bitwise-AND matching rule (disabled accounts).
        /// </summary>
        internal const string LDAPQUERY_SEARCH_MAILENABLED = "(|(&(mailnickname=*)(objectCategory=publicFolder)(msExchHideFromAddressLists=FALSE))(&(mailnickname=*)(msExchHomeServerName=*/cn={0})(|(objectCategory=person)(objectClass=user))(!(userAccountControl:1.2.840.113556.1.4.803:=2))))";
        /// <summary>
        /// State for users with no stored row: filter bit set or not according to configuration,
        /// toolbar off. If reading the configuration throws, both bits are returned instead.
        /// </summary>
        internal static USER_ENABLED_STATE DefaultUserState()
        {
            try
            {
                return (Configuration.DefaultMailboxFilteringEnabled == true ? PellaLor.Enterprise.UserDirectory.ActiveDirectory.USER_ENABLED_STATE.adUserFilterEnabled : 0);
            }
            catch
            {
                return PellaLor.Enterprise.UserDirectory.ActiveDirectory.USER_ENABLED_STATE.adUserToolbarEnabled | PellaLor.Enterprise.UserDirectory.ActiveDirectory.USER_ENABLED_STATE.adUserFilterEnabled;
            }
        }
        /// <summary>
        /// Set by the constructor; ActiveDirectoryUser reaches the module through CurrentInstance,
        /// so it is null until a module has been constructed.
        /// </summary>
        private static ActiveDirectory _instance = null;
        internal static ActiveDirectory CurrentInstance
        {
            get { return _instance; }
        }

        private string _default_naming_context = "";
        /// <summary>
        /// Read once from rootDSE on first use and reused for the life of the instance; an empty
        /// string means not yet loaded.
        /// </summary>
        internal string DEFAULT_NAMING_CONTEXT
        {
            get
            {
                if (_default_naming_context == "")
                {
                    //Get the default naming context of the local LDAP store
                    System.DirectoryServices.DirectoryEntry dirEntryRoot = new System.DirectoryServices.DirectoryEntry("LDAP://rootDSE");
                    _default_naming_context = dirEntryRoot.Properties["defaultNamingContext"].Value.ToString().Trim();
                    dirEntryRoot.Close();
                }
                return _default_naming_context;


            }
        }
        private string _local_domain = "";
        internal string LOCAL_DOMAIN
        {
            get
            {
                if (_local_domain == "")
                    _local_domain = String.Join(".", DEFAULT_NAMING_CONTEXT.ToLower().Split(',')).Replace("dc=", "");

                return _local_domain;
            }
        }

        /// <summary>
        /// Creates a new Active Directory User interface object
        /// </summary>
        public ActiveDirectory()
            : base()
        {
            //set the static holder for calls from the users function
            _instance = this;
            InitializeUserCache();
        }
        /// <summary>
        /// Time of the last AllUsers directory reload; MinValue makes the first AllUsers call
        /// reload.
        /// </summary>
        DateTime _usersLastRefresh = DateTime.MinValue;
        /// <summary>
        /// Maps the lower-cased "alias@domain" key to its user object; the comparer also makes
        /// lookups case-insensitive.
        /// </summary>
        Hashtable _users = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
        /// <summary>
        /// Maps a user's UniqueID to its key in _users, so a unique-ID lookup takes two steps.
        /// </summary>
        Hashtable _userUIDUsersReference = new Hashtable(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());

        /// <summary>
        /// Opens or creates UserCache.dat and, when sqlite_master lists no TUsers table, creates it
        /// with indexes on unique ID and key. Failures are published and swallowed, so construction
        /// continues even without a usable cache file.
        /// </summary>
        private void InitializeUserCache()
        {
            string CacheFilePath = Path.Combine(Framework.AssemblyPath, "UserCache.dat");
            // New is derived from whether the file exists, e.g. New=True on the very first run.
            string connectionstring = "Data Source=" + CacheFilePath + ";Compress=False;New=" + (!File.Exists(CacheFilePath)).ToString();
            using (PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection(connectionstring))
            {
                try
                {
                    conn.Open();
                    PellaLor.Enterprise.Data.SQLite.SQLiteCommand comm = conn.CreateCommand();


                    comm.CommandText = "SELECT tbl_name FROM sqlite_master WHERE tbl_name = 'TUsers'";
                    // ExecuteScalar yields null when no row matches, which signals that the table
                    // still has to be created.
                    if (comm.ExecuteScalar() == null)
                    {
                        //Create the users database
                        comm.CommandText = "CREATE TABLE TUsers ( FldUniqueID VARCHAR(200) , FldUserName VARCHAR(200), FldFullName VARCHAR(400), FldKey VARCHAR(200), FldFilterEnabled INTEGER, FldToolbarEnabled INTEGER)";
                        comm.ExecuteNonQuery();
                        comm.CommandText = "CREATE INDEX T_UsersCol0 ON TUsers ( FldUniqueID )";
                        comm.ExecuteNonQuery();
                        comm.CommandText = "CREATE INDEX T_UsersCol3 ON TUsers ( FldKey )";
                        comm.ExecuteNonQuery();
                    }

                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                    ExceptionManager.PublishMessage("Failed to validate UserCase Database", EventLogEntryType.FailureAudit);
                }
                finally
                {
                    try { conn.Close(); }
                    catch { }
                }
            }

        }

        /// <summary>
        /// Same file as InitializeUserCache but always New=False, since the file is expected to
        /// exist once the constructor has run.
        /// </summary>
        private string GetConnectionString()
        {
            return "Data Source=" + System.IO.Path.Combine(Framework.AssemblyPath, "UserCache.dat") + ";Compress=False;New=False";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' literal, e.g. O'Neil becomes
        /// O''Neil; null passes through as null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Replaces characters special in LDAP filters with backslash hex escapes, e.g. a*b(c)
        /// becomes a\2ab\28c\29, so input cannot add wildcards or groups; null stays null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the stored flags for a unique ID, reading from a DataSet of the whole TUsers
        /// table kept in ObjectCache under UD_ALLUSERS.
        /// </summary>
        internal USER_ENABLED_STATE GetUserState(string uniqueId)
        {
            DataSet allusers = ObjectCache.Get("UD_ALLUSERS") as DataSet;
            //Check for the table name 
            if (allusers == null)
            {

                using (PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection(GetConnectionString()))
                {
                    try
                    {
                        conn.Open();

                        using (PellaLor.Enterprise.Data.SQLite.SQLiteDataAdapter da = new PellaLor.Enterprise.Data.SQLite.SQLiteDataAdapter("SELECT * FROM TUsers", conn))
                        {
                            allusers = new DataSet();
                            da.Fill(allusers);
                            // Kept for ten minutes; rows written by UpdateCache reach this lookup
                            // only once the cached DataSet is reloaded.
                            ObjectCache.Add("UD_ALLUSERS", allusers, new TimeSpan(0, 0, 10, 0, 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.Publish(ex);
                    }
                    finally
                    {
                        try { conn.Close(); }
                        catch { }
                    }
                }

            }
            // allusers is still null here only when loading failed, in which case the default
            // state is returned.
            if (allusers != null)
            {
                // DataTable.Select takes a filter expression, so the ID is quoted like a SQL
                // literal; only the first matching row is used.
                DataRow[] rows = allusers.Tables[0].Select("FldUniqueId='" + EscapeSqlValue(uniqueId) + "'");
                if (rows.Length > 0)
                {
                    USER_ENABLED_STATE returnValue = USER_ENABLED_STATE.adUserDisabled;
                    // A column holding 1 sets its bit; any other value leaves the bit clear.
                    if (Convert.ToInt32(rows[0]["FldFilterEnabled"]) == 1)
                    {
                        returnValue |= USER_ENABLED_STATE.adUserFilterEnabled;
                    }
                    if (Convert.ToInt32(rows[0]["FldToolbarEnabled"]) == 1)
                    {
                        returnValue |= USER_ENABLED_STATE.adUserToolbarEnabled;
                    }
                    return returnValue;
                }

            }

            // Reached when no row matches or the table could not be loaded.
            return DefaultUserState();
        }

        /// <summary>
        /// Loads one TUsers row by FldKey when searchForIsKey is true, otherwise by FldUniqueId. It
        /// builds a user from the row and registers it in both in-memory tables without replacing
        /// entries already there. Returns null when no row matches or on any error, which is
        /// published.
        /// </summary>
        private ActiveDirectoryUser GetFromCache(string searchFor, bool searchForIsKey)
        {
            using (PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection(GetConnectionString()))
            {
                try
                {
                    conn.Open();
                    using (PellaLor.Enterprise.Data.SQLite.SQLiteCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = "SELECT * FROM TUsers WHERE " + (searchForIsKey ? "FldKey" : "FldUniqueId") + "='" + EscapeSqlValue(searchFor) + "'";

                        using (PellaLor.Enterprise.Data.SQLite.SQLiteDataReader reader = comm.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            if (reader.Read())
                            {
                                // Ordinals follow the CREATE TABLE order: 0 unique ID, 1 user
                                // name, 2 full name, 3 key, 4 filter flag, 5 toolbar flag.
                                string key = reader.GetString(3).Trim();
                                string uid = reader.GetString(0).Trim();
                                string username = reader.GetString(1).Trim();
                                string fullname = reader.GetString(2).Trim();
                                ActiveDirectoryUser returnValue = new ActiveDirectoryUser(uid, username, fullname, key.Split('@')[0], key.Split('@')[1], reader.GetInt32(4) == 1, reader.GetInt32(5) == 1);
                                lock (_users.SyncRoot)
                                {
                                    if (!_users.ContainsKey(key))
                                        _users.Add(key, returnValue);
                                }
                                lock (_users.SyncRoot)
                                {
                                    if (!_userUIDUsersReference.ContainsKey(returnValue.UniqueID))
                                        _userUIDUsersReference.Add(returnValue.UniqueID, key);
                                }
                                return returnValue;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
                finally
                {
                    try { conn.Close(); }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the user's row: an UPDATE by unique ID, then an INSERT only when no row was
        /// updated. Other IUser types are ignored, and errors are published and swallowed, so
        /// callers cannot tell whether the write happened.
        /// </summary>
        internal void UpdateCache(ref IUser UserObject)
        {
            if (!(UserObject is ActiveDirectoryUser))
                return;
            ActiveDirectoryUser update = UserObject as ActiveDirectoryUser;
            using (PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection(GetConnectionString()))
            {
                try
                {
                    conn.Open();
                    using (PellaLor.Enterprise.Data.SQLite.SQLiteCommand comm = conn.CreateCommand())
                    {
                        // Values are escaped and concatenated into the statement; the key is
                        // rebuilt from the lower-cased alias and domain.
                        comm.CommandText = "UPDATE TUsers SET FldUsername = '" + EscapeSqlValue(update.Username) + "',FldFullname = '" + EscapeSqlValue(update.Fullname) + "',FldKey = '" + EscapeSqlValue(update.MailboxUsername.ToLower()) + "@" + EscapeSqlValue(update.MailboxDomainName.ToLower()) + "',FldFilterEnabled = " + (update.FilterEnabled ? "1" : "0") + ",FldToolbarEnabled = " + (update.ToolbarEnabled ? "1" : "0") + " WHERE FldUniqueId ='" + EscapeSqlValue(update.UniqueID) + "'";
                        if (comm.ExecuteNonQuery() == 0)
                        {
                            // The key is lower-cased here as in the UPDATE.
                            comm.CommandText = "INSERT INTO TUsers (FldUniqueId, FldUserName, FldFullname, FldKey, FldFilterEnabled, FldToolbarEnabled ) VALUES ('" + EscapeSqlValue(update.UniqueID) + "','" + EscapeSqlValue(update.Username) + "','" + EscapeSqlValue(update.Fullname) + "','" + EscapeSqlValue(update.MailboxUsername.ToLower()) + "@" + EscapeSqlValue(update.MailboxDomainName.ToLower()) + "'," + (update.FilterEnabled ? "1" : "0") + "," + (update.ToolbarEnabled ? "1" : "0") + ")";
                            comm.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
                finally
                {
                    try { conn.Close(); }
                    catch { }
                }
            }

        }

        /// <summary>
        /// Selects a single object from the Active Directory store (searches the default naming context)
        /// </summary>
        /// <param name="LDAPQuery">The Query that identifies the user</param>
        /// <returns>Returns a <code>SearchResult</code> for the user</returns>
        internal SearchResult SelectSingleADObject(string LDAPQuery)
        {
            using (DirectorySearcher dirSearch = new DirectorySearcher(new DirectoryEntry("LDAP://" + LOCAL_DOMAIN + "/" + DEFAULT_NAMING_CONTEXT)))
            {
                // Only the ten listed attributes are loaded, and PropertiesToUser reads from this
                // set. FindOne returns null when nothing matches, which the indexer checks.
                dirSearch.Filter = LDAPQuery;

                //Load the properties we need from the search result
                dirSearch.PropertiesToLoad.AddRange(new string[10] { "Name", 
                                                                    "displayName", 
                                                                    "givenName", 
                                                                    "mail", 
                                                                    "mailNickname",
                                                                    "objectGuid", 
                                                                    "proxyAddresses", 
                                                                    "sn", 
                                                                    "sAMAccountName", 
                                                                    "userPrincipalName" });
                dirSearch.CacheResults = true;
                //Perform the query
                return dirSearch.FindOne();
            }

        }

        /// <summary>
        /// Selects a Collection of objects from the Active Directory store (searches the default naming context)
        /// </summary>
        /// <param name="LDAPQuery">The Query that identifies the user</param>
        /// <returns>Returns a <code>SearchResultCollection</code> for the user</returns>
        internal SearchResultCollection SelectADObjects(string LDAPQuery)
        {
            // Same search as SelectSingleADObject but returns every match; the caller owns the
            // collection and disposes it, as AllUsers does.
            using (DirectorySearcher dirSearch = new DirectorySearcher(new DirectoryEntry("LDAP://" + LOCAL_DOMAIN + "/" + DEFAULT_NAMING_CONTEXT)))
            {
                dirSearch.Filter = LDAPQuery;
                //Load the properties we need from the search result
                dirSearch.PropertiesToLoad.AddRange(new string[10] { "Name", 
                                                                "displayName", 
                                                                "givenName", 
                                                                "mail", 
                                                                "mailNickname",
                                                                "objectGuid", 
                                                                "proxyAddresses", 
                                                                "sn", 
                                                                "sAMAccountName", 
                                                                "userPrincipalName" });
                dirSearch.CacheResults = true;
                //Perform the query
                return dirSearch.FindAll();
            }

        }

        /// <summary>
        /// Builds a user from search-result attributes; the constructor calls GetUserState, so
        /// stored SQLite flags, or the default state, are applied.
        /// </summary>
        private ActiveDirectoryUser PropertiesToUser(ResultPropertyCollection properties)
        {
            string fullname = "";

            // Full name examples: givenName Ann and sn Lee give "Ann Lee", sn alone gives "Lee",
            // and with neither the Name attribute is used.
            if (properties.Contains("givenName"))
                fullname += properties["givenName"][0].ToString();
            if (properties.Contains("sn"))
                fullname += (fullname != "" ? " " : "") + properties["sn"][0].ToString();
            if (fullname == "")
                fullname = properties["Name"][0].ToString();

            ArrayList otherSMTP = new ArrayList();
            if (properties["proxyAddresses"] != null)
                foreach (string address in properties["proxyAddresses"])
                    if (address.ToLower().StartsWith("smtp:"))
                        otherSMTP.Add(address.ToLower().Split(new char[] { ':' }, 2)[1]);

            string[] proxyaddresses = otherSMTP.ToArray(typeof(string)) as string[];

            string PrimarySMTP = "";
            if (properties.Contains("mail"))
                PrimarySMTP = properties["mail"][0].ToString();
            string mailbox = "";
            if (properties.Contains("mailNickname"))
                mailbox = properties["mailNickname"][0].ToString();
            // objectGuid arrives as bytes and becomes a lower-case hex string, 32 characters for a
            // 16-byte GUID; if it is not a byte array, its text is encoded as UTF-8 and hexed
            // instead.
            string uid = ActiveDirectoryUser.ConvertToOctetString(properties["objectGuid"][0] as byte[] ?? Encoding.UTF8.GetBytes(properties["objectGuid"][0].ToString()));

            // User name falls back from sAMAccountName to userPrincipalName to name.
            return new ActiveDirectoryUser(uid, properties.Contains("sAMAccountName") ? properties["sAMAccountName"][0].ToString() : properties.Contains("userPrincipalName") ? properties["userPrincipalName"][0].ToString() : properties["name"][0].ToString(), fullname, PrimarySMTP, proxyaddresses, mailbox);
        }

        #region IUserDirectoryModule Members


        /// <summary>
        /// Looks up a user by mailbox alias and domain: first in memory, then in SQLite by key,
        /// then with a prefix search in the directory. A directory hit is registered in both tables
        /// and written to SQLite; when nothing is found the result is null.
        /// </summary>
        public IUser this[string mailboxUsername, string mailboxDomainName]
        {
            get
            {
                IUser user = _users[mailboxUsername.ToLower() + "@" + mailboxDomainName.ToLower()] as IUser;
                if (user == null)
                {
                    user = GetFromCache(mailboxUsername.ToLower() + "@" + mailboxDomainName.ToLower(), true);
                    if (user == null)
                    {
                        // The directory fallback filters on the escaped username prefix only.
                        SearchResult searchResult = SelectSingleADObject(String.Format(LDAPQUERY_SEARCH_UNKNOWN, EscapeLdapFilterValue(mailboxUsername)));
                        if (searchResult != null)
                        {
                            user = PropertiesToUser(searchResult.Properties);
                            // Registered under the found user's own alias and domain, which may
                            // differ from the requested pair; if that key already exists, the
                            // existing object is returned instead of the new one.
                            string key = user.MailboxUsername.ToLower() + "@" + user.MailboxDomainName.ToLower();
                            lock (_users.SyncRoot)
                            {
                                if (_users.ContainsKey(key))
                                    user = (_users[key] as IUser);
                                else
                                    _users.Add(key, user);
                            }
                            lock (_users.SyncRoot)
                            {
                                if (_userUIDUsersReference.ContainsKey(user.UniqueID))
                                    _userUIDUsersReference[user.UniqueID] = key;
                                else
                                    _userUIDUsersReference.Add(user.UniqueID, key);
                            }
                            // Persisting the row lets later lookups be answered from SQLite.
                            UpdateCache(ref user);
                        }
                    }
                }
                return user;
            }
        }

        /// <summary>
        /// Returns a snapshot array of the in-memory users, first reloading from the directory when
        /// the last reload is more than 30 minutes old.
        /// </summary>
        public IUser[] AllUsers
        {
            get
            {

                // With _usersLastRefresh at MinValue the difference is huge, so the first call
                // always reloads; after that, reloads happen at most once per 30 minutes of
                // successful runs.
                TimeSpan timeBetweenRefresh = DateTime.Now - _usersLastRefresh;
                if (timeBetweenRefresh.TotalMinutes > 30) //Check cache age
                {
                    // Every write to either table, and the snapshot below, holds this one lock.
                    lock (_users.SyncRoot)
                    {
                        //Building a search filter
                        string ldapQuery = String.Format(LDAPQUERY_SEARCH_MAILENABLED, System.Environment.MachineName);
                        // The machine name fills the home-server cn, so only mailboxes homed on
                        // this server, plus visible public folders, come back.
                        SearchResultCollection result = SelectADObjects(ldapQuery);
                        foreach (SearchResult sr in result)
                        {
                            ActiveDirectoryUser user = PropertiesToUser(sr.Properties);
                            // A known unique ID replaces the object under its existing key even if
                            // alias or domain changed; this branch writes nothing to SQLite.
                            if (_userUIDUsersReference.ContainsKey(user.UniqueID))
                                _users[_userUIDUsersReference[user.UniqueID]] = user;
                            else if (user != null && !user.Fullname.ToLower().StartsWith("systemmailbox{"))
                            {
                                string key = user.MailboxUsername.ToLower() + "@" + user.MailboxDomainName.ToLower();
                                if (_users.ContainsKey(key))
                                    _users[key] = user;
                                else
                                    _users.Add(key, user);
                                if (_userUIDUsersReference.ContainsKey(user.UniqueID))
                                    _userUIDUsersReference[user.UniqueID] = key;
                                else
                                    _userUIDUsersReference.Add(user.UniqueID, key);

                                // Flags here came from GetUserState during PropertiesToUser, so
                                // only rows with a stored or default enabled state are written
                                // back.
                                if (user != null)
                                    if (user.FilterEnabled | user.ToolbarEnabled)
                                    {
                                        //Update only if filtering or the toolbar is enabled
                                        IUser userToCache = user;
                                        UpdateCache(ref userToCache);
                                    }
                            }
                        }
                        result.Dispose();
                        // Set only after the loop completes; an exception from the search or the
                        // loop leaves it unchanged, so the next call tries again.
                        this._usersLastRefresh = DateTime.Now;

                    };

                }
                // The snapshot is built from the current table.
                lock (_users.SyncRoot)
                {
                    // Count and keys are read under the same lock, so the array is filled exactly.
                    IUser[] returnValue = new IUser[_users.Count];
                    int position = 0;
                    foreach (string key in _users.Keys)
                        returnValue[position++] = _users[key] as IUser;
                    return returnValue;
                }

            }
        }

        /// <summary>
        /// Counts rows in SQLite, not the in-memory table, so users held only in memory are not
        /// counted; errors are published and give 0. The return inside try still runs the finally
        /// block.
        /// </summary>
        public int ToolbarEnabledUsers
        {
            get
            {
                using (PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection(GetConnectionString()))
                {
                    try
                    {
                        conn.Open();
                        using (PellaLor.Enterprise.Data.SQLite.SQLiteCommand comm = conn.CreateCommand())
                        {
                            comm.CommandText = "SELECT Count(*) FROM TUsers WHERE FldToolbarEnabled = 1";
                            return Convert.ToInt32(comm.ExecuteScalar());
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.Publish(ex);
                    }
                    finally
                    {
                        try { conn.Close(); }
                        catch { }
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Same as ToolbarEnabledUsers, but for the filter flag.
        /// </summary>
        public int FilterEnabledUsers
        {
            get
            {
                using (PellaLor.Enterprise.Data.SQLite.SQLiteConnection conn = new PellaLor.Enterprise.Data.SQLite.SQLiteConnection(GetConnectionString()))
                {
                    try
                    {
                        conn.Open();
                        using (PellaLor.Enterprise.Data.SQLite.SQLiteCommand comm = conn.CreateCommand())
                        {
                            comm.CommandText = "SELECT Count(*) FROM TUsers WHERE FldFilterEnabled = 1";
                            return Convert.ToInt32(comm.ExecuteScalar());
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.Publish(ex);
                    }
                    finally
                    {
                        try { conn.Close(); }
                        catch { }
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Finds a user by unique ID in memory, then in SQLite, then by binding to the directory
        /// object with that GUID. The result is stored in both in-memory tables, but nothing is
        /// written to SQLite here.
        /// </summary>
        public IUser GetUserFromUniqueID(string uniqueID)
        {
            //Try to find the user in the cache first
            try
            {
                IUser user = null;

                // The memory lookup takes two steps: unique ID to key, then key to user.
                if (_userUIDUsersReference.ContainsKey(uniqueID))
                    user = _users[_userUIDUsersReference[uniqueID]] as IUser;

                if (user == null)
                {
                    //Searching for user in cache
                    string logMessage = "Getting user with id: " + uniqueID + " from cache";
                    // GetFromCache already adds found rows to both tables; the code below then
                    // overwrites those entries with the same object.
                    user = GetFromCache(uniqueID, false);
                    if (user == null)
                    {

                        logMessage += "\nUser not found in cache";
                        string strFullLdapPath = "LDAP://" + LOCAL_DOMAIN + "/<GUID=" + uniqueID + ">";
                        DirectoryEntry dirEntry = new DirectoryEntry(strFullLdapPath);
                        if (dirEntry == null)
                            return null;

                        logMessage += "\nCreating user from path: " + strFullLdapPath;

                        try
                        {
                            // DirectoryEntry binds lazily, so a bad GUID or missing attribute
                            // surfaces here while the constructor reads properties. This user gets
                            // the default state, not stored flags.
                            user = new ActiveDirectoryUser(dirEntry, DefaultUserState());
                        }
                        catch (Exception ex)
                        {
                            logMessage += "\nFailed creating user from path";
                            ExceptionManager.Publish(new Exception(logMessage, ex));
                            // The rethrow is caught by the outer handler, which publishes again
                            // and returns null, so callers see null instead of an exception.
                            throw ex;
                        }

                    }
                    // Unlike GetFromCache, entries already under this key and ID are replaced.
                    string key = user.MailboxUsername.ToLower() + "@" + user.MailboxDomainName.ToLower();
                    lock (_users.SyncRoot)
                    {
                        if (_users.ContainsKey(key))
                            _users[key] = user;
                        else
                            _users.Add(key, user);
                    }
                    lock (_users.SyncRoot)
                    {
                        if (_userUIDUsersReference.ContainsKey(user.UniqueID))
                            _userUIDUsersReference[user.UniqueID] = key;
                        else
                            _userUIDUsersReference.Add(user.UniqueID, key);
                    }

                }
                return user;
            }
            catch (Exception ex)
            {
                // Any failure, including the rethrow above, ends in a null result.
                ExceptionManager.Publish(ex);
            }
            return null;

        }

        #endregion

        #region IModule Members

        string IModule.ModuleShortName
        {
            get { return "ADUM"; }
        }

        string IModule.ModuleDescription
        {
            get { return "Microsoft Active Directory User Module for PellaLor Enterprise"; }
        }

        string IModule.ModuleFullName
        {
            get { return "Microsoft Active Directory User Module"; }
        }

        /// <summary>
        /// A new Guid is parsed from the same literal on each call, so every call returns an equal
        /// value.
        /// </summary>
        Guid IModule.ModuleGUID
        {
            get { return new Guid("{A193D9BC-CA2E-4fea-BBC9-BE578BFA2C5C}"); }
        }

        #endregion
    }
}
