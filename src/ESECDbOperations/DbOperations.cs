/*
 * Runs as a plugin that takes batches of agent log entries, writes them to a database through
 * DatabaseManager, and from time to time backs up or deletes old events. ProcessData hands each
 * batch to AddAgentLog, which appends it to a queue guarded by synchObj. A background thread
 * started in the constructor drains that queue every 10 seconds and inserts each entry; entries
 * whose insert could not connect go to a DatabaseLogs store to be retried later. For inserted
 * entries of message types 2000 to 2003 the thread also builds per-minute allowed and blocked
 * counts for each computer, by category and by port, inserts them, and sends them on as
 * "AgentStatus". A five-minute timer set up in Initialize rereads the settings files when they
 * change and runs maintenance at most once every five hours.
 */
using System;
using OpCommon;
using System.Data;
using System.Xml;
using System.Threading;
using System.IO;
using TalviVan;
using ESECCrmi;
using ESECCrmi.Settings;
using System.Diagnostics;
using System.Collections.Generic;

namespace ESECDbOperations
{
    /// <summary>
    /// Result codes shared by the database calls; the worker thread treats Connect_fail apart from
    /// other failures, keeping the entry for a retry instead of dropping it.
    /// </summary>
    public enum returnCodes
    {
        Success,
        Fail,
        Connect_fail,
        Db_not_exist,
        Db_structure_fail,
        Db_already_exist
    }

	public enum DbRefillOptions
	{
		All,
		DeviceClasses,
		Categories,
		Ports,
		Vendor,
		Products
	}

    public struct ESECProductIdentifier
    {
        public string vendorId;
        public string productId;
    }

	public struct ESECProductWithoutProductIdIdentifier
	{
		public string vendorId;
		public string productName;
	}

	public class DbOperationsPlugin : PluginBase, IPlugin
	{
		private string Name = "DbOperations";
		/// <summary>
		/// Category names in the order of the struct file; a name's index plus one is the id
		/// written into status entries.
		/// </summary>
		private List<string> categoryNames;
		/// <summary>
		/// Port names, ordered and numbered the same way as categoryNames.
		/// </summary>
		private List<string> portNames;
		/// <summary>
		/// Appended directly to the DataDir setting with no separator added, so that setting must
		/// end with a path separator for the load to find the file.
		/// </summary>
		private const string dbStructFileName = "toolcfg_dbstruct.xml";
		/// <summary>
		/// The four message types 2000 to 2003 form one contiguous range; range checks use the
		/// first and last, and the allowed/blocked split pairs 2000 with 2002 and 2001 with 2003.
		/// </summary>
		private const int messageConnectionAllowed = 2000;
		private const int messageConnectionBlocked = 2001;
		private const int messageReadAllowed = 2002;
		private const int messageReadBlocked = 2003;
		/// <summary>
		/// OLE Automation date of the last maintenance run; 0 is the OLE epoch, far in the past, so
		/// with no stored value the first timer tick is already past the five-hour wait.
		/// </summary>
		double lastDbMaintenance = 0;
		/// <summary>
		/// Running total of entries accepted by ProcessData since construction, used only for
		/// logging.
		/// </summary>
		int totalLogsCount = 0;

		public override string PluginName
		{
			get { return Name; }
		}

		public DbOperationsPlugin()
		{
			try 
			{
				LandetroLogging.LANDETROLog.IsDebugEnabled = true;
				m_databaseManager = new DatabaseManager();

                synchObj = new object();
                receivedAgentLogs = new List<AgentLogsEntry>();
                receivedAgentStatus = new List<AgentStatusEntry>();

				// Names are loaded before the worker thread starts because the thread's status
				// counting looks ids up in these lists; if anything here throws, the exception is
				// logged below and the thread is not started.
				ReadCategoryAndPortNames();

				Thread thrManageListItems = new Thread(AgentLogsThread);
				thrManageListItems.IsBackground = true;
                thrManageListItems.Start();
			}
			catch(Exception ex)
			{
				try
				{
					// Logging may itself fail inside the constructor, so a second catch falls back
					// to the debug output.
					LandetroLogging.LANDETROLog.LogError("Error in Db Operations constructor: {0}", ex.Message);
				}
				catch(Exception iex)
				{
					System.Diagnostics.Debug.WriteLine("Unable to use landetro logging, error in db operations constructor: {0}", iex.Message);
				}
			}
		}

