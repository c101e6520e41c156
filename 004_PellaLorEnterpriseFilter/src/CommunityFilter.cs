using System;
using System.Data;
using System.Collections.Specialized;
using Microsoft.Win32;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using PellaLor.Enterprise.Interface;

namespace PellaLor.Enterprise.Filter
{
    //////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// PellaLor community filtering implementation
    /// </summary>
    public class CommunityFilter : SPAMfilter
    {
        /// <summary>
        /// Shared by every instance; 50 is used until a "Filter" value is read from the registry.
        /// Zero turns filtering off in FilterMessage.
        /// </summary>
        private static int _filterThreshold = 50;
        /// <summary>
        /// Statistics counters live under this key. The GUID in the path matches ModuleGUID, so
        /// changing one without the other splits the counters from the module.
        /// </summary>
        internal const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Modules\SF\{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}";
        /// <summary>
        /// Threshold key, read by LoadSettings and GetFilterSettings and written by
        /// SetFilterSettings.
        /// </summary>
        internal const string SW_THRESHOLDS_ROOT = @"Software\PellaLor\Thresholds";
        private Type _mailRaterType = null;
        private object _mailRaterObject = null;

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Initializes a new instance of the CommunityFilter class
        /// </summary>
        public CommunityFilter()
        {
            // Every new instance rereads the threshold, so the shared static picks up registry
            // changes made since the last instance was built.
            LoadSettings();
        }
    
        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Loads and updates settings changes
        /// </summary>
        private void LoadSettings()
        {
            // Locks on the type because the field being written is static and shared across
            // instances.
            lock (typeof(CommunityFilter))
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(SW_THRESHOLDS_ROOT);
                if (rk != null)
                {
                    // The value is checked first so that a missing entry leaves the current
                    // threshold in place instead of resetting it to the 50 fallback below.
                    if (rk.GetValue("Filter") != null)
                    {
                        _filterThreshold = Convert.ToInt32(rk.GetValue("Filter", 50));
                    }
                    rk.Close();
                }
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Updates processed message count
        /// </summary>
        private void UpdateProcessed()
        {
            IncrementStats("Processed");
        }

        private void UpdateBlocked()
        {
            IncrementStats("Blocked");
        }

        /// <summary>
        /// Adds one to a named counter under SW_REGISTRY_ROOT, creating the key on first use.
        /// Read-then-write runs under the type lock so concurrent increments in this process are
        /// not lost.
        /// </summary>
        private void IncrementStats(string statisticsName)
        {
            lock (typeof(CommunityFilter))
            {
                // Opened writable because the counter is written back below.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(SW_REGISTRY_ROOT, true);
                if (rk == null)
                {
                    // CreateSubKey's handle is closed and the method calls itself to reopen the
                    // new key writable. This recursion ends only once OpenSubKey succeeds; if the
                    // key can be created but not opened for writing, it never ends.
                    Registry.LocalMachine.CreateSubKey(SW_REGISTRY_ROOT).Close();
                    this.IncrementStats(statisticsName);
                }
                else
                {
                    // A missing counter reads as 0, so the first increment stores 1. It is stored
                    // as a long, matching the Int64 columns in GetFilterStatistics.
                    long count = Convert.ToInt64(rk.GetValue(statisticsName, 0));
                    rk.SetValue(statisticsName, count+1);
                    rk.Close();
                }
            }
        }

        #region SPAMfilter Members

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Method to test if message is SPAM. This method is thread-safe.
        /// </summary>
        /// <param name="message">Information about the message</param>
        /// <param name="filterProperties">Filter property implementation to pass any property information to PellaLor. Do not use unless creating new properties.</param>
        /// <returns>Action to perform on message</returns>
        public override FILTER_MESSAGE_RESPONSE FilterMessage(ref IMailMessage message, ref System.Collections.Specialized.StringDictionary filterProperties)
        {
            // No processing if threshold is 0
            if (CommunityFilter._filterThreshold == 0) return FILTER_MESSAGE_RESPONSE.adUnspecified;
            // Marks how far scoring got and is reported in the warning if anything throws: 0 type
            // lookup, 1 object creation, 2 scoring call, 3 score conversion, 4 threshold compare,
            // 5 past it.
            int debugLoc = 0;
            try
            {
                UpdateProcessed();
                // Instantiate mail rater object using COM interop
                if (this._mailRaterType == null)
                {
                    // The null checks sit outside the lock, so two threads may both resolve the
                    // type; each result is the same type, so whichever write lands last is kept.
                    lock (this)
                    {
                        // Tries the ProgID first; CreateObject throws when no class has that
                        // ProgID, which lands in the catch below.
                        _mailRaterType = Microsoft.VisualBasic.Interaction.CreateObject("PellaLor.Filter", "").GetType();
                    }
                }
                if (this._mailRaterType == null)
                {
                    lock (this)
                    {
                        // Falls back to the CLSID. The true argument makes this throw when the
                        // class is not registered, which lands in the catch below and lets the
                        // message through as not spam.
                        _mailRaterType = System.Type.GetTypeFromCLSID(new Guid("{84F200E8-D9BD-457D-B9D0-E15A06077C14}"), true);
                    }
                }

                debugLoc = 1;
                if (this._mailRaterObject == null)
                {
                    lock (this)
                    {
                        // One COM object is created per filter instance and reused for every later
                        // message.
                        _mailRaterObject = Activator.CreateInstance(this._mailRaterType);
                    }
                }

                debugLoc = 2;
                // Check message score
                object scoreResult;
                try
                {
                    // Only probes the property so a failure is logged with whether the message
                    // itself was null. Scoring still goes ahead and reads it again.
                    string msg = message.OrginalMessage;
                }
                catch (Exception msgEx)
                {
                    ExceptionManager.Publish(new Exception("Message is null = " + ((message == null) ? "1" : "0"), msgEx));
                }
                if (this._mailRaterType == null) ExceptionManager.Publish(new Exception("Type is NULL"));
                if (this._mailRaterObject == null) ExceptionManager.Publish(new Exception("Object is NULL"));
                // Late-bound call to Score with the raw message and true. The result is converted
                // to a long and compared to the threshold. Any error here is caught below and the
                // message counts as not spam.
                scoreResult = this._mailRaterType.InvokeMember("Score", BindingFlags.InvokeMethod, null, this._mailRaterObject, new object[] {message.OrginalMessage, true});
                debugLoc = 3;
                
                // Convert.ToInt64 accepts whatever numeric or string type the COM call returns; a
                // null result converts to 0.
                long mailScore = Convert.ToInt64(scoreResult);
                
                debugLoc = 4;

                // Check against filter score
                if (mailScore >= CommunityFilter._filterThreshold)
                {
                    // Any score at or above the threshold deletes the message. With the default of
                    // 50, a score of 50 is deleted and 49 is delivered.
                    UpdateBlocked();
                    return FILTER_MESSAGE_RESPONSE.adBlock;
                }

                debugLoc = 5;
            }
            catch (Exception eX)
            {
                // Logged only as a warning, because the method falls back to adUnspecified and the
                // mail is still delivered.
                ExceptionManager.Publish(new Exception("Community filter failure, debug code: " + debugLoc, eX), ExceptionLogLevel.Medium);
            }
            // Reached when the score is below the threshold or after any failure, so failures
            // never block mail.
            return FILTER_MESSAGE_RESPONSE.adUnspecified;
        }

        /// <summary>
        /// Handles user commands: "unblock" sends a vote of -100 and "block" +100,
        /// case-insensitively. Any other text does nothing. saveProperties is always false.
        /// </summary>
        public override void ProcessClientMessages(string message, ref IMailMessage messageData, ref StringDictionary filterProperties, out bool saveProperties)
        {
            saveProperties = false;
            int vote = 0;
            // ToLower throws if message is null; this happens before the try block.
            if (message.ToLower() == "unblock")
                vote = -100;
            if (message.ToLower() == "block")
                vote = +100;
            if (vote != 0)
            {
                bool succeeded = false;
                try
                {
                    // Instantiate mail rater object using COM interop
                    if (this._mailRaterType == null)
                    {
                        // Locks on the type, while FilterMessage locks on the instance for the
                        // same fields, so the two paths do not exclude each other.
                        lock (typeof(CommunityFilter))
                        {
                            _mailRaterType = Microsoft.VisualBasic.Interaction.CreateObject("PellaLor.Filter", "").GetType();
                        }
                    }
                    // Unlike FilterMessage, there is no CLSID fallback here. If no class has the
                    // ProgID, CreateObject throws and the catch below logs the failure.
                    if (this._mailRaterObject == null && this._mailRaterType != null)
                    {
                        lock (typeof(CommunityFilter))
                        {
                            _mailRaterObject = Activator.CreateInstance(this._mailRaterType);
                        }
                    }
                    // This return runs inside the try, so the finally still runs with succeeded
                    // false and logs a failed block or unblock.
                    if (this._mailRaterType == null)
                        return;

                    // Vote on message
                    this._mailRaterType.InvokeMember("Vote", BindingFlags.InvokeMethod, null, this._mailRaterObject, new object[] {Environment.NewLine + messageData.OrginalMessage, vote});

                    // Statistics and the success log entry happen only after the vote call returns
                    // without throwing.
                    if (vote > 0)
                    {
                        // We blocked, add stats
                        Statistics.Collect.UpdateUserBlocked(messageData.Owner.UniqueID, messageData.SenderEmail, this.ModuleGUID.ToString("D"));
                        ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogBlocked, STATUS_TYPE.adOK, "User " + messageData.Owner.Username + " blocked message: " + messageData.Subject);
                    }
                    else
                    {
                        // We UNblocked, add stats
                        Statistics.Collect.UpdateUserUnBlocked(messageData.Owner.UniqueID, messageData.SenderEmail, this.ModuleGUID.ToString("D"));
                        ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogUnBlocked, STATUS_TYPE.adOK, "User " + messageData.Owner.Username + " unblocked message: " + messageData.Subject);
                    }
                    // Set last, so an exception in the vote, statistics or logging still produces
                    // the failed log entry in the finally.
                    succeeded = true;
                }
                catch (Exception eX)
                {
                    // Logged as an error here, unlike the warning in FilterMessage, because a
                    // user's vote was lost.
                    ExceptionManager.Publish(new Exception("Community filter failure", eX), ExceptionLogLevel.Important);
                }
                finally
                {
                    // The failure log reads message data that may itself be what threw; any
                    // exception is swallowed so the finally cannot throw.
                    try
                    {
                        if (!succeeded)
                        {
                            if (vote > 0)
                            {
                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogBlocked, STATUS_TYPE.adError, "Failed to block message for user " + messageData.Owner.Username + ". Message subject: " + messageData.Subject);
                            }
                            else
                            {
                                ActivityLog.LogActivityEvent(ACTIVITY_TYPE.adLogUnBlocked, STATUS_TYPE.adError, "Failed to unblock message for user " + messageData.Owner.Username + ". Message subject: " + messageData.Subject);
                            }
                        }
                    }
                    catch { /* Nothing happens */}
                }
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Unique module identification
        /// </summary>
        public override Guid ModuleGUID 
        {
            get
            {
                // This must stay equal to the GUID in SW_REGISTRY_ROOT. It is also passed to the
                // statistics for user votes.
                return new Guid("{4E3E5411-9A5D-4280-84DA-4A6A0CD3BA92}");
            }
        }
 
        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Short module name used for UI
        /// </summary>
        public override string ModuleShortName 
        {
            get
            {
                return "SfCf";
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Full module name used for UI
        /// </summary>        
        public override string ModuleFullName
        {
            get
            {
                return "PellaLor Community filter";
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Module description used for UI
        /// </summary>        
        public override string ModuleDescription 
        {
            get
            {
                return "Filters messages based on messages blocked by other PellaLor community users.";
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Retrieves the Type definition for the filter administration component. Must implement SPAMfilterWebAdmin.
        /// </summary>
        public override string FilterAdmin 
        {
            get
            {
                // Assembly-qualified type name that the host loads for the admin page; the
                // assembly name after the comma must match the build output.
                return "PellaLor.Enterprise.Filter.CommunityFilterAdmin,SFCommunityFilter";
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Retrieves the current settings for this filter
        /// </summary>
        /// <returns>DataSet containing the applicable settings</returns>
        public override DataSet GetFilterSettings()
        {
            // One table with a single nullable FilterTreshold column; the misspelling is the
            // column key used across both files.
            DataSet data = new DataSet();
            DataTable filterData = new DataTable();
            filterData.BeginInit();
            filterData.Columns.Add(new DataColumn("FilterTreshold", typeof(Int32))); // Filter threshold
            filterData.EndInit();
            data.Tables.Add(filterData);
            DataRow dataRow = filterData.NewRow();

            // Get data from registry
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(CommunityFilter.SW_THRESHOLDS_ROOT);
            // When the key is missing, the row is still added with a null threshold. The admin
            // page then leaves every radio button unchecked.
            if (rk != null)
            {
                dataRow["FilterTreshold"] = Convert.ToInt32(rk.GetValue("Filter", 50));
                rk.Close();
            }

            // Return data
            filterData.BeginLoadData();
            filterData.Rows.Add(dataRow);
            filterData.EndLoadData();
            filterData.AcceptChanges();
            return data;
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Applies changed settings to this filter
        /// </summary>
        /// <param name="newSettings">DataSet containing the new settings</param>
        public override void SetFilterSettings(DataSet newSettings)
        {
            // Verify dataset is filled out properly
            if (newSettings == null || newSettings.Tables.Count == 0 ||
                  newSettings.Tables[0].Rows.Count == 0)
                  return; // Ignore invalid data, falls back to default

            // When the key is missing it is created, closed and the method called again to write
            // through a writable handle.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(CommunityFilter.SW_THRESHOLDS_ROOT, true);
            if (rk == null)
            {
                rk = Registry.LocalMachine.CreateSubKey(CommunityFilter.SW_THRESHOLDS_ROOT);
                rk.Close();
                this.SetFilterSettings(newSettings);
            }
            else
            {
                DataRow dataRow = newSettings.Tables[0].Rows[0];
                // A null cell stores 50. The cast requires the column to hold an Int32 value,
                // otherwise it throws.
                rk.SetValue("Filter", (dataRow.IsNull("FilterTreshold") == true) ? 50 : (int)dataRow["FilterTreshold"]);
                rk.Close();
                // Update settings
                this.LoadSettings();
            }
        }

        //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Retrieves filter statistics for this filter. Available columns are: "Processed", "Blocked", "User blocked" and "User unblocked"
        /// </summary>
        /// <returns>DataSet with filter statistics</returns>
        public override DataSet GetFilterStatistics()
        {
            DataSet stats = new DataSet();
            DataTable filterData = new DataTable();
            filterData.BeginInit();
            filterData.Columns.Add("Processed", typeof(Int64)); // Processed messages
            filterData.Columns.Add("Blocked", typeof(Int64)); // Blocked messages
            filterData.Columns.Add("User blocked", typeof(Int64)); // Messages blocked by users
            filterData.Columns.Add("User unblocked", typeof(Int64)); // Messages unblocked by users
            filterData.EndInit();
            DataRow dataRow = filterData.NewRow();
            // Only the first two columns get defaults. If the key is missing, the user columns
            // stay null.
            dataRow[0] = 0; // Default value
            dataRow[1] = 0; // Default value

            // Get data from registry
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(CommunityFilter.SW_REGISTRY_ROOT);
            if (rk != null)
            {
                dataRow[0] = Convert.ToInt64(rk.GetValue("Processed", 0));
                dataRow[1] = Convert.ToInt64(rk.GetValue("Blocked", 0));
                // The increments shown in this class update only Processed and Blocked; these two
                // are just read here.
                dataRow[2] = Convert.ToInt64(rk.GetValue("User blocked", 0));
                dataRow[3] = Convert.ToInt64(rk.GetValue("User unblocked", 0));
                rk.Close();
            }

            // Return data
            filterData.BeginLoadData();
            filterData.Rows.Add(dataRow);
            filterData.EndLoadData();
            filterData.AcceptChanges();
            stats.Tables.Add(filterData);
            return stats;
        }

        #endregion

    }
}
