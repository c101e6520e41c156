/*
 * Holds one directory user's identity, mailbox alias and domain, and the filter and toolbar flags.
 * An instance can be built from search attributes, with flags read through
 * ActiveDirectory.CurrentInstance.GetUserState. It can also be built from a SQLite row with its
 * stored flags, or from a DirectoryEntry with flags given by the caller. The Enable and Disable
 * methods write the whole user back through UpdateCache, while the property setters change only
 * memory. Both paths that use CurrentInstance need an ActiveDirectory module to have been
 * constructed first.
 */
using System.Text;
using System.DirectoryServices;
using PellaLor.Enterprise.Interface;
namespace PellaLor.Enterprise.UserDirectory
{
    public class ActiveDirectoryUser  : IUser
    {
        private string _samAccountName;
        private string _adPath;
        private string _fullName;
        private string _exchangeAlias;
        /// <summary>
        /// Set by LoadFromDirectoryEntry and by the two flag setters; the other constructors leave
        /// it at DateTime.MinValue.
        /// </summary>
        private System.DateTime _lastRefreshed;

        private string _uniqueId = "";
        private string _mailboxDomain = "";
        
        private bool _filterEnabled = false;
        private bool _toolbarEnabled = false;
        internal ActiveDirectoryUser(string UniqueId,string Username, string FullName, string primarySMTP, string[] otherSMTP, string mailAlias): base()
        {
            _uniqueId = UniqueId;
            _samAccountName = Username;
            _fullName = FullName;
            _exchangeAlias = mailAlias;
            string[] addressParts = primarySMTP.Split(new char[] { '@' }, 2);
            if (addressParts.Length > 1)
            {
                _mailboxDomain = addressParts[1];
                if (addressParts[0].ToLower () != _exchangeAlias.ToLower ()) //Use the first part of the primary email if it differs from the mailbox alias
                    _exchangeAlias = addressParts[0].ToLower();
            }
            
            // Reads the stored flags, or the default state, using the unique ID set just above.
            PellaLor.Enterprise.UserDirectory.ActiveDirectory.USER_ENABLED_STATE state = ActiveDirectory.CurrentInstance.GetUserState(UniqueID);

            _filterEnabled = (state & ActiveDirectory.USER_ENABLED_STATE.adUserFilterEnabled)
                == ActiveDirectory.USER_ENABLED_STATE.adUserFilterEnabled;
            _toolbarEnabled = (state & ActiveDirectory.USER_ENABLED_STATE.adUserToolbarEnabled)
                == ActiveDirectory.USER_ENABLED_STATE.adUserToolbarEnabled;
        }
		/// <summary>
		/// Rebuilds a user from a TUsers row with its stored flags; no directory path is known, so
		/// Path is empty.
		/// </summary>
		internal ActiveDirectoryUser(string UniqueId, string UserName, string  FullName, string UserMailboxName, string UserMailboxDomain, bool IsFilterEnabled, bool IsToolbarEnabled) : base()
		{
			_uniqueId = UniqueId;
            _adPath = "";
			_fullName = FullName;
			_samAccountName = UserName;
			_mailboxDomain = UserMailboxDomain;
			_exchangeAlias = UserMailboxName;
			_filterEnabled = IsFilterEnabled;
			_toolbarEnabled = IsToolbarEnabled;
		}