		public override bool Initialize(OpCommon.IServiceProvider serviceProvider, List<string> usedProtocols)
		{
			LandetroLogging.LANDETROLog.LogInfo("Initializing Db Operations...");

			base.Initialize(serviceProvider, usedProtocols);

            // Registers the one protocol name ProcessData handles.
            usedProtocols.Add("InsertAgentLogs");

            // en-US with an empty group separator fixes how LastDbMaintenance is written, whatever
            // the server's culture.
            cultinf = new System.Globalization.CultureInfo("en-US");
            cultinf.NumberFormat.NumberGroupSeparator = "";
            dbMaintenanceInWork = false;

            generalSettings = new GeneralSettings();
            lastDbMaintenance = Utils.SafeConvertToDouble(generalSettings.GetProperty("LastDbMaintenance"));
            maintenanceSqlQuery = generalSettings.GetProperty("DbMaintenanceFilterQuery");
            // Read times are kept as OLE dates so OnTimedEvent can compare them with the files'
            // last-write times and reload only after a change.
            lastGeneralSettingsRead = DateTime.Now.ToOADate();

            dbSettingsCrmi = new DatabaseSettings();
            databaseSettings = GetDbSettingsFromXml();
            lastDbSettingsXmlRead = DateTime.Now.ToOADate();


            // Each tick runs OnTimedEvent on a thread-pool thread, and a System.Timers.Timer can
            // fire again while an earlier tick is still running, which dbMaintenanceInWork guards
            // against.
            maintenanceTimer = new System.Timers.Timer(300000);//5 minutes
            maintenanceTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            maintenanceTimer.Start();
            GC.KeepAlive(maintenanceTimer);

			return true;
		}

		public override object ProcessData(string protocolName, object protocol)
		{
			LandetroLogging.LANDETROLog.LogInfo("ProcessData called, with protocol name {0}", protocolName);

			switch(protocolName)
			{
                case "InsertAgentLogs":
                    // Logs are accepted unless the settings name no database server; then the
                    // batch is discarded.
                    if (GetDbSettingsFromXml()?.ServerName != "")
                    {
                        // A null settings object, from a failed read, also compares unequal to "",
                        // so the batch is queued in that case too. The protocol object must be a
                        // List<AgentLogsEntry>; any other type throws at this cast.
                        List<AgentLogsEntry> logsList = (List<AgentLogsEntry>)protocol;
                        totalLogsCount += logsList.Count;
                        LandetroLogging.LANDETROLog.LogInfo("Total log count: {0}", totalLogsCount);
                        AddAgentLog(logsList);
                    }
                    break;

				default:
					LandetroLogging.LANDETROLog.LogEntry(LandetroLogging.LANDETROLogType.Error, "Unknown protocol name: {0}", protocolName);
					break;
			}

			// ProcessData returns null for every protocol, so callers get no result back.
			return null;
		}

		public override void Uninitialize()
		{
			base.Uninitialize();

			LandetroLogging.LANDETROLog.LogEntry(LandetroLogging.LANDETROLogType.Informational, ">> Uninitialize NetPlugin");

			// Initialize starts a new timer, so this one is released.
			if (maintenanceTimer != null)
				maintenanceTimer.Dispose();

			// Reaches into DatabaseManager's updater connection; only a connection that is
			// currently open gets closed.
			if (m_databaseManager.m_updater.DefaultConnection != null && m_databaseManager.m_updater.DefaultConnection.State == ConnectionState.Open)
			{
				m_databaseManager.m_updater.DefaultConnection.Close();
				LandetroLogging.LANDETROLog.LogInfo("Database connection closed.");
			}

			LandetroLogging.LANDETROLog.LogEntry(LandetroLogging.LANDETROLogType.Informational, "<< success uninitializing NetPlugin.");
		}

