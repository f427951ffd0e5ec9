/*
 * DatabaseManager wraps one DatabaseUpdater and turns its SQL Server operations into returnCodes
 * values for callers. It covers checking, creating, verifying, updating and deleting a database,
 * deleting and backing up events, running caller-supplied queries, and writing agent logs and
 * status rows. Most public methods follow the same order: connect with the caller's
 * MaintenanceDPBase, check that the database exists, select it with UseDatabase, do the work, then
 * disconnect. The existence check's results of 1, 0 and -1 map to Success, Db_not_exist and Fail.
 * The two internal insert methods instead keep a long-lived DefaultConnection built from the
 * database settings file, and rebuild it when that file has been written since the last read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Data;
using System.Data.SqlClient;
using System.Globalization;

using OpCommon;

using TalviVan;

using GfiLogging;

using ESECCrmi;

namespace ESECDbOperations
{
    /// <summary>
    /// Holds one DatabaseUpdater, a formatting culture for status SQL and a settings-file
    /// timestamp, all of which persist across calls on the same instance, so every call on one
    /// manager shares the updater's connection state.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Structure description file for the current schema, passed to the updater when creating
        /// or updating the database structure.
        /// </summary>
        private const string dbStructXmlName = @"toolcfg_dbstruct.xml";
        /// <summary>
        /// Composite format for older structure files; CheckDatabase fills {0} with a version code,
        /// e.g. "410" gives "toolcfg_dbstruct_410.xml".
        /// </summary>
        private const string oldDbStructXmlName = @"toolcfg_dbstruct_{0}.xml";

        #region Variables

        /// <summary>
        /// Every operation goes through this updater. It is null only when its constructor threw,
        /// in which case IsInitialized is false.
        /// </summary>
        internal DatabaseUpdater m_updater;

        private bool m_isInitialized = false;

        /// <summary>
        /// Used only to format status timestamps into SQL text: no group separator, '.' as decimal
        /// point and 12 decimals, so the "N" format yields a plain numeric literal that SQL Server
        /// can cast.
        /// </summary>
        private CultureInfo cultinf;

        #endregion

        #region Properties



        /// <summary>
        /// Info whether the manager was initialized. Read-only.
        /// </summary>
        public bool IsInitialized
        {
            get { return m_isInitialized; }
        }
        #endregion


        #region Constructors

        /// <summary>
        /// Constructor. Sets m_isInitialized to true if the updater was created.
        /// </summary>
        public DatabaseManager()
        {
            // The try covers updater creation and the remaining field setup; on failure the error
            // is logged and the constructor still completes.
            try
            {
                m_updater = new DatabaseUpdater();
                // A fixed en-US base keeps the number format independent of the machine's regional
                // settings, and each relevant property is then set explicitly. Example: 1234.5
                // formatted with "N" gives "1234.500000000000".
                cultinf = new CultureInfo("en-US");
                cultinf.NumberFormat.NumberGroupSeparator = "";
                cultinf.NumberFormat.NumberDecimalDigits = 12;
                cultinf.NumberFormat.NumberDecimalSeparator = ".";
                cultinf.NumberFormat.NegativeSign = "-";
                // Zero is the base OLE Automation date, so the first insert call treats the
                // settings file as changed if it was written after that and builds a fresh
                // connection.
                dbSettingsXmlLastRead = 0;
                executeSelectLockObj = new Object();
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
            }
            // Reflects only whether the updater was created; if a later step in the try throws,
            // this is still true while cultinf or the lock object may be unset.
            m_isInitialized = (null != m_updater);
        }
        #endregion

        /// <summary>
        /// Reports whether data.DatabaseName exists on the server without selecting it. The
        /// updater's check returns 1 for present and 0 for absent; any other value is reported as
        /// Fail.
        /// </summary>
        public returnCodes CheckIfDatabaseExists(MaintenanceDPBase data)
        {
            try
            {

                if (m_updater.ConnectToServer(data))
                {
                    int dbExists = m_updater.CheckIfDatabaseExists(data.DatabaseName);
                    if (dbExists == 1)
                    {
                        return returnCodes.Success;
                    }
                    else if (dbExists == 0)
                        return returnCodes.Db_not_exist;
                    else
                        return returnCodes.Fail;
                }
                else
                {
                    GFILog.LogError("Unable to connect to server.");
                    return returnCodes.Connect_fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogError("Unable to determine whether database exists: {0}", exc.Message);
                return returnCodes.Fail;
            }
            finally
            {
                // Runs on every path, including after a failed connect and after the returns
                // inside the try.
                m_updater.DisconnectFromServer();
            }
        }

        /// <summary>
        /// Checks the connection string and database and verifies the database table structure
        /// </summary>
        /// <param name="data">database connection data</param>
        /// <param name="forceOldStructureVerification">indicates that even if the structure doesn't match, an older structure version will be checked to see if it matches that database structure</param>
        /// <param name="version">The version string</param>
        /// <returns></returns>
        public returnCodes CheckDatabase(MaintenanceDPBase data, bool forceOldStructureVerification, out string version)
        {
            // Stays Success unless the structure check below runs and fails. A database reporting
            // version "4.2", or any version when forceOldStructureVerification is false, is
            // therefore accepted without reading a structure file.
            returnCodes retCode = returnCodes.Success;

            //clear version
            version = "";

            // try to connect
            if (m_updater.ConnectToServer(data))
            {
                // verify whether database exists
                int dbExists = m_updater.CheckIfDatabaseExists(data.DatabaseName);
                // A result of -1 means the existence query itself failed, unlike 0, which means it
                // ran and found no database; these lead to Fail and Db_not_exist below.
                if (dbExists == 1)
                {
                    // Selects the target database before the version query reads from it.
                    m_updater.UseDatabase(data.DatabaseName);
                    // check db version
                    version = m_updater.CheckDatabaseVersion();

                    //if verification based on old structure enabled, check for structure right away
                    if (version != "4.2" &&
                        forceOldStructureVerification)
                    {
                        // Assume failure; only a match in one of the checks below turns this back
                        // to Success.
                        retCode = returnCodes.Db_structure_fail;
                        // An empty version string skips the name list and goes straight to the
                        // structure files.
                        if(version != "")
                        {
                            // Versions listed here are accepted by name alone; a match sets
                            // Success and skips the structure-file comparisons.
                            string[] errorStringsList= new string[0];

                            for (int i = 0; i < errorStringsList.GetLength(0); i++)
                            {
                                if (version == errorStringsList[i])
                                {
                                    retCode = returnCodes.Success;
                                    break;
                                }
                            }
                        }



                        if (retCode == returnCodes.Db_structure_fail)
                        {
                            //old structure to validate aginst
                            string[] oldStructs = new string[]{ "410", "400", "300" };
                            // Structure files are tried in the order 410, 400, 300. The first one
                            // that matches the selected database sets version to its code (e.g.
                            // "400") and stops the loop.
                            for (int i = 0; i < oldStructs.GetLength(0); i++)
                            {
                                //create real structure name
                                string oldDbStructureFileName = string.Format(oldDbStructXmlName, oldStructs[i]);
                                // Compares the database selected above against the named structure
                                // file.
                                if (m_updater.CheckDatabaseStructure(oldDbStructureFileName))
                                {
                                    //if structure is fine, create corresponding message
                                    version = oldStructs[i];
                                    retCode = returnCodes.Success;
                                    break;
                                }
                            }
                        }
                        // Only logs the outcome; no other code than Success or Db_structure_fail
                        // can be produced in this branch.
                        if (retCode == returnCodes.Success)
                        {
                            GFILog.LogEntry(GFILogType.error, "Database verification successfully, corresponds to version {0}.", version);
                        }
                        else if (retCode == returnCodes.Db_structure_fail)
                        {
                            GFILog.LogInfo( "Database verification failed.");
                        }
                    }
                }
                else if (dbExists == -1)
                {
                    //something wrong with the sql query/database object
                    retCode = returnCodes.Fail;
                }
                else
                    retCode = returnCodes.Db_not_exist;

                // disconnct from server
                m_updater.DisconnectFromServer();
                // The method has no try block, so exceptions thrown by the updater propagate to
                // the caller.
                return retCode;
            }
            else
            {
                // Nothing was opened, so no disconnect is needed on this path.
                GFILog.LogError("Unable to connect to server.");
                return returnCodes.Connect_fail;
            }
        }

        /// <summary>
        /// creates a new database.
        /// </summary>
        /// <param name="data">TalviVan.MaintenanceDPBase structure</param>
        /// <returns></returns>
        public returnCodes CreateDatabase(MaintenanceDPBase data)
        {
            returnCodes retVal = returnCodes.Success;
            try
            {
                if (m_updater.ConnectToServer(data))
                {
                    //check if this database already exists
                    int iIfDbExists = m_updater.CheckIfDatabaseExists(data.DatabaseName);

                    // An existing database yields Db_already_exist and is left untouched.
                    if (iIfDbExists == 1)
                    {
                        GFILog.LogEntry(GFILogType.info,"Database {0} already exists!", data.DatabaseName);
                        retVal = returnCodes.Db_already_exist;
                    }
                    else if (m_updater.CheckIfDatabaseExists(data.DatabaseName) == -1)
                    {
                        // Reached when a second existence check returns -1; a result of 0 from
                        // both checks falls through to creation.
                        GFILog.LogError("Error when verifying whether db exists.");
                        retVal = returnCodes.Fail;
                    }
                    else
                    {
                        //let's try to create a new database
                        if (!m_updater.CreateDatabase(data.DatabaseName))
                        {
                            GFILog.LogEntry(GFILogType.system, "Error creating the database.");
                            retVal = returnCodes.Fail;
                        }
                        else
                        {
                            // The new database is selected before its structure is built from
                            // dbStructXmlName.
                            m_updater.UseDatabase(data.DatabaseName);

                            // If this step fails, the empty database created above remains, so a
                            // later call sees it as existing and returns Db_already_exist.
                            if (!m_updater.CreateDatabaseStructure(data.DatabaseName,dbStructXmlName))
                            {
                                GFILog.LogEntry(GFILogType.system, "Error creating the database structure!");
                                retVal = returnCodes.Fail;
                            }
                        }
                    }
                    // Runs for all three outcomes once connected; the catch repeats it for
                    // exceptions.
                    m_updater.DisconnectFromServer();
                }
                else
                {
                    GFILog.LogEntry(GFILogType.system, "Unable to connect to server!");
                    retVal = returnCodes.Connect_fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                m_updater.DisconnectFromServer();
                retVal = returnCodes.Fail;
            }
            return retVal;
        }


        /// <summary>
        /// Deletes a database with all of its content.
        /// </summary>
        /// <param name="data">database connection data</param>
        /// <returns></returns>
        public returnCodes DeleteDatabase(MaintenanceDPBase data)
        {

            returnCodes retCode = returnCodes.Success;
            try
            {

                if (m_updater.ConnectToServer(data))
                {

                    int dbExists = m_updater.CheckIfDatabaseExists(data.DatabaseName);
                    if (dbExists == 1)
                    {
                        // Success here means the database was found and the drop was issued
                        // without an exception; the call returns no value that is checked.
                        m_updater.DeleteDatabase(data.DatabaseName);
                    }
                    else
                        if (dbExists == -1)
                            retCode = returnCodes.Fail;
                        else
                            retCode = returnCodes.Db_not_exist;


                    m_updater.DisconnectFromServer();

                }
                else
                {
                    // Nothing is logged on this path; callers see only Connect_fail.
                    retCode = returnCodes.Connect_fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                m_updater.DisconnectFromServer();

                retCode = returnCodes.Fail;
            }
            return retCode;
        }

        /// <summary>
        /// Passes oleDateTime and sqlQueryFilter unchanged to the updater's DeleteEvents on
        /// data.DatabaseName, reporting the outcome as a returnCodes value.
        /// </summary>
        public returnCodes DeleteEvents(MaintenanceDPBase data, double oleDateTime, string sqlQueryFilter)
        {

            returnCodes retCode = returnCodes.Success;
            try
            {
                // Reuses an updater connection that is already open instead of connecting with
                // data; in that case data supplies only the database name.
                if (!m_updater.IsConnectedToServer())
                {
                    if (!m_updater.ConnectToServer(data))
                        retCode = returnCodes.Connect_fail;
                }

                // Once connected, the same existence mapping as the other methods applies: 1
                // proceeds, -1 is Fail, anything else is Db_not_exist.
                if (retCode != returnCodes.Connect_fail)
                {
                    int dbExists = m_updater.CheckIfDatabaseExists(data.DatabaseName);
                    if (dbExists == 1)
                    {
                        m_updater.UseDatabase(data.DatabaseName);
                        m_updater.DeleteEvents(oleDateTime, sqlQueryFilter);
                    }
                    else
                        if (dbExists == -1)
                            retCode = returnCodes.Fail;
                        else
                            retCode = returnCodes.Db_not_exist;

                }

                // Disconnects on every path that throws no exception, including after a failed
                // connect, so a reused connection is closed too.
                m_updater.DisconnectFromServer();
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);

                // The check keeps cleanup from acting on a connection that is not open.
                if (m_updater.IsConnectedToServer())
                    m_updater.DisconnectFromServer();


                retCode = returnCodes.Fail;
            }
            return retCode;
        }

        public returnCodes BackupEvents(MaintenanceDPBase sourceData, 
            double oleDateTime, 
            string sqlFilterQuery)
        {
            GFILog.LogInfo( "Starting backing up events ...");
            returnCodes retCode = returnCodes.Success;

            // create destination name
            string sDestinationDatabaseName = sourceData.DatabaseName + "Bkp";




            try
            {
                // As in DeleteEvents, an already open updater connection is reused rather than
                // reconnecting with sourceData.
                if (!m_updater.IsConnectedToServer())
                {
                    if (!m_updater.ConnectToServer(sourceData))
                        retCode = returnCodes.Connect_fail;
                }
                if (retCode != returnCodes.Connect_fail)
                {
                    // Both databases must exist; if either check returns 0 or -1, the result is
                    // Db_not_exist, without distinguishing a query error.
                    if (m_updater.CheckIfDatabaseExists(sourceData.DatabaseName) == 1 &&
                        m_updater.CheckIfDatabaseExists(sDestinationDatabaseName) == 1)
                    {
                        m_updater.UseDatabase(sourceData.DatabaseName);
                        // Only the source database is selected; the updater receives sourceData,
                        // the date value and the filter as given.
                        m_updater.BackupEvents(sourceData, oleDateTime, sqlFilterQuery);
                       
                    }
                    else
                        retCode = returnCodes.Db_not_exist;
                }

                m_updater.DisconnectFromServer();
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);

                if (m_updater.IsConnectedToServer())
                    m_updater.DisconnectFromServer();

                retCode = returnCodes.Fail;
            }
            return retCode;
        }

        /// <summary>
        /// Updates database structure ( adds missing fields to the tables ) without changing the rest of the things
        /// </summary>
        /// <param name="data">database connection data</param>
        /// <returns></returns>
        public returnCodes UpdateDatabase(MaintenanceDPBase data)
        {
            returnCodes retCode = returnCodes.Success;
            try
            {
                if (m_updater.ConnectToServer(data))
                {

                    int dbExists = m_updater.CheckIfDatabaseExists(data.DatabaseName);

                    if (dbExists == 1)
                    {
                        m_updater.UseDatabase(data.DatabaseName);
                        // A false result from the updater becomes Fail; exceptions are caught
                        // below and also become Fail.
                        if (!m_updater.UpdateDatabaseStructure(data.DatabaseName, dbStructXmlName))
                            retCode = returnCodes.Fail;
                    }
                    else
                        if (dbExists == -1)
                            retCode = returnCodes.Fail;
                        else
                        {
                            retCode = returnCodes.Db_not_exist;
                        }

                    m_updater.DisconnectFromServer();
                }
                else
                {
                    retCode = returnCodes.Connect_fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                m_updater.DisconnectFromServer();
                retCode = returnCodes.Fail;
            }
            return retCode;
        }


        /// <summary>
        /// OLE Automation date of the last time an insert method rebuilt DefaultConnection from the
        /// settings file, compared against that file's LastWriteTime to detect edited settings.
        /// </summary>
        private double dbSettingsXmlLastRead =0;

        /// <summary>
        /// Writes one agent log entry over the updater's long-lived DefaultConnection instead of
        /// connecting per call. The connection is discarded when the settings file is newer than
        /// the last read, and rebuilt when it is missing or not open. Only a successful open
        /// advances the timestamp.
        /// </summary>
        internal returnCodes InsertAgentLogs(OpCommon.AgentLogsEntry logEntry)
        {
            GFILog.LogInfo("Dmanager insert logs");
            returnCodes retCode = returnCodes.Success;
            try
            {
                // refresh the sql connection from the db if this is necessary
                FileInfo fi = new FileInfo(Config.DbSettingsXml);

                // Example: if the connection was built at 10:00 and the file was saved at 10:05,
                // the stored time is earlier, so the old connection is closed and dropped.
                if (DateTime.FromOADate(dbSettingsXmlLastRead) < fi.LastWriteTime)
                {
                    GFILog.LogInfo("Updating sql connection data from xml...");
                    if (m_updater.DefaultConnection!=null && m_updater.DefaultConnection.State == System.Data.ConnectionState.Open) 
                    {
                        m_updater.DefaultConnection.Close();
                    }
                    m_updater.DefaultConnection = null;
                }
                // Also covers a connection that exists but has been closed: any state other than
                // Open rebuilds it from the settings file.
                if (m_updater.DefaultConnection == null || m_updater.DefaultConnection.State != ConnectionState.Open)
                {
                    // reconnect
                    m_updater.DefaultConnection = new SqlConnection(m_updater.CreateConnectionString(GetDbSettingsFromXml(),true));
                    try
                    {
                        m_updater.DefaultConnection.Open();
                    }
                    catch (InvalidOperationException ioe)
                    {
                        GFILog.LogError("Unable to open sql server connection: {0}", ioe.Message);
                        // probably need to refresh db settings
                        return returnCodes.Connect_fail;
                    }
                    catch (SqlException sqlException)
                    {
                        GFILog.LogError("Unable to open sql server connection: {0}", sqlException.Message);
                        // probably need to refresh db settings
                        return returnCodes.Connect_fail;
                    }
                    // Set only after a successful open, so a failed open above leaves the old
                    // timestamp and the next call re-reads the settings and builds a new
                    // connection; NeedRefillFromDb is raised alongside.
                    dbSettingsXmlLastRead = DateTime.Now.ToOADate();
                    // Refill the sql tables from the db
                    m_updater.NeedRefillFromDb = true;
                }

                // insert data
                if (!m_updater.InsertAgentLogs(logEntry))
                {
                    // The updater's false result maps to Fail; exceptions are caught below.
                    return returnCodes.Fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                retCode = returnCodes.Fail;
            }
            return retCode;
        }

        /// <summary>
        /// Merges each status entry into [STATUS], keyed by computer name, timestamp, category or
        /// port id and category flag. Connection handling differs from InsertAgentLogs: the
        /// connection is rebuilt only when null, and the timestamp is advanced before opening. A
        /// failed open therefore keeps the same connection object, and the next call retries it
        /// without re-reading settings.
        /// </summary>
        internal returnCodes InsertAgentStatus(List<AgentStatusEntry> agentStatusList)
        {
            try
            {

                // refresh the sql connection from the db if this is necessary
                FileInfo fi = new FileInfo(Config.DbSettingsXml);

                if (DateTime.FromOADate(dbSettingsXmlLastRead) < fi.LastWriteTime)
                {
                    GFILog.LogInfo("Updating sql connection data from xml...");
                    if (m_updater.DefaultConnection != null && m_updater.DefaultConnection.State == System.Data.ConnectionState.Open)
                    {
                        m_updater.DefaultConnection.Close();
                    }
                    m_updater.DefaultConnection = null;
                }
                if (m_updater.DefaultConnection == null)
                {
                    // reconnect
                    m_updater.DefaultConnection = new SqlConnection(m_updater.CreateConnectionString(GetDbSettingsFromXml(),true));
                    dbSettingsXmlLastRead = DateTime.Now.ToOADate();
                    // Refill the sql tables from the db
                    m_updater.NeedRefillFromDb = true;
                }

                // Opens a connection that exists but is not open, whether it was just built or
                // left closed by an earlier call.
                if (m_updater.DefaultConnection.State != ConnectionState.Open)
                {
                    try
                    {
                        m_updater.DefaultConnection.Open();
                    }
                    catch (InvalidOperationException ioe)
                    {
                        GFILog.LogError("Unable to open sql server connection: {0}", ioe.Message);
                        // probably need to refresh db settings
                        return returnCodes.Connect_fail;
                    }
                    catch (SqlException sqlException)
                    {
                        GFILog.LogError("Unable to open sql server connection: {0}", sqlException.Message);
                        // probably need to refresh db settings
                        return returnCodes.Connect_fail;
                    }
                }


                // Each entry gets its own count and write commands; a null count or an exception
                // returns at once, leaving earlier entries already written. An empty list returns
                // Success after only the connection work.
                foreach (AgentStatusEntry ase in agentStatusList)
                {

                    // Shifts the timestamp down by 2 and formats it with cultinf, e.g. 40002.25
                    // gives "40000.250000000000", which the SQL text then casts to DateTime.
                    string sDateMax = (ase.MessageTimeStamp - 2).ToString("N", cultinf);
                    // A null name is stored and matched as an empty string, so all such entries
                    // share one key.
                    string computerName = ase.ComputerName ?? "";

                    StringBuilder asSqlBuff = new StringBuilder();

                    // Only the computer name is bound as a parameter; the timestamp and numeric
                    // values are written into the SQL text.
                    asSqlBuff.AppendFormat("SELECT COUNT(*) FROM [STATUS] " +
                            "WHERE [COMPUTER_NAME]=@computerName AND [MESSAGE_TIMESTAMP]=CAST({0} AS DateTime) AND [CATEGORY_PORT_ID]={1} AND [ISCATEGORYID]={2}",
                        sDateMax, ase.CategoryPortId, ase.IsCategoryId);

                    GFILog.LogInfo( "Determining status table count, query = {0}.", asSqlBuff.ToString());

                    // check if any entries are already there

                    SqlCommand scmmd = new SqlCommand(asSqlBuff.ToString(), m_updater.DefaultConnection);
                    scmmd.CommandTimeout = m_updater.CommandTimeout;
                    scmmd.Parameters.AddWithValue("@computerName", computerName);
                    Object oCountGot = scmmd.ExecuteScalar();

                    GFILog.LogInfo("Status table count determined.");
                    if (oCountGot == null)
                    {
                        GFILog.LogError("Error inserting agent status, unable to execute sql query: {0}, on connection: {1}.",
                            asSqlBuff.ToString(),( m_updater.DefaultConnection==null ? "null": m_updater.DefaultConnection.ToString()));
                        return returnCodes.Fail;
                    }

                    // Direct unboxing requires the scalar to be an Int32, which COUNT(*) returns;
                    // any other type would throw and end up as Fail.
                    int cntGot = (int)oCountGot;

                    // Zero matches inserts a new row with the entry's counts; otherwise the counts
                    // are added to the existing row, so repeated reports accumulate. Example: a
                    // stored ALLOWED_COUNT of 5 plus an entry with 3 becomes 8.
                    if (cntGot == 0)
                    {
                        asSqlBuff = new StringBuilder();
                        asSqlBuff.Append("INSERT INTO [STATUS] ([COMPUTER_NAME], [MESSAGE_TIMESTAMP], [ALLOWED_COUNT], [BLOCKED_COUNT], [CATEGORY_PORT_ID], [ISCATEGORYID]) " +
                            "VALUES ");
                        asSqlBuff.AppendFormat("(@computerName, CAST({0} AS DateTime), {1}, {2}, {3}, {4} )",
                            sDateMax, ase.AllowedCount, ase.BlockedCount, ase.CategoryPortId, ase.IsCategoryId);
                    }
                    else
                    {
                        asSqlBuff = new StringBuilder();
                        asSqlBuff.AppendFormat(
                            "UPDATE [STATUS] SET [ALLOWED_COUNT]=[ALLOWED_COUNT] + {0}, [BLOCKED_COUNT]=[BLOCKED_COUNT]+ {1} ",
                            ase.AllowedCount, ase.BlockedCount);
                        asSqlBuff.Append("WHERE [COMPUTER_NAME]=@computerName ");
                        asSqlBuff.AppendFormat("AND [MESSAGE_TIMESTAMP]=CAST({0} AS DateTime) AND [CATEGORY_PORT_ID]={1} AND [ISCATEGORYID]={2}", 
                        sDateMax, ase.CategoryPortId, ase.IsCategoryId);
                    }

                    GFILog.LogInfo("Inserting data into status table: {0}.",asSqlBuff);

                    // A new command is built for the write, so the @computerName parameter is
                    // bound again.
                    scmmd = new SqlCommand(asSqlBuff.ToString(), m_updater.DefaultConnection);
                    scmmd.CommandTimeout = m_updater.CommandTimeout;
                    scmmd.Parameters.AddWithValue("@computerName", computerName);
                    // The affected-row count is not examined.
                    scmmd.ExecuteNonQuery();
                }



            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Error writing agent status data to the database: {0}", exc.Message);
                return returnCodes.Fail;
            }
            return returnCodes.Success;
        }

        /// <summary>
        /// Lock taken only by ExecuteSelectQuery; it is created in the constructor.
        /// </summary>
        private Object executeSelectLockObj;

        /// <summary>
        /// Runs a caller-supplied query on data.DatabaseName and returns its rows in dataTable.
        /// That stays the empty DataTable created below unless the updater's query returns.
        /// </summary>
        public returnCodes ExecuteSelectQuery(MaintenanceDPBase data, string sqlQuery, out DataTable dataTable)
        {
            returnCodes retCode = returnCodes.Success;
            dataTable = new DataTable();
            try
            {
                // Serialises the whole connect-query-disconnect cycle among callers of this
                // method, so two selects on one manager do not interleave on the shared updater;
                // the other methods do not take this lock.
                lock (executeSelectLockObj)
                {
                    GFILog.LogInfo("Connecting to sql server...");
                    if (m_updater.ConnectToServer(data))
                    {
                        GFILog.LogInfo("Connected to sql server.");
                        GFILog.LogInfo("Using database...");
                        m_updater.UseDatabase(data.DatabaseName);
                        GFILog.LogInfo("Executing query ...");
                        dataTable = m_updater.ExecuteSelectQuery(sqlQuery);
                        GFILog.LogInfo("Disconnecting from sql server ...");

                        m_updater.DisconnectFromServer();
                        GFILog.LogInfo("Server disconnected.");
                    }
                    else
                    {
                        retCode = returnCodes.Connect_fail;
                    }
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                m_updater.DisconnectFromServer();
                retCode = returnCodes.Fail;
            }
            return retCode;
        }

        /// <summary>
        /// Same connect-select-run-disconnect cycle as ExecuteSelectQuery but without the lock;
        /// retObj stays null on connection failure or if an exception occurs before the updater
        /// returns.
        /// </summary>
        public returnCodes ExecuteScalar(MaintenanceDPBase data, string sqlQuery, out object retObj)
        {
            returnCodes retCode = returnCodes.Success;
            retObj = null;
            try
            {
                if (m_updater.ConnectToServer(data))
                {
                    m_updater.UseDatabase(data.DatabaseName);
                    GFILog.LogInfo("Executing query ...");
                    retObj = m_updater.ExecuteScalar(sqlQuery);
                    m_updater.DisconnectFromServer();
                }
                else
                {
                    retCode = returnCodes.Connect_fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                m_updater.DisconnectFromServer();
                retCode = returnCodes.Fail;
            }
            return retCode;
        }

        public returnCodes ExecuteNonQuery(MaintenanceDPBase data, string sqlQuery, out int retInt)
        {
            returnCodes retCode = returnCodes.Success;
            // -1 is the value left in retInt when the connection fails or an exception occurs
            // before the updater returns.
            retInt = -1;
            try
            {
                if (m_updater.ConnectToServer(data))
                {
                    m_updater.UseDatabase(data.DatabaseName);
                    GFILog.LogInfo("Executing query ...");
                    retInt = m_updater.ExecuteNonQuery(sqlQuery);
                    m_updater.DisconnectFromServer();
                }
                else
                {
                    retCode = returnCodes.Connect_fail;
                }
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Unexpected error: {0}", exc.Message);
                m_updater.DisconnectFromServer();
                retCode = returnCodes.Fail;
            }
            return retCode;
        }
        /// <summary>
        /// Builds connection data from the DatabaseSettings properties "Server", "Database", "User"
        /// and "Pass", logging and returning null if reading them throws.
        /// </summary>
        private MaintenanceDPBase GetDbSettingsFromXml()
        {
            try
            {
                MaintenanceDPBase mdpb = new MaintenanceDPBase();
                DatabaseSettings ds = new DatabaseSettings();
                mdpb.ServerName = ds.GetProperty("Server");
                mdpb.DatabaseName = ds.GetProperty("Database");
                mdpb.UserName = ds.GetProperty("User");
                mdpb.Password = ds.GetProperty("Pass");
                // An empty user name selects Windows authentication; any other value, including
                // null, selects SQL Server authentication with the stored password.
                if (mdpb.UserName != "")
                    mdpb.AuthenticationType = AuthenticationType.SQLServer;
                else
                    mdpb.AuthenticationType = AuthenticationType.Windows;
                return mdpb;
            }
            catch (Exception exc)
            {
                GFILog.LogEntry(GFILogType.system, "Error getting Db settings from xml file: " + exc.Message);
                return null;
            }
        }
    }
}