        /// <summary>
        /// Loads from a directory entry and takes each flag from the matching bit of the given
        /// state.
        /// </summary>
        internal ActiveDirectoryUser(DirectoryEntry user, PellaLor.Enterprise.UserDirectory.ActiveDirectory.USER_ENABLED_STATE state)
            : base()
        {
            LoadFromDirectoryEntry(ref user);
            _filterEnabled = (state & ActiveDirectory.USER_ENABLED_STATE.adUserFilterEnabled)
                == ActiveDirectory.USER_ENABLED_STATE.adUserFilterEnabled;
            _toolbarEnabled = (state & ActiveDirectory.USER_ENABLED_STATE.adUserToolbarEnabled)
                == ActiveDirectory.USER_ENABLED_STATE.adUserToolbarEnabled;
        }
        internal ActiveDirectoryUser(DirectoryEntry user, bool filterEnabled, bool toolbarEnabled)
            : base()
        {
            LoadFromDirectoryEntry(ref user);
            _filterEnabled = filterEnabled;
            _toolbarEnabled = toolbarEnabled;
        }
        private void LoadFromDirectoryEntry(ref DirectoryEntry user)
        {
            _adPath = user.Path;
            // Drops the first three characters of the entry name, e.g. CN=Ann Lee becomes Ann Lee.
            _fullName = user.Name.Remove(0, 3);

            _samAccountName = user.Properties["sAMAccountName"].Value != null ? user.Properties["sAMAccountName"].Value.ToString() : user.Properties["Name"].Value.ToString();
            _uniqueId = user.NativeGuid;
            
            // Indexing [0] throws when mailNickname or mail has no value, so such entries fail
            // construction.
            _exchangeAlias =  user.Properties["mailNickname"][0].ToString().ToLower().Trim();
            string mail = user.Properties["mail"][0].ToString();

            if (mail.IndexOf("@") >-1)
            {
                _mailboxDomain = mail.Substring(mail.IndexOf("@") + 1).ToLower().Trim();
                mail = mail.Substring(0, mail.IndexOf("@")).ToLower().Trim();
                if (mail != _exchangeAlias)
                    _exchangeAlias = mail;
            }
            _lastRefreshed = System.DateTime.Now;

        }
        
	    #region IUser Members

        public System.DateTime LastRefreshed
        {
            get { return _lastRefreshed; }
        }

        public string Path
        {
            get { return _adPath; }
        }
        public string UniqueID
        {
            get
            {
                return _uniqueId;
            }
        }
        public string MailboxUsername
        {
            get
            {
                return _exchangeAlias;
            }
        }
        public string MailboxDomainName
        {
            get
            {
                return _mailboxDomain;
            }
        }

        public bool FilterEnabled
        {
            get
            {
                return _filterEnabled;

            }
            // Changes only the in-memory flag and timestamp; EnableFilter and DisableFilter also
            // persist the change.
            set
            {
                _filterEnabled = value;
                _lastRefreshed = System.DateTime.Now;
            }
        }
        public string Username
        {
            get { return _samAccountName; }
        }

        public string Fullname
        {
            get { return _fullName; }
        }

        public bool ToolbarEnabled
        {
            get
            {
                return _toolbarEnabled;

            }
            set
            {
                _toolbarEnabled = value;
                _lastRefreshed = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Sets the flag, then writes the whole user to SQLite through the registered module.
        /// </summary>
        public void EnableFilter()
        {
            _filterEnabled = true;
            IUser user = this;
            ActiveDirectory.CurrentInstance.UpdateCache(ref user);
            
        }

        public void DisableFilter()
        {
            _filterEnabled = false;
            IUser user = this;
            ActiveDirectory.CurrentInstance.UpdateCache(ref user);
        }

        public void EnableToolbar()
        {
            _toolbarEnabled = true;
            IUser user = this;
            ActiveDirectory.CurrentInstance.UpdateCache(ref user);

        }

        public void DisableToolbar()
        {
            _toolbarEnabled = false;
            IUser user = this;
            ActiveDirectory.CurrentInstance.UpdateCache(ref user);
        }
        #endregion

        public static string ConvertToOctetString(byte[] values)
        {
            return ConvertToOctetString(values, false, false);
        }

        public static string ConvertToOctetString(byte[] values, bool isAddBackslash)
        {
            return ConvertToOctetString(values, isAddBackslash, false);
        }

        /// <summary>
        /// Writes each byte as two hex digits, optionally preceded by a backslash, e.g. {0x0A,
        /// 0xFF} gives 0aff, \0a\ff with backslashes, or 0AFF in upper case.
        /// </summary>
        public static string ConvertToOctetString(byte[] values, bool isAddBackslash, bool isUpperCase)
        {
            string prefixString = isAddBackslash ? "\\" : string.Empty;
            string octetFormat = isUpperCase ? "X2" : "x2";

            StringBuilder octetBuilder = new StringBuilder(values.Length * 2);

            for (int iIndex = 0; iIndex < values.Length; iIndex++)
            {
                octetBuilder.Append(prefixString);
                octetBuilder.Append(values[iIndex].ToString(octetFormat));
            }

            return octetBuilder.ToString();
        }

    }
}