		public returnCodes CheckDatabaseStructure(MaintenanceDPBase dbSettings, bool forceOldStructureVerification, out string version)
		{
			return m_databaseManager.CheckDatabase(dbSettings, forceOldStructureVerification, out version);
		}

		public returnCodes CreateNewDatabase(MaintenanceDPBase dbSettings)
		{
			return m_databaseManager.CreateDatabase(dbSettings);
		}

		/// <summary>
		/// Creates the backup database through the same CreateDatabase call as CreateNewDatabase;
		/// only the settings passed in differ.
		/// </summary>
		public returnCodes CreateNewBackupDb(MaintenanceDPBase backupDbSettings)
		{
			return m_databaseManager.CreateDatabase(backupDbSettings);
		}

		public returnCodes DeleteDatabase(MaintenanceDPBase dbSettings)
		{
			return m_databaseManager.DeleteDatabase(dbSettings);
		}

        public returnCodes DeleteEvents(MaintenanceDPBase dbSettings, Double oleDateTime, string sqlQueryFilter)
		{
			return m_databaseManager.DeleteEvents(dbSettings, oleDateTime, sqlQueryFilter);
		}

        private returnCodes BackupEvents(MaintenanceDPBase sourceDbSettings, Double oleDateTime, string sqlQueryFilter)
		{
			return m_databaseManager.BackupEvents(sourceDbSettings, oleDateTime, sqlQueryFilter);
		}

		/// <summary>
		/// These three query helpers reread connection settings from the XML file on every call
		/// instead of using the cached databaseSettings, so edits apply at once; if that read
		/// fails, null settings are passed on.
		/// </summary>
		public returnCodes ExecuteSelectQuery(string queryString, out DataTable dataTable)
		{
			return m_databaseManager.ExecuteSelectQuery(GetDbSettingsFromXml(), queryString, out dataTable);
		}

		public returnCodes ExecuteScalar(string queryString, out Object resultObj)
		{
			return m_databaseManager.ExecuteScalar(GetDbSettingsFromXml(), queryString, out resultObj);
		}

		public returnCodes ExecuteNonQuery(string queryString, out int resultInt)
		{
			return m_databaseManager.ExecuteNonQuery(GetDbSettingsFromXml(), queryString, out resultInt);
		}

        private returnCodes InsertAgentLogs(AgentLogsEntry logEntry)
        {
            return m_databaseManager.InsertAgentLogs(logEntry);
        }

        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The cached database settings are replaced only when the file was written after
                // the last read; both sides are local times turned into OLE dates.
                FileInfo fiDb = new FileInfo(Config.DbSettingsXml);
                if (lastDbSettingsXmlRead < fiDb.LastWriteTime.ToOADate())
                {
                    databaseSettings = GetDbSettingsFromXml();
                    lastDbSettingsXmlRead = DateTime.Now.ToOADate();
                }

                // MaintenanceType 0 turns maintenance off. A null databaseSettings, left by a
                // failed read, throws here and ends in the catch below.
                if (databaseSettings.MaintenanceType == 0)
                	return;

                FileInfo fi = new FileInfo(Config.GeneralSettingsXml);
                if (lastGeneralSettingsRead < fi.LastWriteTime.ToOADate())
                {
                    generalSettings.Reload();
                    lastDbMaintenance = Utils.SafeConvertToDouble(generalSettings.GetProperty("LastDbMaintenance"));
                    maintenanceSqlQuery = generalSettings.GetProperty("DbMaintenanceFilterQuery");
                    lastGeneralSettingsRead = DateTime.Now.ToOADate();
                }

                // Maintenance runs once at least five hours have passed since the last run and no
                // run is in progress; the flag is set first so an overlapping tick skips this
                // block.
                if (DateTime.FromOADate(lastDbMaintenance).AddHours(5) <= DateTime.Now && !dbMaintenanceInWork)
                {
                    dbMaintenanceInWork = true;
                    double hours = databaseSettings.MaintenanceIntervalValue;
                    // Units 1 means the interval is in days, any other value means hours; e.g.
                    // value 30 with units 1 gives 720 hours, so the cutoff is now minus 30 days.
                    if (databaseSettings.MaintenanceIntervalUnits == 1)
                        hours = hours * 24;

                	double oleDateTime = DateTime.Now.AddHours(-hours).ToOADate();
                    string sqlQuery = generalSettings.GetProperty("DbMaintenanceFilterQuery");
                    returnCodes retVal;
                    
                    // Type 1 backs up and type 2 deletes events older than the cutoff; any other
                    // nonzero type does neither, yet the run is still stamped below. The return
                    // value is not examined, so a failed run is stamped as well.
                    if (databaseSettings.MaintenanceType == 1)
                    {
                        LandetroLogging.LANDETROLog.LogInfo("Performing database maintenance, backing up events older than {0}.", DateTime.FromOADate(oleDateTime).ToString());
                        retVal = BackupEvents(databaseSettings, oleDateTime, sqlQuery);
                    }
                    if (databaseSettings.MaintenanceType == 2)
                    {
                        LandetroLogging.LANDETROLog.LogInfo("Performing database maintenance, deleting events older than {0}.", DateTime.FromOADate(oleDateTime).ToString());
                        retVal = DeleteEvents(databaseSettings, oleDateTime, sqlQuery);
                    }

                    // Stamping and persisting the time restarts the five-hour wait, also across
                    // restarts, since Initialize reads the value back.
                    lastDbMaintenance = DateTime.Now.ToOADate();
                    generalSettings.Begin();
                    // Stored in round-trip form with the en-US culture so the number reads back
                    // the same on any server locale.
                    generalSettings.SetProperty("LastDbMaintenance", lastDbMaintenance.ToString("R", cultinf));
                    generalSettings.Commit();
                    dbMaintenanceInWork = false;
                }
            }
            catch (Exception ex)
            {
                LandetroLogging.LANDETROLog.LogError("Error occurred: {0}", ex.Message);
                // Clearing the flag on any exception lets a later tick try again.
                dbMaintenanceInWork = false;
            }
        }

		/// <summary>
		/// Called only from the worker thread, after an entry was inserted. It folds one log entry
		/// into agentStatusList as two counters, one for its category and one for its port, each
		/// also keyed by computer and by the minute of the message. The key values pass through the
		/// final* fields because the Find predicates read them there, so those fields must be set
		/// before both Find calls.
		/// </summary>
		private void AddAgentStatusToList(AgentLogsEntry agentLogsEntry)
		{
			try
			{
				if (agentLogsEntry.MessageType >= messageConnectionAllowed && agentLogsEntry.MessageType <= messageReadBlocked) // Ignore other message types
				{
					DateTime messageTime = DateTime.FromOADate(agentLogsEntry.MessageTimeStamp);
					// Drops seconds and milliseconds to bucket by minute, then adds 3 ms; e.g.
					// 10:42:37.250 becomes 10:42:00.003, so every message from that minute gets
					// the same stamp and matches in the Find predicates.
					messageTime = messageTime.AddSeconds(-messageTime.Second);
					messageTime = messageTime.AddMilliseconds(-messageTime.Millisecond);
					LandetroLogging.LANDETROLog.LogInfo("Message time uncorrected={0}, milliseconds={1}", messageTime.ToLongTimeString(), messageTime.Millisecond);
					if (messageTime.Second == 59) messageTime = messageTime.AddSeconds(1);
					messageTime = messageTime.AddMilliseconds(3);
					LandetroLogging.LANDETROLog.LogInfo("Message time corrected={0}, milliseconds={1}", messageTime.ToLongTimeString(), messageTime.Millisecond);

					finalMessageTime = messageTime.ToOADate();

					finalComputerName = agentLogsEntry.ComputerName;

					// Get category and port id numbers
					finalCategoryId = categoryNames.IndexOf(agentLogsEntry.CategoryName);
					if (finalCategoryId != -1)
					{
						finalCategoryId = finalCategoryId + 1;
					}
					else
					{
						LandetroLogging.LANDETROLog.LogError("Unknown category name found: {0}", agentLogsEntry.CategoryName);
					}
					finalPortId = portNames.IndexOf(agentLogsEntry.ConnectionPortName);
					if (finalPortId != -1)
					{
						finalPortId = finalPortId + 1;
					}
					else
					{
						LandetroLogging.LANDETROLog.LogError("Unknown port name found: {0}", agentLogsEntry.ConnectionPortName);
					}

					// Look for existing category or port
					AgentStatusEntry categoryBasedEntry = agentStatusList.Find(DeviceCategoryBasedFind);
					AgentStatusEntry portBasedEntry = agentStatusList.Find(DevicePortBasedFind);

					// Types 2000 and 2002 count as allowed, 2001 and 2003 as blocked; a new entry
					// starts at 1 in the matching counter and leaves the other at its default.
					if (categoryBasedEntry != null)
					{
						if (agentLogsEntry.MessageType == messageConnectionAllowed || agentLogsEntry.MessageType == messageReadAllowed)
							categoryBasedEntry.AllowedCount++;
						if (agentLogsEntry.MessageType == messageConnectionBlocked || agentLogsEntry.MessageType == messageReadBlocked)
							categoryBasedEntry.BlockedCount++;
					}
					else
					{
						AgentStatusEntry newEntry = new AgentStatusEntry();
						newEntry.CategoryPortId = finalCategoryId;
						newEntry.ComputerName = finalComputerName;
						// Category entries carry IsCategoryId 0 and port entries 1; the Find
						// predicates rely on exactly these values.
						newEntry.IsCategoryId = 0;
						newEntry.MessageTimeStamp = finalMessageTime;
						if (agentLogsEntry.MessageType == messageConnectionAllowed || agentLogsEntry.MessageType == messageReadAllowed)
							newEntry.AllowedCount = 1;
						if (agentLogsEntry.MessageType == messageConnectionBlocked || agentLogsEntry.MessageType == messageReadBlocked)
							newEntry.BlockedCount = 1;
						agentStatusList.Add(newEntry);
					}

					if (portBasedEntry != null)
					{
						if (agentLogsEntry.MessageType == messageConnectionAllowed || agentLogsEntry.MessageType == messageReadAllowed)
							portBasedEntry.AllowedCount++;
						if (agentLogsEntry.MessageType == messageConnectionBlocked || agentLogsEntry.MessageType == messageReadBlocked)
							portBasedEntry.BlockedCount++;
					}
					else
					{
						AgentStatusEntry newEntry = new AgentStatusEntry();
						newEntry.CategoryPortId = finalPortId;
						newEntry.ComputerName = finalComputerName;
						newEntry.IsCategoryId = 1;
						newEntry.MessageTimeStamp = finalMessageTime;
						if (agentLogsEntry.MessageType == messageConnectionAllowed || agentLogsEntry.MessageType == messageReadAllowed)
							newEntry.AllowedCount = 1;
						if (agentLogsEntry.MessageType == messageConnectionBlocked || agentLogsEntry.MessageType == messageReadBlocked)
							newEntry.BlockedCount = 1;
						agentStatusList.Add(newEntry);
					}
				}
				else
				{
					//ignore the other msg types
				}
			}
			catch(Exception ex)
			{
				LandetroLogging.LANDETROLog.LogEntry(LandetroLogging.LANDETROLogType.Error, "Error updating agent status list: " + ex.Message);
			}
		}

		/// <summary>
		/// Predicate for List.Find; matches the category entry whose computer, minute stamp and id
		/// equal the current final* fields.
		/// </summary>
		private bool DeviceCategoryBasedFind(AgentStatusEntry agentStatusEntry)
		{
			if (agentStatusEntry.ComputerName == finalComputerName && agentStatusEntry.MessageTimeStamp == finalMessageTime && agentStatusEntry.IsCategoryId == 0
					&& agentStatusEntry.CategoryPortId == finalCategoryId)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Predicate for List.Find; matches the port entry, with IsCategoryId 1 and finalPortId.
		/// </summary>
		private bool DevicePortBasedFind(AgentStatusEntry agentStatusEntry)
		{
			if (agentStatusEntry.ComputerName == finalComputerName && agentStatusEntry.MessageTimeStamp == finalMessageTime && agentStatusEntry.IsCategoryId == 1
					&& agentStatusEntry.CategoryPortId == finalPortId)
				return true;
			else
				return false;
		}

        /// <summary>
        /// Builds a new settings object from the database settings file on every call. A non-empty
        /// user name selects SQL Server authentication, otherwise Windows. int.Parse throws on a
        /// maintenance value that is not a plain integer; that and any other error is logged and
        /// null is returned, so callers must handle null.
        /// </summary>
        private MaintenanceDPBase GetDbSettingsFromXml()
        {
            try
            {
                MaintenanceDPBase settings = new MaintenanceDPBase();
                DatabaseSettings dbSettingsXml = new DatabaseSettings();

                // Localize the settings:
                settings.ServerName = dbSettingsXml.GetProperty("Server");
                settings.DatabaseName = dbSettingsXml.GetProperty("Database");
                settings.UserName = dbSettingsXml.GetProperty("User");
                settings.Password = dbSettingsXml.GetProperty("Pass");

                if(settings.UserName != "")
                    settings.AuthenticationType = AuthenticationType.SQLServer;
                else
                    settings.AuthenticationType = AuthenticationType.Windows;

                settings.MaintenanceType = int.Parse(dbSettingsXml.GetProperty("MaintenanceType"));
                settings.MaintenanceIntervalValue = int.Parse(dbSettingsXml.GetProperty("MaintenanceIntervalValue"));
                settings.MaintenanceIntervalUnits = int.Parse(dbSettingsXml.GetProperty("MaintenanceIntervalUnits"));

                return settings;
            }
            catch(Exception ex)
            {
                LandetroLogging.LANDETROLog.LogEntry(LandetroLogging.LANDETROLogType.Error, "Error getting Db settings from xml file: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs on the caller's thread from ProcessData and appends the batch to the shared queue.
        /// If the lock cannot be had within 30 seconds, the whole batch is dropped after a warning.
        /// lockTaken is set inside the condition so the finally block releases only a lock that was
        /// actually taken.
        /// </summary>
        private void AddAgentLog(List<AgentLogsEntry> agentLogsList)
        {
            bool lockTaken = false;
            try
            {
                if (lockTaken = Monitor.TryEnter(synchObj, 30000))
                {
                    foreach (AgentLogsEntry agentLogsEntry in agentLogsList)
                    {
                        receivedAgentLogs.Add(agentLogsEntry);
                    }                    
                }
                else
                {
                    LandetroLogging.LANDETROLog.LogWarning("Unable to synchronize in a given time amount.");
                }
            }
            catch (Exception ex)
            {
                LandetroLogging.LANDETROLog.LogError("Unknown exception while trying to add beep to list: {0}", ex.Message);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(synchObj);
            }
        }

        /// <summary>
        /// Worker loop: every 10 seconds it drains the queue, then retries stored entries. The lock
        /// is held only while an entry is taken off the queue, never during database calls.
        /// </summary>
        private void AgentLogsThread()
        {
            DatabaseLogs dbLogs = new DatabaseLogs();

            bool inserted = false;
            double lastInsert = 0;
            while (true)
            {
                bool lockTaken = false;
                try
                {
                    if (lockTaken = Monitor.TryEnter(synchObj, 30000))
                    {
                        bool removeFromSettings = false;
                        if (receivedAgentLogs.Count > 0)
                        {
                            inserted = false;

                            LandetroLogging.LANDETROLog.LogInfo("Count agentlogs = {0}", receivedAgentLogs.Count);

                            // A fresh status list for each pass, so the counts sent cover only
                            // entries inserted in this pass.
                            agentStatusList = new List<AgentStatusEntry>();
                            // After the first item, Count is read here without the lock; only this
                            // thread removes items, so the queue can only grow meanwhile and is
                            // never empty when the lock is retaken.
                            while (receivedAgentLogs.Count > 0)
                            {
                                if (!lockTaken)
                                {
                                    if(!(lockTaken = Monitor.TryEnter(synchObj, 30000))) // true when the lock is acquired
                                    {
                                //synchronize with the adding thread to let it finish adding received agent logs.
                                        LandetroLogging.LANDETROLog.LogWarning("Unable to synchronize thread in a given time amount.");
                                        // On timeout the remaining entries stay queued for the
                                        // next pass.
                                        break;
                                    }
                                }

                                AgentLogsEntry insertedAgentLogs = receivedAgentLogs[0];
                                receivedAgentLogs.RemoveAt(0);

                                // Release the lock to give a chance to the adding thread to add received logs while
                                // the current thread remains busy inserting logs in database.
                                Monitor.Exit(synchObj);
                                lockTaken = false;

                                // Connect_fail keeps the entry in dbLogs and marks the store for
                                // saving; any other non-success code skips the entry and it is not
                                // kept.
                                returnCodes retVal = InsertAgentLogs(insertedAgentLogs);
                                if (retVal == returnCodes.Connect_fail)
                                {
                                    dbLogs.AddAgentLog(insertedAgentLogs);
                                    removeFromSettings = true;
                                }
                                if (retVal != returnCodes.Success) 
                                {
                                    continue;
                                }   
                                // A success shows the database is reachable, which lets the
                                // stored-entry retry below run at once.
                                inserted = true;
                                if(insertedAgentLogs.MessageType >= messageConnectionAllowed && insertedAgentLogs.MessageType <= messageReadBlocked) // Ignore other message types
                                    AddAgentStatusToList(insertedAgentLogs);
                                
                            }

							// Status counts are inserted once per pass and forwarded as
							// AgentStatus only if that insert succeeds.
							if (agentStatusList.Count > 0)
							{
								returnCodes retVal =  m_databaseManager.InsertAgentStatus(agentStatusList);
								if (retVal == returnCodes.Success)
									SendData("AgentStatus", agentStatusList);
							}
                        }

                        // The store is saved once after the drain rather than for each entry.
                        if (removeFromSettings)
                        {
                            dbLogs.Save();
                        }

                        // Stored entries are retried without the queue lock, so AddAgentLog can
                        // append meanwhile.
                        if (lockTaken)
                        {
                            Monitor.Exit(synchObj);
                            lockTaken = false;
                        }

                        if (dbLogs.GetFirstAgentLog() != null)
                        {
                            // Stored entries are retried when a live insert has succeeded since
                            // the last retry or when ten minutes have passed; lastInsert starts at
                            // 0, so the first pass that finds stored entries retries at once.
                            if (inserted || lastInsert < DateTime.Now.AddMinutes(-10).ToOADate())
                            {
                                lastInsert = DateTime.Now.ToOADate();
                                inserted = false;
                                AgentLogsEntry insertedAgentLogs;
                                agentStatusList = new List<AgentStatusEntry>();
                                // Entries are retried in stored order and removed only after a
                                // successful insert; the first failure stops the retry and leaves
                                // that entry and the rest stored.
                                while ((insertedAgentLogs = dbLogs.GetFirstAgentLog()) != null)
                                {
                                    returnCodes retVal = InsertAgentLogs(insertedAgentLogs);
                                    if (retVal != returnCodes.Success)
                                    {
                                        break;   
                                    }
                                    dbLogs.RemoveAgentLog();
                                    if(insertedAgentLogs.MessageType >= messageConnectionAllowed && insertedAgentLogs.MessageType <= messageReadBlocked) // Ignore other message types
                                        AddAgentStatusToList(insertedAgentLogs);
                                }
                                if (agentStatusList.Count > 0)
                                {
                                    returnCodes retVal =  m_databaseManager.InsertAgentStatus(agentStatusList);
                                    if (retVal == returnCodes.Success)
                                        SendData("AgentStatus", agentStatusList);
                                }

                                dbLogs.Save();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LandetroLogging.LANDETROLog.LogError("Unknown exception in agent logs thread: {0}", ex.Message);
                }
                finally
                {
                    // Releases the lock if an exception left it held, so AddAgentLog is not
                    // blocked.
                    if (lockTaken)
                    {
                        Monitor.Exit(synchObj);
                        lockTaken = false;
                    }
                }

                // The pause follows every pass, including one ended by an exception, so a failing
                // pass repeats no more than once every 10 seconds.
                Thread.Sleep(10000); // 10 sec
            }
        }

		private void ReadCategoryAndPortNames()
		{
			CRMIIni iniFile = new CRMIIni();
			string dbStructFilePath = iniFile.GetProperty("DataDir") + dbStructFileName;
			XmlDocument xmldoc = new XmlDocument();
			// A null resolver keeps the load from fetching external resources such as DTDs.
			xmldoc.XmlResolver = null;
			xmldoc.Load(dbStructFilePath);

			// If this node is absent, SelectSingleNode returns null and the loop throws, which the
			// constructor catches and logs.
			XmlNode xmlNode = xmldoc.SelectSingleNode("tables[@dbname=\"ESECLOGS\"]/table[@name=\"ESEC_CATEGORIES\"]/data[@fields=\"CATEGORY_NAME\"]");
			categoryNames = new List<string>();

			foreach (XmlNode dataNode in xmlNode.ChildNodes)
			{
				// Keeps all but the first and last character of each value, e.g. a five-character
				// value 'Disk' in single quotes becomes Disk; a value shorter than two characters
				// throws. Child order sets the ids.
				categoryNames.Add(dataNode.InnerText.Substring(1, dataNode.InnerText.Length - 2));
			}

			xmlNode = xmldoc.SelectSingleNode("tables[@dbname=\"ESECLOGS\"]/table[@name=\"ESEC_CONN_PORTS\"]/data[@fields=\"PORT_NAME\"]");
			portNames = new List<string>();

			foreach (XmlNode dataNode in xmlNode.ChildNodes)
			{
				portNames.Add(dataNode.InnerText.Substring(1, dataNode.InnerText.Length - 2));
			}
		}

		#region Private members

		private DatabaseManager m_databaseManager;
        /// <summary>
        /// Replaced by the worker thread for each pass and filled by AddAgentStatusToList.
        /// </summary>
        private List<OpCommon.AgentStatusEntry> agentStatusList;
        /// <summary>
        /// Key of the entry being counted, shared between AddAgentStatusToList and the two Find
        /// predicates.
        /// </summary>
        double finalMessageTime;
        string finalComputerName;
        int finalCategoryId;
        int finalPortId;

        GeneralSettings generalSettings;
        
        string maintenanceSqlQuery;
        Double lastGeneralSettingsRead;
        
        DatabaseSettings dbSettingsCrmi;
        /// <summary>
        /// Cached settings used by the maintenance timer; refreshed only when the file changes, and
        /// null if the last read failed.
        /// </summary>
        MaintenanceDPBase databaseSettings;
        Double lastDbSettingsXmlRead;
        
        /// <summary>
        /// True while a maintenance run is in progress, so overlapping timer ticks skip it.
        /// </summary>
        bool dbMaintenanceInWork;
        System.Timers.Timer maintenanceTimer;

        System.Globalization.CultureInfo cultinf;

        /// <summary>
        /// Guards receivedAgentLogs between the plugin's callers and the worker thread.
        /// </summary>
        object synchObj;
        /// <summary>
        /// Queue in arrival order; the worker always takes index 0 first.
        /// </summary>
        List<AgentLogsEntry> receivedAgentLogs;
        List<AgentStatusEntry> receivedAgentStatus;

		#endregion
	}
}
