/*
 * Maintains the SQL Server database that holds agent logs. It connects, checks whether a database
 * exists and matches an XML structure description, and creates or upgrades tables, indexes,
 * foreign keys and seed rows from that description. It also purges old AGENT_LOGS and STATUS rows
 * or moves them into a companion backup database, and inserts single agent log entries. Two
 * connections are held: m_connection, opened by ConnectToServer, serves the maintenance work,
 * while defaultConnection, set from outside, serves InsertAgentLogs and the lookup caches it
 * relies on. The caches map names from DEVICE_CLASSES, ESEC_CATEGORIES, ESEC_CONN_PORTS, VENDORS
 * and PRODUCTS to row IDs. RefillDataFromDb loads them, and needRefillFromDb says when they must
 * be reloaded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Xml;
using GfiLogging;
using TalviVan;
using ESECCrmi;
using OpCommon;
using System.Data;
using System.Diagnostics;
using System.Globalization;

namespace ESECDbOperations
{
    public class DatabaseUpdater
    {
        /// <summary>
        /// Timeout in seconds given to each SqlCommand this class creates, through the
        /// CommandTimeout property; 300 allows five minutes per statement. The SqlBulkCopy objects
        /// in BackupEvents have their own timeout, which is left at its default.
        /// </summary>
        private int commandTimeout = 300;
        /// <summary>
        /// Maintenance connection, created and opened by ConnectToServer without an initial
        /// catalog. Structure checks, creation, deletion, backup and the Execute* helpers all run
        /// on it, so its current database (changed by UseDatabase) decides where unqualified table
        /// names resolve.
        /// </summary>
        private SqlConnection m_connection;
        /// <summary>
        /// Connection supplied through DefaultConnection and used by InsertAgentLogs, the
        /// InsertNew* helpers and RefillDataFromDb. This class never opens it, so it must already
        /// be open, and its current database must hold the lookup and AGENT_LOGS tables because
        /// those statements use unqualified names.
        /// </summary>
        private SqlConnection defaultConnection;
        /// <summary>
        /// Number format for writing double timestamps into SQL text; it is configured in the
        /// constructor.
        /// </summary>
        private CultureInfo cultinf;
        /// <summary>
        /// True when the lookup dictionaries below are stale. It is set at construction and after
        /// each successful InsertNew* call, cleared by a successful RefillDataFromDb, and checked
        /// by InsertAgentLogs before it resolves any names.
        /// </summary>
        private bool needRefillFromDb;
        /// <summary>
        /// Lookup caches filled by RefillDataFromDb. deviceClasses, esecCategories and
        /// connectionPorts map a name to its table ID, esecProducts maps (PRODUCT_ID, VENDOR_ID) to
        /// the PRODUCTS row ID, esecProductNames maps (VENDOR_ID, NAME) to PRODUCT_ID, and vendors
        /// maps a vendor name to its ID kept as a string.
        /// </summary>
        private Dictionary<string, int> deviceClasses;
        private Dictionary<string, int> esecCategories;
        private Dictionary<string, int> connectionPorts;
        private Dictionary<ESECProductIdentifier, int> esecProducts;
        private Dictionary<ESECProductWithoutProductIdIdentifier, string> esecProductNames;
        private Dictionary<string, string> vendors;
        /// <summary>
        /// Index templates: {0} is the index name and {1} the table name. {2} is either a single
        /// column name that the template brackets, or an already bracketed, comma-separated column
        /// list for the composite form.
        /// </summary>
        private const string SQL_QUERY_CREATE_INDEX = "create unique index [{0}] on {1} ( [{2}] )";
        private const string SQL_QUERY_CREATE_COMPOSED_INDEX = "create unique index [{0}] on {1} ( {2} )";
        /// <summary>
        /// Counts sysindexes rows for the table's object ID and the index name; CheckIfIndexExists
        /// treats a count of exactly 1 as existing.
        /// </summary>
        private const string SQL_QUERY_CHECK_INDEX = "SELECT count(*) FROM sysindexes where ( id = OBJECT_ID( '{0}' ) ) AND ( NAME = '{1}' )";
        private const string SQL_QUERY_CREATE_DATABASE = "create database [{0}] COLLATE sql_latin1_general_cp1_ci_as";
        /// <summary>
        /// Creates a database with explicit files: {0} is the bracketed database name, {1} and {3}
        /// the logical data and log names, and {2} and {4} the physical file paths. CreateDatabase
        /// fills it from GetDbDataAndLogFilePaths.
        /// </summary>
        private const string SQL_QUERY_CREATE_DATABASE_WITH_FILES_SPECIFIED = "CREATE DATABASE {0} ON ( NAME = '{1}', FILENAME = '{2}') LOG ON ( NAME = '{3}', FILENAME = '{4}'  )";
        /// <summary>
        /// Counts sysobjects rows with the given name and XTYPE 'F', the type sysobjects uses for
        /// foreign key constraints, so that UpdateDatabaseStructure adds only keys that are missing
        /// by name.
        /// </summary>
        private const string SQL_QUERY_CHECK_FOREIGN_KEY = "SELECT COUNT(*) FROM [SYSOBJECTS] WHERE [NAME]='{0}' AND [XTYPE]='F'";

        /// <summary>
        /// Starts with empty caches and needRefillFromDb set, so the first InsertAgentLogs call
        /// loads them. The culture is en-US with no group separator, a '.' decimal point and 12
        /// decimals. With it, the "N" format writes 39998.5 as 39998.500000000000, a plain numeric
        /// literal SQL Server can parse inside CAST(... AS DATETIME). Plain en-US would write
        /// 39,998.50, and the comma would break the statement.
        /// </summary>
        public DatabaseUpdater()
		{
            needRefillFromDb = true;
            deviceClasses = new Dictionary<string, int>();
            esecCategories = new Dictionary<string, int>();
            connectionPorts = new Dictionary<string, int>();
            esecProducts = new Dictionary<ESECProductIdentifier, int>();
            esecProductNames = new Dictionary<ESECProductWithoutProductIdIdentifier, string>();
            vendors = new Dictionary<string, string>();
            cultinf = new CultureInfo("en-US");
            cultinf.NumberFormat.NumberGroupSeparator = "";
            cultinf.NumberFormat.NumberDecimalDigits = 12;
            cultinf.NumberFormat.NumberDecimalSeparator = ".";
            cultinf.NumberFormat.NegativeSign = "-";
        }

        #region methods

        /// <summary>
        /// Connection for log inserts and cache refills. Assigning it does not open or close
        /// anything.
        /// </summary>
        public SqlConnection DefaultConnection
        {
            get
            {
                return defaultConnection;
            }
            set
            {
                defaultConnection = value;
            }
        }

        /// <summary>
        /// Exposes the stale-cache flag so a caller can force the next InsertAgentLogs to reload
        /// every lookup cache before resolving names.
        /// </summary>
        public bool NeedRefillFromDb
        {
            get
            {
                return needRefillFromDb;
            }
            set
            {
                needRefillFromDb = value;
            }
        }

        /// <summary>
        /// Read-only; the timeout stays at the field's initial value for the object's lifetime.
        /// </summary>
        public int CommandTimeout
        {
            get { return commandTimeout; }            
        }

        /// <summary>
        /// Builds a connection string from the maintenance settings. SQL Server authentication puts
        /// the user ID and password into the string; any other authentication type uses Integrated
        /// Security=SSPI with the process's Windows identity. The catalog is added only when
        /// specifyInitialCatalog is true. Example: server SRV, database LOGS, integrated security
        /// and a catalog requested give "Data Source=SRV;Integrated Security=SSPI;Initial
        /// Catalog=LOGS;MultipleActiveResultSets=True;".
        /// </summary>
        public string CreateConnectionString( MaintenanceDPBase data, bool specifyInitialCatalog )
        {
            string str;

            if( data.AuthenticationType == AuthenticationType.SQLServer )
                str = string.Format( "Data Source={0};User ID={2};Password={3};", 
                    data.ServerName, data.DatabaseName, data.UserName, data.Password );
            else
                str = string.Format( "Data Source={0};Integrated Security=SSPI;",                     
                        data.ServerName, data.DatabaseName );

            if( specifyInitialCatalog )
                str += "Initial Catalog=" + data.DatabaseName + ";";
            // MultipleActiveResultSets lets several commands and readers be active at once on one
            // connection.
            str += "MultipleActiveResultSets=True;";

            return str;
        }        

        /// <summary>
        /// True only when ConnectToServer has created m_connection and it is currently Open;
        /// defaultConnection plays no part here.
        /// </summary>
        public bool IsConnectedToServer()
        {
            if ((m_connection == null) || (m_connection.State != System.Data.ConnectionState.Open))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Opens the maintenance connection without an initial catalog, so it starts in the login's
        /// default database. Callers then switch with UseDatabase or use three-part names, as
        /// CheckIfDatabaseExists does. Any failure, such as an unreachable server or rejected
        /// login, is logged and returned as false rather than thrown.
        /// </summary>
        public bool ConnectToServer( MaintenanceDPBase data )
        {
            bool ret = true;

            try
            {                
                m_connection = new SqlConnection( this.CreateConnectionString( data, false ) );
                m_connection.Open();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Closes only the maintenance connection. The reference is kept, so IsConnectedToServer
        /// returns false afterwards because the state is no longer Open.
        /// </summary>
        public void DisconnectFromServer()
        {
            if (m_connection != null)
                m_connection.Close();
        }

        public void DisconnectDefaultServerConnection()
        {
            if (defaultConnection != null)
                defaultConnection.Close();
        }

        /// <summary>
        /// Tests for the database by selecting from its AGENT_LOGS table with a three-part name, so
        /// the answer does not depend on m_connection's current database. A database that exists
        /// but lacks AGENT_LOGS also yields 0, because the server reports error 208 for the missing
        /// table. The name is lowercased before quoting: EsecDb is queried as
        /// [esecdb].dbo.[AGENT_LOGS].
        /// </summary>
        public int CheckIfDatabaseExists(string databaseName)
        {
            int result = 0; //-1 ni uspelo, 0 ne obstaja, 1 obstaja

            result = 0;

            SqlDataReader dataReader = null;
            
			try
            {
                databaseName = databaseName.ToLower();

                string queryString = string.Format("SELECT TOP 1 [ID] from {0}.dbo.[AGENT_LOGS]", QuoteSQLIdentifier(databaseName));

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                // If execution gets past this call, the statement compiled and ran, which proves
                // the database and table exist. The rows are never read, and the reader is closed
                // in finally.
                dataReader = cmd.ExecuteReader();

                result = 1;

                if (result != 1)
                {
                    GFILog.LogEntry(GFILogType.Normal, "Database does not exist");
                }
            }
            catch (SqlException exc)
            {
                // Only an unknown database or object means that it does not exist.
                if (exc.Number == 911 || exc.Number == 208)
                {
                    GFILog.LogEntry(GFILogType.Normal, "Database does not exist");
                    result = 0;
                }
                else
                {
                    // Any other SQL error, such as a timeout, becomes -1 so callers can tell a
                    // failed check from an absent database.
                    GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", exc.Message);
                    result = -1;
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", e.Message);
                if (dataReader != null && !dataReader.IsClosed)
                    dataReader.Close();

                result = -1;
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }

            return result;
        }

        /// <summary>
        /// Switches m_connection's current database with a USE statement. There is no catch, so an
        /// unknown database or a lost connection throws to the caller. CheckDatabaseVersion,
        /// CheckIfTableExists and the create and update methods use unqualified table names and
        /// therefore depend on this call being made first.
        /// </summary>
        public void UseDatabase( string databaseName)
        {
            SqlCommand cmd;
            string queryString = string.Format("use {0}", QuoteSQLIdentifier(databaseName));
            cmd = new SqlCommand(queryString, m_connection);
            cmd.CommandTimeout = this.CommandTimeout;

            cmd.ExecuteNonQuery();

        }

        /// <summary>
        /// Returns VERSION_NUMBER from the first row the server returns from the VERSION table,
        /// converted with ToString. A missing table, an empty table, or any other error ends in the
        /// catch and yields an empty string. With an empty table, Read returns false and reading
        /// column 0 then throws.
        /// </summary>
        public string CheckDatabaseVersion()
        {
            string ver;
            SqlDataReader dataReader = null;
            try
            {
                // check version by taking top most version from the version table
                string queryString = "SELECT TOP 1 [VERSION_NUMBER] from [VERSION]";

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                dataReader = cmd.ExecuteReader();

                dataReader.Read();

                ver = dataReader[0].ToString();

                dataReader.Close();

                return ver;
            }
            catch
            {
                GFILog.LogInfo("Not versioned database.");
                if (dataReader != null && !dataReader.IsClosed)
                    dataReader.Close();
            }

            return "";
        }

        /// <summary>
        /// Compares the database with the XML description, whose root is tables with table elements
        /// that have a name attribute and fields/field children with name and type. Tables are
        /// checked in document order, and the first missing table or mismatching field set stops
        /// the scan with false. Only names and types are compared; size, key and index attributes
        /// are not read here. An unreadable file or a non-numeric type attribute throws inside the
        /// try and also gives false.
        /// </summary>
        public bool CheckDatabaseStructure(string dbStructXml)
        {
            bool checkOk = true;

            try
            {                
                XmlDocument doc = new XmlDocument();
                // If dbStructXml is an absolute path, Path.Combine returns it unchanged and
                // Config.DataFolder is ignored.
                doc.Load(System.IO.Path.Combine(Config.DataFolder, dbStructXml));

                XmlNodeList tablesNodeList = doc.SelectNodes("tables/table");
                string tableName = "";
                foreach( XmlNode table in tablesNodeList )
                {
                    tableName = table.Attributes["name"].Value;
                    GFILog.LogEntry(GFILogType.Verbose, "Checking table {0} ...", tableName);
                    if (!CheckIfTableExists(tableName))
                    {
                        checkOk = false;
                        break;
                    }
                                        
                    XmlNodeList fieldNodeList = table.SelectNodes("fields/field");

                    // The array is sized to the field count so CheckIfFieldExists can compare its
                    // length with the table's column count. A field without a type gets -1, which
                    // CompareColumnTypes maps to no type, so that field fails the comparison.
                    SQLFieldData[] fieldData = new SQLFieldData[fieldNodeList.Count];
                    int k = 0;
                    foreach (XmlNode field in fieldNodeList)
                    {
                        SQLFieldData item = new SQLFieldData();
                        if (field.Attributes["name"] != null && field.Attributes["name"].Value != "")
                            item.Name = field.Attributes["name"].Value;
                        else
                            item.Name = "";

                        if (field.Attributes["type"] != null && field.Attributes["type"].Value != "")
                            item.Type = int.Parse(field.Attributes["type"].Value);
                        else
                            item.Type = -1;

                        fieldData[k] = item;

                        k++;
                    }

                    if (!CheckIfFieldExists(tableName, fieldData))
                    {
                        checkOk = false;
                        break;
                    }

                    GFILog.LogEntry(GFILogType.Verbose, "Table structure ok.");
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception : {0}", e.Message);
                checkOk = false;
            }

            return checkOk;
        }

        /// <summary>
        /// Asks sp_tables for the name and treats any returned row as existence. Because sp_tables
        /// looks in the current database, the answer depends on UseDatabase. Errors are logged and
        /// reported as false, the same result as a missing table.
        /// </summary>
        public bool CheckIfTableExists(string tableName)
        {
            bool tableExists = false;

            SqlDataReader dataReader = null;

			try
            {
                string queryString = string.Format("EXEC sp_tables @table_name = '{0}'", tableName);

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                dataReader = cmd.ExecuteReader();

                tableExists = dataReader.Read();
                if (!tableExists)
                {
                    GFILog.LogEntry(GFILogType.Normal, "Table {0} does not exist!", tableName);
                }

                dataReader.Close();
            }
            catch (Exception e)
            {
                GFILog.LogError( "Unexpected exception: {0}", e.Message );
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }

            return tableExists;
        }

        /// <summary>
        /// Reads the schema of tableName with a TOP 1 select and checks it against the XML fields.
        /// The column counts must be equal, then each XML field must name an existing column whose
        /// CLR type matches its type code. Columns are found by name, so their order in the table
        /// need not match the XML. Example: XML fields ID (3) and NAME (202) against a table with
        /// int ID and nvarchar NAME pass; an extra table column fails on the count before any name
        /// is checked.
        /// </summary>
        private bool CheckIfFieldExists(string tableName, SQLFieldData[] fieldData )
        {
            bool fieldExists = true;

            SqlDataReader dataReader = null;

			try
            {
                string queryString = string.Format("SELECT TOP 1 * from {0}", tableName);

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                dataReader = cmd.ExecuteReader();

                // This Read consumes the only selected row, so ConstructData gets a reader with no
                // rows left. The DataTable then carries only column names and types, which is all
                // the comparison needs.
                dataReader.Read();

                System.Data.DataTable table = ConstructData(dataReader);

                int numberOfColumns = table.Columns.Count;

                if (numberOfColumns != fieldData.Length)
                {
                    GFILog.LogEntry(GFILogType.Normal, "Field count is different in dbstruct xml as in the database!");
                    fieldExists = false;
                    dataReader.Close();

                    return fieldExists;
                }

                DataColumn[] keys = table.PrimaryKey;

                int colIndex;
                Type colType;
                for( int j = 0; j < numberOfColumns; j++ )
                {                    
                    // IndexOf returns -1 for a name the table lacks, including the empty name
                    // given to a field without a name attribute.
                    colIndex = table.Columns.IndexOf(fieldData[j].Name);
                    if (colIndex >= 0)
                    {
                        colType = table.Columns[colIndex].DataType;
                        if (!CompareColumnTypes(fieldData[j].Type, colType))
                        {
                            GFILog.LogEntry(GFILogType.Normal, "Type mismatch for column {0}: type from xml = {1}, type from db = {2}",
                                fieldData[j].Name, fieldData[j].Type.ToString(), colType.ToString());
                            fieldExists = false;
                            break;
                        }
                    }
                    else
                    {
                        GFILog.LogEntry(GFILogType.Normal, "Column {0} does not exist", fieldData[j].Name );
                        fieldExists = false;
                        break;
                    }
                }

                dataReader.Close();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", e.Message);
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }

            return fieldExists;
        }

        /// <summary>
        /// Asks sp_columns for one named column of one table in the current database; a returned
        /// row means the column exists. BuildUpdateTableQuery calls this once per XML field, and a
        /// lookup error reported as false makes the column look missing there.
        /// </summary>
        public bool CheckIfColumnNameExists(string tableName, string columnName)
        {
            bool columnNameExists = false;

            SqlDataReader dataReader = null;
			
			try
            {
                string queryString = string.Format("EXEC sp_columns @table_name = '{0}', @column_name='{1}'", tableName, columnName );

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                dataReader = cmd.ExecuteReader();

                columnNameExists = dataReader.Read();
                if (!columnNameExists)
                {
                    GFILog.LogEntry(GFILogType.Verbose, "Column {0} not exist", columnName);
                }

                dataReader.Close();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", e.Message);
                if (dataReader != null && !dataReader.IsClosed)
                    dataReader.Close();
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }

            return columnNameExists;
        }

        /// <summary>
        /// Copies a reader into a DataTable: columns take the reader's names and CLR field types,
        /// then each row not yet read is added as an object array. It starts from the reader's
        /// current position, so rows already consumed by Read are left out, and it leaves the
        /// reader open for the caller to close. Any error is logged and null is returned, so a
        /// caller that uses the table's Rows or Columns next will throw inside its own try block.
        /// </summary>
        private System.Data.DataTable ConstructData( SqlDataReader reader )
        {
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }

                while (reader.Read())
                {
                    object[] val = new object[reader.FieldCount];
                    reader.GetValues(val);
                    dt.Rows.Add(val);
                }

                return dt;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps the XML type code to the CLR type the reader reports and compares the two Type
        /// objects: 3 becomes int, 7 DateTime and 202 string. Any other code, including -1 for a
        /// missing attribute, maps to null and never matches. So a column whose reader type is none
        /// of these three fails the structure check whatever the XML says.
        /// </summary>
        private bool CompareColumnTypes(int typeFromXml, Type typeFromDb)
        {
            try
            {
                Type typeFromXmlConverted;
                switch (typeFromXml)
                {
                    case 3:
                        typeFromXmlConverted = typeof(int);
                        break;
                    case 7:
                        typeFromXmlConverted = typeof(DateTime);
                        break;
                    case 202:
                        typeFromXmlConverted = typeof(string);
                        break;
                    default:
                        typeFromXmlConverted = null;
                        break;
                }

                if (typeFromXmlConverted == typeFromDb)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception: {0}", e.Message);

                return false;
            }
        }
                
        /// <summary>
        /// Creates databaseName with its data and log files in the folders of the current
        /// database's own files, read from sysfiles by GetDbDataAndLogFilePaths. The logical names
        /// are the database name plus _dat and _log. Example: current data file
        /// C:\Sql\Data\master.mdf and name EsecBkp give C:\Sql\Data\EsecBkp_&lt;guid&gt;.mdf, where
        /// &lt;guid&gt; is the string from GenerateGUID with dashes turned into underscores, so
        /// each creation gets new file names. Failing to read the paths or to run the statement
        /// returns false.
        /// </summary>
        public bool CreateDatabase( string databaseName )
        {
            bool ret = true;

            try
            {
                string queryString;

                string dbFilePath, dbFileName, logFilePath, logFileName;
				
				if (!GetDbDataAndLogFilePaths(databaseName, out dbFilePath, out dbFileName, out logFilePath, out logFileName))
					return false;
					
                GFILog.LogInfo("New SQL file paths: data name='{0}', data path= '{1}', log name='{2}', log path ='{3}'.", 
                    dbFileName, dbFilePath, logFileName, logFilePath );
					
                queryString = string.Format(
                    SQL_QUERY_CREATE_DATABASE_WITH_FILES_SPECIFIED,
                    QuoteSQLIdentifier(databaseName), EscapeSQLString(databaseName + "_dat"), EscapeSQLString(dbFilePath),
                    EscapeSQLString(databaseName + "_log"), EscapeSQLString(logFilePath) );

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;
				
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error when creating database : {0}", e.Message);
                ret = false;
            }
            
            return ret;
        }

        /// <summary>
        /// Builds a fresh schema from the XML in three passes. First come all tables with their
        /// indexes and seed rows, then all foreign keys, then each tables/Procedure element's sql
        /// attribute run as given. Foreign keys wait for the second pass so a key may reference a
        /// table defined later in the file. The first failing table skips the later passes. An
        /// exception from a constraint or procedure statement returns false and leaves everything
        /// already created in place. Tables go into m_connection's current database.
        /// </summary>
        public bool CreateDatabaseStructure(string databaseName, string dbStructXml)
        {            
            bool ret = true;

            try
            {
                string queryString;

                XmlDocument doc = new XmlDocument();
                doc.Load(System.IO.Path.Combine(Config.DataFolder, dbStructXml));

                XmlNodeList tablesNodeList = doc.SelectNodes("tables/table");
                string tableName = "";

                foreach (XmlNode table in tablesNodeList)                
                {
                    ret = CreateTable(table);
                    if (!ret)
                    {
                        break;
                    }
                }

                if (ret)
                {
                    queryString = "";
                    GFILog.LogEntry(GFILogType.Verbose, "Creating constraints...");
                    foreach (XmlNode table in tablesNodeList)
                    {

                        tableName = table.Attributes["name"].Value;
                        
                        XmlNodeList foreignKeyNodes = table.SelectNodes("foreignKeys/key");

                        foreach (XmlNode foreignKey in foreignKeyNodes)
                        {
                            // CreateConstraint returns an empty string when the key element lacks
                            // an attribute or has a non-numeric cascade flag, so such keys are
                            // skipped here instead of aborting the pass.
                            queryString = CreateConstraint(tableName, foreignKey);

                            if (queryString != "")
                            {
                                SqlCommand cmdCreateConstraint = new SqlCommand(queryString, m_connection);
                                cmdCreateConstraint.CommandTimeout = this.CommandTimeout;

                                cmdCreateConstraint.ExecuteNonQuery();
                            }
                        }
                    }
                    GFILog.LogEntry(GFILogType.Verbose, "Finished creating constraints.");

                    // Procedure elements sit directly under tables, beside the table elements.
                    // Each sql attribute is sent as one command, so it must hold a single batch
                    // without GO separators.
                    XmlNodeList procedureList = doc.SelectNodes("tables/Procedure");
                    // create procedures
                    foreach (XmlNode proc in procedureList)
                    {
                        queryString = proc.Attributes["sql"].Value;

                        SqlCommand cmdCreateProcedure = new SqlCommand(queryString, m_connection);
                        cmdCreateProcedure.CommandTimeout = this.CommandTimeout;

                        cmdCreateProcedure.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unhanded exception when creating database structure: {0}", e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Creates one table from its XML element: CREATE TABLE from BuildCreateTableQuery, then
        /// its unique indexes, then any seed rows. CreateIndexes rethrows its errors, so an index
        /// failure also lands in this catch and returns false after the table itself already
        /// exists.
        /// </summary>
        private bool CreateTable(XmlNode table)
        {
            bool ret = true;

            string tableName = "";

            try
            {
                string queryString;

                tableName = table.Attributes["name"].Value;

                GFILog.LogEntry(GFILogType.Verbose, "Creating table {0} ...", tableName);

                SQLFieldData[] fieldData;
                fieldData = BuildFieldData(table);
                queryString = BuildCreateTableQuery(tableName, fieldData);

                GFILog.LogEntry(GFILogType.Verbose, "Create table query: " + queryString);
                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                cmd.ExecuteNonQuery();

                // Indexes exist before the seed rows go in, so seed rows that repeat a value in a
                // unique column fail at insert time.
                CreateIndexes(tableName, fieldData);
                
                XmlNode dataNode = table.SelectSingleNode("data");
                
                if (dataNode != null)
                {
                    GFILog.LogEntry(GFILogType.Verbose, "Adding data to table...");
                    // Seed rows are spliced in as written: the fields attribute becomes the column
                    // list and each row's inner text becomes the VALUES list, so both must already
                    // be valid SQL with string values quoted. Example: fields "[ID],[NAME]" and
                    // row "1, N'USB'" run INSERT INTO T ([ID],[NAME]) VALUES (1, N'USB'). A
                    // failing row skips the remaining rows and the table is reported as failed.
                    string fieldNames = dataNode.Attributes["fields"].Value;
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("INSERT INTO {0} ({1}) VALUES", tableName, fieldNames);
                    

                    XmlNodeList dataRows = dataNode.SelectNodes("row");

                    foreach (XmlNode dataRow in dataRows)
                    {
                        StringBuilder sb2 = new StringBuilder();
                        sb2.Append(sb.ToString());
                        sb2.AppendFormat(" ({0})", dataRow.InnerText);

                        cmd = new SqlCommand(sb2.ToString(), m_connection);
                        cmd.CommandTimeout = this.CommandTimeout;

                        cmd.ExecuteNonQuery();
                    }
                    GFILog.LogEntry(GFILogType.Verbose, "Finished adding data to table.");
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unhanded exception while creating tables. {0}", e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Turns each fields/field element into an SQLFieldData, in document order. A missing or
        /// empty name gives "", and a missing type or size gives -1. The four flags are set only
        /// when the attribute is exactly "1", so "true" counts as false. A non-numeric type or size
        /// makes int.Parse throw to the caller.
        /// </summary>
        private SQLFieldData[] BuildFieldData(XmlNode table)
        {
            XmlNodeList fieldNodeList = table.SelectNodes("fields/field");

            SQLFieldData[] fieldData = new SQLFieldData[fieldNodeList.Count];
            int i = 0;
            foreach (XmlNode field in fieldNodeList)
            {
                SQLFieldData item = new SQLFieldData();
                if (field.Attributes["name"] != null && field.Attributes["name"].Value != "")
                    item.Name = field.Attributes["name"].Value;                                    
                else
                    item.Name = "";

                if (field.Attributes["type"] != null && field.Attributes["type"].Value != "")
                    item.Type = int.Parse(field.Attributes["type"].Value);
                else
                    item.Type = -1;

                if (field.Attributes["size"] != null && field.Attributes["size"].Value != "")
                    item.Size = int.Parse(field.Attributes["size"].Value);
                else
                    item.Size = -1;

                if (field.Attributes["primaryKey"] != null && field.Attributes["primaryKey"].Value == "1")
                {
                    item.PrimaryKey = true;
                }
                else
                    item.PrimaryKey = false;

                if (field.Attributes["autoIncrement"] != null && field.Attributes["autoIncrement"].Value == "1")
                    item.AutoIncrement = true;
                else
                    item.AutoIncrement = false;

                if (field.Attributes["uniqueKey"] != null && field.Attributes["uniqueKey"].Value == "1")
                    item.UniqueKey = true;
                else
                    item.UniqueKey = false;

                if (field.Attributes["uniqueComposite"] != null && field.Attributes["uniqueComposite"].Value == "1")
                    item.UniqueComposite = true;
                else
                    item.UniqueComposite = false;


                fieldData[i] = item;

                i++;
            }
            return fieldData;
        }

        /// <summary>
        /// Creates the unique indexes a field list asks for. Each UniqueKey field gets its own
        /// index named IDX_&lt;TABLE&gt;_&lt;FIELD&gt; in upper case. All UniqueComposite fields
        /// together get one index named IDX_&lt;TABLE&gt; over their columns in list order.
        /// Example: table Users with uniqueKey Mail and uniqueComposite A and B gives
        /// IDX_USERS_MAIL on ( [Mail] ) and IDX_USERS on ( [A],[B] ). Index names that already
        /// exist are skipped, null entries are allowed, and any error is logged and rethrown.
        /// </summary>
        private void CreateIndexes( string tableName, SQLFieldData[] fieldData )
        {
            SqlCommand cmd;
            string queryString = "";
            StringBuilder sb = new StringBuilder();
            string indexName;

            try
            {
                foreach (SQLFieldData item in fieldData)
                {
                    // UpdateTable passes an array sized for all fields but filled only from the
                    // front, so its unused trailing slots are null.
                    if (item == null)
                        continue;

                    if (item.UniqueKey)
                    {
                        indexName = string.Format("IDX_{0}_{1}", tableName.ToUpper(), item.Name.ToUpper());
                        if (!CheckIfIndexExists(tableName, indexName))
                        {
                            queryString = string.Format(SQL_QUERY_CREATE_INDEX, indexName, tableName, item.Name);
                            GFILog.LogEntry(GFILogType.Verbose, "Create index query= {0}", queryString);

                            cmd = new SqlCommand(queryString, m_connection);
                            cmd.CommandTimeout = this.CommandTimeout;

                            cmd.ExecuteNonQuery();
                            GFILog.LogEntry(GFILogType.Verbose, "Index {0} created!", indexName);
                        }
                        else
                        {
                            GFILog.LogEntry(GFILogType.Verbose, "Index {0} arleady exists!", indexName);
                        }
                    }

                    if (item.UniqueComposite)
                    {
                        // The comma goes before each column except the first, so the list has no
                        // trailing separator.
                        if (sb.ToString() != "")
                            sb.Append(",");

                        sb.AppendFormat("[{0}]", item.Name);
                    }
                }

                if (sb.ToString() != "")
                {
                    indexName = string.Format("IDX_{0}", tableName.ToUpper());

                    if (!CheckIfIndexExists(tableName, indexName))
                    {
                        queryString = string.Format(SQL_QUERY_CREATE_COMPOSED_INDEX, indexName, tableName, sb.ToString());
                        GFILog.LogEntry(GFILogType.Verbose, "Create composite index query= {0}", queryString);

                        cmd = new SqlCommand(queryString, m_connection);
                        cmd.CommandTimeout = this.CommandTimeout;

                        cmd.ExecuteNonQuery();
                        GFILog.LogEntry(GFILogType.Verbose, "Composite index {0} created!", indexName);
                    }
                    else
                    {
                        GFILog.LogEntry(GFILogType.Verbose, "Index {0} arleady exists!", indexName);
                    }

                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unhanded exception when creating database structure: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Looks the index up by table and name in the current database's sysindexes. Only a count
        /// of exactly 1 gives true. A query error is logged and also gives false, so callers go on
        /// to try creating the index.
        /// </summary>
        private bool CheckIfIndexExists( string tableName, string indexName )
        {
            bool ret = false;
            SqlCommand cmd;

            try
            {
                cmd = new SqlCommand(string.Format(SQL_QUERY_CHECK_INDEX, tableName, indexName), m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                ret = 1 == (int)cmd.ExecuteScalar();
            }
            catch( Exception e )
            {
                GFILog.LogEntry( GFILogType.Error, "Unexpected exception: {0}", e.Message );
            }

            if( !ret )
                GFILog.LogEntry( GFILogType.Normal, "Index {0} does not exists", indexName );

            return ret;
        }

        /// <summary>
        /// Writes a CREATE TABLE statement with each field bracketed and typed. Code 202 with a
        /// size becomes nvarchar (size) and 202 without one becomes plain nvarchar; 3 becomes int
        /// and 7 datetime; any other code leaves the type empty. primary key and identity(1,1)
        /// follow when flagged. Example: ID (3, primary key, auto increment) and NAME (202, size
        /// 50) in table T give "create table T ([ID] int primary key identity(1,1) ,[NAME] nvarchar
        /// (50) )". The table name is written as given, without brackets.
        /// </summary>
        private string BuildCreateTableQuery(string tableName, SQLFieldData[] fieldData)
        {
            StringBuilder str = new StringBuilder();
            
            str.Append("create table ");
            str.Append(tableName);
            str.Append(" (");

            int pointer = 0;

            foreach (SQLFieldData item in fieldData)
            {
                str.Append("[");
                str.Append(item.Name);
                str.Append("]");

                str.Append(" ");

                if( item.Type == 202 && item.Size >= 0 )
                    str.Append(string.Format( "{0} ({1}) ", "nvarchar", item.Size.ToString() ) );
                else
                {
                    string typeString = "";

                    if (item.Type == 202)
                        typeString = "nvarchar";
                    else if (item.Type == 3)
                        typeString = "int";
                    else if (item.Type == 7)
                        typeString = "datetime";

                    str.Append(typeString);

                    str.Append(" ");
                }

                if (item.PrimaryKey )
                {
                    str.Append("primary key");
                    str.Append(" ");
                }

                if (item.AutoIncrement)
                {
                    str.Append("identity(1,1)");
                    str.Append(" ");
                }

                // pointer counts the fields already written; only the last one, at Length - 1,
                // gets no comma.
                if (pointer < fieldData.Length - 1)
                {
                    str.Append(",");
                }

                pointer++;
            }


            str.Append(")");

            return str.ToString();
        }

        /// <summary>
        /// Builds a clustered primary key constraint named PK_&lt;table&gt; over each field flagged
        /// PrimaryKey, in list order. isFirst turns true after the first column is written and from
        /// then on puts a comma before each later column. Example: A and B flagged in table T give
        /// ALTER TABLE [T] ADD CONSTRAINT [PK_T] PRIMARY KEY CLUSTERED ( [A] ASC, [B] ASC).
        /// </summary>
        private string BuildCompositeKeysQuery(string tableName, SQLFieldData[] fieldData)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] PRIMARY KEY CLUSTERED ( ", tableName, "PK_" + tableName);
                bool isFirst = false;
                foreach (SQLFieldData item in fieldData)
                {
                    if (item.PrimaryKey)
                    {
                        if (isFirst)
                            sb.Append(", ");
                        sb.AppendFormat("[{0}] ASC", item.Name);

                        isFirst = true;
                    }
                }

                sb.Append(")");

                return sb.ToString();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception:{0}", e.Message);
                return "";
            }
        }

        /// <summary>
        /// Builds one ALTER TABLE ... ADD statement listing only the XML fields that
        /// CheckIfColumnNameExists does not find, typed by the same rules as BuildCreateTableQuery.
        /// runQuery says whether any column was listed; when it is false, UpdateTable does not run
        /// the text. Example: missing X (3) and Y (202, size 20) in T give "ALTER TABLE T ADD [X]
        /// int ,[Y] nvarchar (20)".
        /// </summary>
        private string BuildUpdateTableQuery(string tableName, SQLFieldData[] fieldData, out bool runQuery )
        {
            StringBuilder str = new StringBuilder();

            str.Append("ALTER TABLE ");
            str.Append(tableName + " ADD ");
            runQuery = false;
            foreach (SQLFieldData item in fieldData)
            {
                if (!CheckIfColumnNameExists(tableName, item.Name))
                {
                    runQuery = true;
                    str.Append("[");
                    str.Append(item.Name);
                    str.Append("]");

                    str.Append(" ");

                    if (item.Type == 202 && item.Size >= 0)
                        str.Append(string.Format("{0} ({1}) ", "nvarchar", item.Size.ToString()));
                    else
                    {
                        string typeString = "";

                        if (item.Type == 202)
                            typeString = "nvarchar";
                        else if (item.Type == 3)
                            typeString = "int";
                        else if (item.Type == 7)
                            typeString = "datetime";

                        str.Append(typeString);

                        str.Append(" ");
                    }

                    if (item.PrimaryKey)
                    {
                        str.Append("primary key");
                        str.Append(" ");
                    }

                    if (item.AutoIncrement)
                    {
                        str.Append("identity(1,1)");
                        str.Append(" ");
                    }


                    str.Append(",");
                }
            }

            // Each listed column ends with a comma, and removing the final character drops the
            // last one.
            str.Remove(str.Length - 1, 1);
           
            return str.ToString();
        }

        /// <summary>
        /// Builds an ALTER TABLE statement adding foreign key name from tableName.columnName to
        /// relatedTable.relatedColumn. ON DELETE CASCADE or ON UPDATE CASCADE is added only when
        /// the matching flag is 1. Every attribute must be present and both flags numeric;
        /// otherwise the exception is logged and an empty string returned. Example: key FK_A on
        /// DEVICE_CLASSES.ESEC_CATEGORY_ID to ESEC_CATEGORIES.ID with deleteCascade 1 gives ALTER
        /// TABLE [DEVICE_CLASSES] ADD CONSTRAINT [FK_A] FOREIGN KEY ([ESEC_CATEGORY_ID]) REFERENCES
        /// [ESEC_CATEGORIES] ([ID]) ON DELETE CASCADE.
        /// </summary>
        private string CreateConstraint(string tableName, XmlNode foreignKeyNode)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                string keyName = foreignKeyNode.Attributes["name"].Value;
                string columnName = foreignKeyNode.Attributes["columnName"].Value;
                string relatedTableName = foreignKeyNode.Attributes["relatedTable"].Value;
                string relatedColumnName = foreignKeyNode.Attributes["relatedColumn"].Value;
                int deleteCascade = int.Parse(foreignKeyNode.Attributes["deleteCascade"].Value);
                int updateCascade = int.Parse(foreignKeyNode.Attributes["updateCascade"].Value);

                sb.AppendFormat("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] FOREIGN KEY ([{2}]) ",
                                tableName, keyName, columnName);
                sb.AppendFormat("REFERENCES [{0}] ([{1}]) ",
                                relatedTableName, relatedColumnName);

                if (deleteCascade == 1)
                    sb.Append("ON DELETE CASCADE ");
                if (updateCascade == 1)
                    sb.Append("ON UPDATE CASCADE ");

                return sb.ToString();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception:{0}", e.Message);
                return "";
            }
        }
                
        /// <summary>
        /// Drops the named database on m_connection. The server refuses while the database is in
        /// use, including by this connection if it is still the current database, and any such
        /// error is returned as false.
        /// </summary>
        public bool DeleteDatabase( string databaseName )
        {
            bool ret = true;            

            try
            {
                SqlCommand cmd;        
                string queryString = string.Format("DROP DATABASE {0}", QuoteSQLIdentifier(databaseName));
                cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception:{0}", e.Message);

                ret = false;
            }

            return ret;
        }
        
        /// <summary>
        /// Purges rows whose MESSAGE_TIMESTAMP is at or before a cutoff. The cutoff is the argument
        /// minus 2.0, formatted with cultinf and cast to DATETIME by the server: 40000.25 becomes
        /// CAST(39998.250000000000 AS DATETIME). AGENT_LOGS is always purged, but STATUS only when
        /// sqlFilterQuery is null or empty, and the filter text is not added to either statement.
        /// The two deletes run without a transaction, so a failure in the second leaves the first
        /// in effect.
        /// </summary>
        public bool DeleteEvents( double oleDateTime, string sqlFilterQuery )
        {
            bool ret = true;            

            try
            {                
                SqlCommand cmd;
                string queryString;
                double timeInterval;
                string timeIntervalAsString;

                timeInterval = oleDateTime - 2.0;
                timeIntervalAsString = timeInterval.ToString( "N", cultinf );
                queryString = string.Format("DELETE FROM [AGENT_LOGS] WHERE [AGENT_LOGS].[MESSAGE_TIMESTAMP] <= CAST({0} AS DATETIME)", 
                    timeIntervalAsString);

                cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                GFILog.LogInfo("Deleting agent log events from database, executing query: {0}.", queryString);
                cmd.ExecuteNonQuery();

                if (sqlFilterQuery == null || sqlFilterQuery == "")
                {
                    queryString = string.Format("DELETE FROM [STATUS] WHERE [STATUS].[MESSAGE_TIMESTAMP] <= CAST({0} AS DATETIME)",
                        timeIntervalAsString);

                    GFILog.LogInfo("Deleting status events from database, executing query: {0}.", queryString);
                    cmd = new SqlCommand(queryString, m_connection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    cmd.ExecuteNonQuery();
                }            
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception:{0}", e.Message);

                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Moves old events from the database on m_connection into the same-named database plus
        /// "Bkp" on the same server, which must already exist with matching tables. Each side works
        /// inside its own transaction. AGENT_LOGS rows at or before the cutoff are bulk copied and
        /// then deleted. The lookup tables are copied with their IDs, and STATUS is moved only when
        /// there is no filter. Any exception rolls both transactions back and returns false.
        /// </summary>
        public bool BackupEvents(MaintenanceDPBase sourceDbSettings, double oleDateTime, string sqlFilterCondition)
        {
            bool ret = true;
            string queryString;
            SqlCommand cmd;
            SqlTransaction transactionDestinationDb = null;
            SqlTransaction transactionSourceDb = null;
            SqlConnection destinationConnection = null;
            SqlDataReader dataReader = null;
            
            try
            {
                // The destination settings copy every field from the source except the database
                // name, so the same server, authentication and login are used.
                MaintenanceDPBase destinationSettings = new MaintenanceDPBase();
                destinationSettings.AuthenticationType = sourceDbSettings.AuthenticationType;
                destinationSettings.DatabaseName = sourceDbSettings.DatabaseName + "Bkp";
                destinationSettings.MaintenanceIntervalUnits = sourceDbSettings.MaintenanceIntervalUnits;
                destinationSettings.MaintenanceIntervalValue = sourceDbSettings.MaintenanceIntervalValue;
                destinationSettings.MaintenanceType = sourceDbSettings.MaintenanceType;
                destinationSettings.Password = sourceDbSettings.Password;
                destinationSettings.ServerName = sourceDbSettings.ServerName;
                destinationSettings.UserName = sourceDbSettings.UserName;

                // Initial Catalog is requested here so the destination connection works directly
                // in the backup database.
                destinationConnection = new SqlConnection(this.CreateConnectionString(destinationSettings, true));
                destinationConnection.Open();

                double timeInterval = oleDateTime - 2.0;
                // One cutoff string serves every select and delete below, so copying and deleting
                // use the same boundary.
                string timeIntervalAsString = timeInterval.ToString( "N", cultinf );

                // While a local transaction is open on a connection, each command on it must carry
                // that transaction. That is why every later command names transactionSourceDb or
                // transactionDestinationDb.
                transactionSourceDb = m_connection.BeginTransaction("ESECSourceTransaction");

                queryString = string.Format("SELECT * FROM [AGENT_LOGS] WHERE [AGENT_LOGS].[MESSAGE_TIMESTAMP] <= CAST({0} AS DATETIME)", 
                    timeIntervalAsString);
                // The filter is appended after AND as given, so it must be a complete condition
                // over AGENT_LOGS columns, for example [MESSAGE_TYPE] = 5.
                if (!string.IsNullOrEmpty(sqlFilterCondition))
                    queryString = queryString + " AND " + sqlFilterCondition;

                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;

                dataReader = cmd.ExecuteReader();
                transactionDestinationDb = destinationConnection.BeginTransaction("ESECTransaction");

                // Without explicit mappings, SqlBulkCopy matches columns by ordinal, so the backup
                // AGENT_LOGS needs the same column order as the source. With
                // SqlBulkCopyOptions.Default it does not check constraints and does not keep
                // source identity values, so a destination identity column assigns its own values.
                using (SqlBulkCopy sbc = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.Default, transactionDestinationDb))
                {
                    sbc.DestinationTableName = "AGENT_LOGS";
                    sbc.WriteToServer(dataReader);
                }
                dataReader.Close();

                // The delete uses the same WHERE text as the select and runs in the same source
                // transaction that read the rows.
                queryString = string.Format("DELETE FROM [AGENT_LOGS] WHERE [AGENT_LOGS].[MESSAGE_TIMESTAMP] <= CAST({0} AS DATETIME)", 
                    timeIntervalAsString);
                if (!string.IsNullOrEmpty(sqlFilterCondition))
                    queryString = queryString + " AND " + sqlFilterCondition;
                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();
                
                // DEVICE_CLASSES is copied in full on every run. IDENTITY_INSERT lets the source
                // IDs be written explicitly, so the DEVICE_CLASS values in copied AGENT_LOGS rows
                // point at the same classes. An insert that fails, for example on a row the backup
                // already has, is only printed to debug output, and the loop goes on.
                queryString = "SELECT * FROM [DEVICE_CLASSES]";
                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;
                dataReader = cmd.ExecuteReader();
                System.Data.DataTable dt = ConstructData(dataReader);
                dataReader.Close();
                int count = dt.Rows.Count;
                queryString = "SET IDENTITY_INSERT [DEVICE_CLASSES] ON";
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();

                for (int i = 0; i < count; i++)
                {
                    queryString = string.Format("INSERT INTO [DEVICE_CLASSES] ([ID], [CLASS_NAME], [DESCRIPTION], [ESEC_CATEGORY_ID]) VALUES ({0}, N'{1}', N'{2}', {3})",
                        dt.Rows[i]["ID"], EscapeSQLString(dt.Rows[i]["CLASS_NAME"].ToString()), EscapeSQLString(dt.Rows[i]["DESCRIPTION"].ToString()), dt.Rows[i]["ESEC_CATEGORY_ID"]);
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        Debug.Print(sqlEx.Message);
                    }
                }
                queryString = "SET IDENTITY_INSERT [DEVICE_CLASSES] OFF";
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();

                // ESEC_CATEGORIES is copied only when the two tables' row counts differ. With
                // equal counts the backup's rows are taken as they are, with no row-by-row
                // comparison.
                queryString = "SELECT COUNT(*) FROM [ESEC_CATEGORIES]";
                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;
                int sourceCount = (int)cmd.ExecuteScalar();
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                int destCount = (int)cmd.ExecuteScalar();
                if (sourceCount != destCount)
                {
                    queryString = "SELECT * FROM [ESEC_CATEGORIES]";
                    cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    dataReader = cmd.ExecuteReader();
                    dt = ConstructData(dataReader);
                    dataReader.Close();
                    count = dt.Rows.Count;
                    queryString = "SET IDENTITY_INSERT [ESEC_CATEGORIES] ON";
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    cmd.ExecuteNonQuery();
                    for (int i = 0; i < count; i++)
                    {
                        queryString = string.Format("INSERT INTO [ESEC_CATEGORIES] ([ID], [CATEGORY_NAME]) VALUES ({0}, N'{1}')",
                            dt.Rows[i]["ID"], EscapeSQLString(dt.Rows[i]["CATEGORY_NAME"].ToString()));
                        cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                        cmd.CommandTimeout = this.CommandTimeout;
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException sqlEx)
                        {
                            Debug.Print(sqlEx.Message);
                        }
                    }
                    queryString = "SET IDENTITY_INSERT [ESEC_CATEGORIES] OFF";
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    cmd.ExecuteNonQuery();
                }

                // ESEC_CONN_PORTS follows the same count-compare rule as ESEC_CATEGORIES.
                queryString = "SELECT COUNT(*) FROM [ESEC_CONN_PORTS]";
                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;
                sourceCount = (int)cmd.ExecuteScalar();
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                destCount = (int)cmd.ExecuteScalar();
                if (sourceCount != destCount)
                {
                    queryString = "SELECT * FROM [ESEC_CONN_PORTS]";
                    cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    dataReader = cmd.ExecuteReader();
                    dt = ConstructData(dataReader);
                    dataReader.Close();
                    count = dt.Rows.Count;
                    queryString = "SET IDENTITY_INSERT [ESEC_CONN_PORTS] ON";
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    cmd.ExecuteNonQuery();
                    for (int i = 0; i < count; i++)
                    {
                        queryString = string.Format("INSERT INTO [ESEC_CONN_PORTS] ([ID], [PORT_NAME]) VALUES ({0}, N'{1}')",
                            dt.Rows[i]["ID"], EscapeSQLString(dt.Rows[i]["PORT_NAME"].ToString()));
                        cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                        cmd.CommandTimeout = this.CommandTimeout;
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException sqlEx)
                        {
                            Debug.Print(sqlEx.Message);
                        }
                    }
                    queryString = "SET IDENTITY_INSERT [ESEC_CONN_PORTS] OFF";
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    cmd.ExecuteNonQuery();
                }

                // VENDORS and then PRODUCTS are copied in full on every run. Vendors go first, so
                // each product's VENDOR_ID is already present in the backup when the product row
                // is inserted.
                queryString = "SELECT * FROM [VENDORS]";
                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;
                dataReader = cmd.ExecuteReader();
                dt = ConstructData(dataReader);
                dataReader.Close();
                count = dt.Rows.Count;
                queryString = "SET IDENTITY_INSERT [VENDORS] ON";
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();
                for (int i = 0; i < count; i++)
                {
                    queryString = string.Format("INSERT INTO [VENDORS] ([ID], [NAME]) VALUES ({0}, N'{1}')",
                        dt.Rows[i]["ID"], EscapeSQLString(dt.Rows[i]["NAME"].ToString()));
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        Debug.Print(sqlEx.Message);
                    }
                }
                queryString = "SET IDENTITY_INSERT [VENDORS] OFF";
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();

                queryString = "SELECT * FROM [PRODUCTS]";
                cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                cmd.CommandTimeout = this.CommandTimeout;
                dataReader = cmd.ExecuteReader();
                dt = ConstructData(dataReader);
                dataReader.Close();
                count = dt.Rows.Count;
                queryString = "SET IDENTITY_INSERT [PRODUCTS] ON";
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();
                for (int i = 0; i < count; i++)
                {
                    queryString = string.Format("INSERT INTO [PRODUCTS] ([ID], [VENDOR_ID], [PRODUCT_ID], [NAME]) VALUES ({0}, {1}, N'{2}', N'{3}')",
                        dt.Rows[i]["ID"], dt.Rows[i]["VENDOR_ID"], EscapeSQLString(dt.Rows[i]["PRODUCT_ID"].ToString()), EscapeSQLString(dt.Rows[i]["NAME"].ToString()));
                    cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        Debug.Print(sqlEx.Message);
                    }
                }
                queryString = "SET IDENTITY_INSERT [PRODUCTS] OFF";
                cmd = new SqlCommand(queryString, destinationConnection, transactionDestinationDb);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();

                // STATUS rows are moved only when there is no filter, matching DeleteEvents, which
                // also leaves STATUS alone when a filter is given.
                if (sqlFilterCondition == null || sqlFilterCondition == "")
                {
                    queryString = string.Format("SELECT * FROM [STATUS] WHERE [STATUS].[MESSAGE_TIMESTAMP] <= CAST({0} AS DATETIME)",
                        timeIntervalAsString);
                    cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                    cmd.CommandTimeout = this.CommandTimeout;

                    dataReader = cmd.ExecuteReader();

                    using (SqlBulkCopy sbc = new SqlBulkCopy(destinationConnection, SqlBulkCopyOptions.Default, transactionDestinationDb))
                    {
                        sbc.DestinationTableName = "STATUS";
                        sbc.WriteToServer(dataReader);
                    }
                    dataReader.Close();

                    queryString = string.Format("DELETE FROM [STATUS] WHERE [STATUS].[MESSAGE_TIMESTAMP] <= CAST({0} AS DATETIME)",
                        timeIntervalAsString);
                    cmd = new SqlCommand(queryString, m_connection, transactionSourceDb);
                    cmd.CommandTimeout = this.CommandTimeout;
                    cmd.ExecuteNonQuery();
                }                

                // The backup commits first. If the source commit then fails, the moved rows exist
                // in both databases rather than in neither.
                transactionDestinationDb.Commit();
                transactionSourceDb.Commit();                
                
                dataReader.Close();
                if (destinationConnection != null && destinationConnection.State == System.Data.ConnectionState.Open)
                    destinationConnection.Close();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception:{0}", e.Message);

                ret = false;
                if (dataReader != null && !dataReader.IsClosed)
                    dataReader.Close();

                try
                {
                    if (transactionDestinationDb != null)
                        transactionDestinationDb.Rollback();
                }
                catch (Exception exDest)
                {
                    GFILog.LogEntry(GFILogType.Error, "Unable to roll back destination database transaction:{0}", exDest.Message);
                }

                try
                {
                    if (transactionSourceDb != null)
                        transactionSourceDb.Rollback();
                }
                catch (Exception exSource)
                {
                    GFILog.LogEntry(GFILogType.Error, "Unable to roll back source database transaction:{0}", exSource.Message);
                }
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
                if (destinationConnection != null && destinationConnection.State == System.Data.ConnectionState.Open)
                    destinationConnection.Close();
            }
            return ret;
        }

        /// <summary>
        /// Brings an existing schema up to the XML description. Each table is updated in place when
        /// it exists and created, with indexes and seed rows, when it does not; the first failure
        /// stops the loop. Missing foreign keys are then added, looked up by name in sysobjects,
        /// and a failed add is logged at verbose level and ignored. Procedure elements are not run
        /// here, unlike in CreateDatabaseStructure.
        /// </summary>
        public bool UpdateDatabaseStructure(string databaseName, string dbStructXml)
        {
            bool ret = true;

            try
            {
                string queryString;

                XmlDocument doc = new XmlDocument();
                doc.Load(System.IO.Path.Combine(Config.DataFolder, dbStructXml));

                XmlNodeList tablesNodeList = doc.SelectNodes("tables/table");
                string tableName = "";

                foreach (XmlNode table in tablesNodeList)
                {
                    tableName = table.Attributes["name"].Value;

                    GFILog.LogEntry(GFILogType.Verbose, "Checking table {0} ...", tableName);

                    if (CheckIfTableExists(tableName))
                    {
                        GFILog.LogEntry(GFILogType.Verbose, "Table {0} exists.", tableName);
                        ret = UpdateTable(table);
                        if (!ret)
                            break;
                    }
                    else
                    {
                        ///in case table does not exist, create it with data add indexes                        
                        GFILog.LogEntry(GFILogType.Verbose, "Table {0} does not exist.", tableName);
                        ret = CreateTable(table);
                        if (!ret)
                            break;                        
                    }
                }

                if (ret)
                {
                    queryString = "";
                    GFILog.LogEntry(GFILogType.Verbose, "Creating constraints...");
                    foreach (XmlNode table in tablesNodeList)
                    {

                        tableName = table.Attributes["name"].Value;

                        XmlNodeList foreignKeyNodes = table.SelectNodes("foreignKeys/key");

                        foreach (XmlNode foreignKey in foreignKeyNodes)
                        {
                            // Existence is judged by key name alone. A matching key under another
                            // name is therefore attempted again, and its failure is absorbed by
                            // the catch below.
                            SqlCommand cmd = new SqlCommand(
                                string.Format(SQL_QUERY_CHECK_FOREIGN_KEY, foreignKey.Attributes["name"].Value), m_connection);
                            cmd.CommandTimeout = this.CommandTimeout;
                            GFILog.LogInfo("Verifying foreign key: {0}", cmd.CommandText);
                            int result = (int)cmd.ExecuteScalar();

                            if (result == 0)
                            {
                                queryString = CreateConstraint(tableName, foreignKey);

                                if (queryString != "")
                                {
                                    cmd = new SqlCommand(queryString, m_connection);
                                    cmd.CommandTimeout = this.CommandTimeout;

                                    try
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception e)
                                    {
                                        GFILog.LogEntry(GFILogType.Verbose, "Creating constraint failed, probably because constraint already exists:" + e.Message);
                                    }
                                }
                            }
                        }
                    }
                    GFILog.LogEntry(GFILogType.Verbose, "Finished creating constraints.");
                }
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Unexpected exception:{0}", e.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Updates one existing table: it adds missing columns, creates missing unique indexes and
        /// inserts seed rows not yet present. Columns are never dropped or retyped. It returns
        /// false only when an unexpected error escapes, and failed seed inserts are logged and
        /// skipped.
        /// </summary>
        private bool UpdateTable(XmlNode table)
        {
            string queryString = "";
            SqlCommand cmd;
            bool runQuery = false;
            string tableName;
            SQLFieldData[] fieldData;
            SQLFieldData[] checkIndexesESECSQLFields;
            int j, counter;
            bool someIndexNotExists;

            try
            {
                queryString = "";
                runQuery = false;

                tableName = table.Attributes["name"].Value;

                fieldData = BuildFieldData(table);

                queryString = BuildUpdateTableQuery(tableName, fieldData, out runQuery);

                if (runQuery)
                {
                    GFILog.LogEntry(GFILogType.Verbose, "Running update table query: {0}", queryString);
                    cmd = new SqlCommand(queryString, m_connection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    cmd.ExecuteNonQuery();
                }

                // Collects the fields CreateIndexes must consider: unique-key fields whose own
                // index is missing, plus each composite field, since CreateIndexes checks the
                // composite index's existence itself. The continue keeps a field that is both
                // unique-key and composite from being added twice. CreateIndexes still reads both
                // flags from that single entry.
                checkIndexesESECSQLFields = new SQLFieldData[fieldData.Length];
                counter = 0;
                someIndexNotExists = false;
                foreach (SQLFieldData sqlFields in fieldData)
                {
                    if (sqlFields.UniqueKey)
                    {
                        string indexName = string.Format("IDX_{0}_{1}", tableName.ToUpper(), sqlFields.Name.ToUpper());
                        if (!CheckIfIndexExists(tableName, indexName))
                        {
                            checkIndexesESECSQLFields[counter] = sqlFields;
                            counter++;
                            someIndexNotExists = true;
                            continue;
                        }
                    }
                    if (sqlFields.UniqueComposite)
                    {
                        checkIndexesESECSQLFields[counter] = sqlFields;
                        counter++;
                        someIndexNotExists = true;
                    }
                }

                if (someIndexNotExists)
                    CreateIndexes(tableName, checkIndexesESECSQLFields);

                XmlNode dataNode = table.SelectSingleNode("data");
                
                if (dataNode != null)
                {
                    GFILog.LogEntry(GFILogType.Verbose, "Adding data to table...");
                    string fieldNames = dataNode.Attributes["fields"].Value;
                    string[] fs;
                    string[] vs;
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("INSERT INTO {0} ({1}) VALUES", tableName, fieldNames);
                    XmlNodeList dataRows = dataNode.SelectNodes("row");

                    // A row is inserted only when no existing row has all its listed values. The
                    // fields attribute and the row text are split on commas and paired by position
                    // into a SELECT COUNT(*). Example: fields ID,NAME and row 1,N'USB' check
                    // SELECT COUNT(*) FROM [T] WHERE [ID]=1 AND [NAME]=N'USB'. Names are bracketed
                    // here, so a name already in brackets or preceded by a space would not match
                    // its column.
                    foreach (XmlNode dataRow in dataRows)
                    {
                        int rowCount = 0;

                        fs = fieldNames.Split(',');
                        vs = dataRow.InnerText.Split(',');
                        // A value that itself contains a comma makes the two counts differ. The
                        // mismatch is logged, rowCount stays 0, and the insert is still attempted.
                        if (fs.Length != vs.Length)
                        {
                            GFILog.LogEntry(GFILogType.Normal,
                                "Incorrect column and value numbers: columncount={0} valuescount={1}", fs.Length, vs.Length);
                        }
                        else
                        {
                            StringBuilder sb1 = new StringBuilder();
                            sb1.AppendFormat("SELECT COUNT(*) FROM [{0}] WHERE ", tableName );

                            for (j = 0; j < fs.Length; j++)
                            {
                                if (j > 0)
                                    sb1.Append("AND ");
                                sb1.AppendFormat("[{0}]={1} ", fs[j], vs[j]);
                            }

                            cmd = new SqlCommand(sb1.ToString(), m_connection);
                            cmd.CommandTimeout = this.CommandTimeout;
                            rowCount = (int)cmd.ExecuteScalar();
                        }

                        if (rowCount == 0)
                        {
                            StringBuilder sb2 = new StringBuilder();
                            sb2.Append(sb.ToString());
                            sb2.AppendFormat(" ({0})", dataRow.InnerText);

                            cmd = new SqlCommand(sb2.ToString(), m_connection);
                            cmd.CommandTimeout = this.CommandTimeout;

                            // An insert error, such as a duplicate key where an existing row
                            // shares the key but differs in another listed value, is logged and
                            // skipped so the remaining rows still run.
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                GFILog.LogEntry(GFILogType.Verbose, "The insert query could not be executed, possible because data already exists: " + e.Message);
                            }
                        }
                    }
                    GFILog.LogEntry(GFILogType.Verbose, "Finished adding data to table.");
                }

                return true;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error updating table: {0}.", e.Message);
                return false;
            }
        }

        

        /// <summary>
        /// Writes one agent log entry through defaultConnection, resolving names to IDs through the
        /// caches first. Unknown device classes, vendors and products are inserted and their cache
        /// reloaded. An unknown port fails the entry. An unknown category is logged, and -1 becomes
        /// the category of a newly inserted device class. Any failure returns false after logging
        /// each inner exception in turn.
        /// </summary>
        public bool InsertAgentLogs(AgentLogsEntry dataProtocol) // refill
        {
            string productProductId, productVendorName;
            int deviceClassId, esecCategoryId, connectionPortId, productId;
            double dateTimeOADate;
            StringBuilder sb;

            try
            {
                GFILog.LogInfo("Insert agent log, message type = {0}", dataProtocol.MessageType);

                // The same 2.0 shift and cultinf formatting that DeleteEvents and BackupEvents
                // apply to their cutoffs.
                dateTimeOADate = dataProtocol.MessageTimeStamp - 2.0;

                // Loads every cache on first use or after an insert marked them stale; otherwise
                // the lookups below could miss names that are already in the tables.
                if (needRefillFromDb)
                {
                    // refill device classes and esec categories
                    if (!RefillDataFromDb(DbRefillOptions.All))
                    {
                        GFILog.LogError("InsertAgentLogs failed, unable to refresh data from database!");
                        return false;
                    }
                }

                sb = new StringBuilder();

                // Message types from STEP_LOGGING up carry device data; CLIENT_REGISTER and
                // CLIENT_HEARTBEAT among them skip the device path, requested access, application
                // and process ID.
                if (dataProtocol.MessageType >= (int)MessageTypes.STEP_LOGGING)
                {
					string[] filePathParts = null;
					
					if (dataProtocol.MessageType != (int)MessageTypes.CLIENT_REGISTER && 
						dataProtocol.MessageType != (int)MessageTypes.CLIENT_HEARTBEAT ) 
					{
						
						sb.Append("INSERT INTO [AGENT_LOGS] ([MESSAGE_TIMESTAMP], [MESSAGE_TYPE], [COMPUTER_NAME], [USERNAME], [DEVICE_PATH], ");

						// DevicePath may carry a second part after '|'. Exactly two parts fill
						// DEVICE_PATH and REAL_FILE_TYPE; any other count, including three parts,
						// stores the whole string in DEVICE_PATH. Example: "E:\doc.txt|X" stores
						// E:\doc.txt and X.
						filePathParts = dataProtocol.DevicePath.Split('|');

						if (filePathParts.Length == 2)
						{
							sb.Append("[REAL_FILE_TYPE], ");
						}
						
						sb.Append("[REQUESTED_ACCESS], [APPLICATION_NAME], [PROCESS_ID], [DEVICE_CLASS], [DEVICE_DESCR], [CONN_PORT], [PRODUCT_ID] )");
					}
					else
					{
						sb.Append("INSERT INTO [AGENT_LOGS] ([MESSAGE_TIMESTAMP], [MESSAGE_TYPE], [COMPUTER_NAME], [USERNAME], ");
						sb.Append("[DEVICE_CLASS], [DEVICE_DESCR], [CONN_PORT], [PRODUCT_ID] )");
					}
                    sb.Append(" VALUES (");
                    // the culture-specific format makes sure SQL Server accepts the number
                    sb.AppendFormat("CAST({0} AS DateTime), ", dateTimeOADate.ToString( "N", cultinf ) );
                    sb.AppendFormat("{0}, N'{1}', N'{2}', ", dataProtocol.MessageType.ToString(), EscapeSQLString(dataProtocol.ComputerName), EscapeSQLString(dataProtocol.UserName)); 
					
					// These values must follow the same two conditions and the same order as the
					// column list built above, since the statement pairs columns and values by
					// position.
					if (dataProtocol.MessageType != (int)MessageTypes.CLIENT_REGISTER && 
						dataProtocol.MessageType != (int)MessageTypes.CLIENT_HEARTBEAT ) 
					{
						if (filePathParts.Length == 2)
						{					
							sb.AppendFormat("N'{0}', N'{1}', ", EscapeSQLString(filePathParts[0]), EscapeSQLString(filePathParts[1]));
						}
						else
						{
							sb.AppendFormat("N'{0}', ", EscapeSQLString(dataProtocol.DevicePath));
						}
						
						sb.AppendFormat("{0}, N'{1}', {2}, ", dataProtocol.RequestedAccess.ToString(), EscapeSQLString(dataProtocol.ApplicationName), dataProtocol.ProcessId);
					}

                    // The category ID is used only when the device class is new, as that class's
                    // ESEC_CATEGORY_ID, so an unknown category does not stop the entry.
                    if (!esecCategories.TryGetValue(dataProtocol.CategoryName, out esecCategoryId))
                    {
                        GFILog.LogEntry(GFILogType.Error, "Invalid category name: {0}", dataProtocol.CategoryName);
                        esecCategoryId = -1;
                    }

                    if (deviceClasses.ContainsKey(dataProtocol.DeviceClassName))
                        deviceClasses.TryGetValue(dataProtocol.DeviceClassName, out deviceClassId);
                    else
                    {
                        // InsertNewDeviceClass swallows its own errors, so success is judged only
                        // by whether the reload now finds the name.
                        InsertNewDeviceClass(dataProtocol.DeviceClassName, dataProtocol.DeviceClassDescription, esecCategoryId);
                        RefillDataFromDb(DbRefillOptions.DeviceClasses);
                        if (!deviceClasses.TryGetValue(dataProtocol.DeviceClassName, out deviceClassId))
                        {
                            GFILog.LogEntry(GFILogType.Error, "Invalid device class name: {0}", dataProtocol.DeviceClassName);
                            return false;
                        }
                    }

                    sb.AppendFormat("{0}, N'{1}', ", deviceClassId.ToString(), EscapeSQLString(dataProtocol.DeviceDescription));
                    
                    // Ports are never inserted here; the name must already exist in
                    // ESEC_CONN_PORTS.
                    if (!connectionPorts.TryGetValue(dataProtocol.ConnectionPortName, out connectionPortId))
                    {
                        GFILog.LogEntry(GFILogType.Error, "Invalid connection port name: {0}", dataProtocol.ConnectionPortName);
                        return false;
                    }

                    // The vendors cache yields the vendor's ID as a string, which then serves as
                    // vendorId in both product keys and in InsertNewProduct.
                    if (!vendors.TryGetValue(dataProtocol.ProductVendorName, out productVendorName))
                    {
                        InsertNewVendor(dataProtocol.ProductVendorName);
                        RefillDataFromDb(DbRefillOptions.Vendor);
                        if (!vendors.TryGetValue(dataProtocol.ProductVendorName, out productVendorName))
                        {
                            GFILog.LogEntry(GFILogType.Error, "Invalid vendor name: {0}", dataProtocol.ProductVendorName);

                            return false;
                        }
                    }

                    // An empty product ID is replaced on the entry object itself. It takes the ID
                    // already stored for the same vendor and product name if one exists, otherwise
                    // "guid_" plus a new GUID string. Reusing the stored ID lets the product
                    // lookup below find the existing row, and the caller sees the changed
                    // ProductProductId afterwards.
                    if (dataProtocol.ProductProductId == "")
                    {
                        ESECProductWithoutProductIdIdentifier productNameTemp = new ESECProductWithoutProductIdIdentifier();
                        productNameTemp.productName = dataProtocol.ProductName;
                        productNameTemp.vendorId = productVendorName;
                        if (esecProductNames.TryGetValue(productNameTemp, out productProductId))
                        {
                            dataProtocol.ProductProductId = productProductId;
                        }
                        else
                        {
                            Utils utils = new Utils();
                            dataProtocol.ProductProductId = "guid_" + utils.GenerateGUID();
                        }
                    }

                    // The product key is the pair (PRODUCT_ID, vendor ID). A missing product is
                    // inserted with the entry's product name and the PRODUCTS cache reloaded, and
                    // only a second miss fails the entry.
                    ESECProductIdentifier tempProduct = new ESECProductIdentifier();
                    tempProduct.productId = dataProtocol.ProductProductId;
                    tempProduct.vendorId = productVendorName;
                    if (!esecProducts.TryGetValue(tempProduct, out productId))
                    {
                        InsertNewProduct(dataProtocol.ProductProductId, productVendorName, dataProtocol.ProductName);
                        RefillDataFromDb(DbRefillOptions.Products);
                        if (!esecProducts.TryGetValue(tempProduct, out productId))
                        {
                            GFILog.LogEntry(GFILogType.Error, "Invalid product id:{0} vendorid: {1}, product name: {2}"
                                , dataProtocol.ProductProductId, productVendorName, dataProtocol.ProductName);

                            return false;
                        }
                    }
                    sb.AppendFormat("{0}, {1})", EscapeSQLString(connectionPortId.ToString()), EscapeSQLString( productId.ToString() ) );
                }
                else
                {
                    // The cache refill above still runs for these low message types, so a failed
                    // refill rejects them too even though they use no lookup.
                    sb.Append("INSERT INTO [AGENT_LOGS] ([MESSAGE_TIMESTAMP], [MESSAGE_TYPE], [COMPUTER_NAME])");
                    sb.Append(" VALUES (");
                    // the culture-specific format makes sure SQL Server accepts the number
                    sb.AppendFormat("CAST({0} AS DateTime), ", dateTimeOADate.ToString( "N", cultinf ) );
                    sb.AppendFormat("{0}, N'{1}' ) ", dataProtocol.MessageType.ToString(), EscapeSQLString(dataProtocol.ComputerName)); 
                }

                GFILog.LogInfo("Query string = " + sb.ToString());

                // The insert runs on defaultConnection, not m_connection, like the cache queries
                // whose IDs it contains.
                SqlCommand cmd = new SqlCommand(sb.ToString(), defaultConnection);
                cmd.CommandTimeout = this.CommandTimeout;

                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error inserting data: {0}", e.Message);
                while (e.InnerException != null)
                {
                    GFILog.LogWarning("Inner exception: {0}", e.InnerException.Message);
                    e = e.InnerException;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a device class row on defaultConnection and marks the caches stale. Errors are
        /// logged with each inner exception and not rethrown, so the caller detects failure by
        /// reloading and looking the name up again.
        /// </summary>
        private void InsertNewDeviceClass(string deviceClassName, string deviceClassDescription, int esecCategoryId)
        {
            try
            {
                string queryString = string.Format("INSERT INTO [DEVICE_CLASSES] ([CLASS_NAME], [DESCRIPTION], [ESEC_CATEGORY_ID]) VALUES (N'{0}', N'{1}', {2})",
                    EscapeSQLString(deviceClassName), EscapeSQLString(deviceClassDescription), esecCategoryId.ToString());

                GFILog.LogInfo("Inserting device class, query string: {0}", queryString);
                SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                cmd.CommandTimeout = this.CommandTimeout;

                cmd.ExecuteNonQuery();
                needRefillFromDb = true;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error inserting new device class: {0}", e.Message);
                while (e.InnerException != null)
                {
                    GFILog.LogWarning("Inner exception: {0}", e.InnerException.Message);
                    e = e.InnerException;
                }
            }
        }

        /// <summary>
        /// Adds a vendor by name only, without an ID value, and marks the caches stale. Errors are
        /// logged and not rethrown, so InsertAgentLogs confirms the result by reloading VENDORS.
        /// </summary>
        private void InsertNewVendor(string vendorName)
        {
            try
            {
                string queryString = string.Format("INSERT INTO [VENDORS] ([NAME]) VALUES (N'{0}')",
                    EscapeSQLString(vendorName));
                SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                cmd.CommandTimeout = this.CommandTimeout;

                cmd.ExecuteNonQuery();
                needRefillFromDb = true;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error inserting new vendor: {0}", e.Message);
            }
        }

        /// <summary>
        /// Adds a product with its product ID, its vendor ID (the string taken from the vendors
        /// cache) and its name, and marks the caches stale. On failure the error and the attempted
        /// statement are logged, and nothing is thrown.
        /// </summary>
        private void InsertNewProduct(string productId, string vendorId, string productName)
        {
            string queryString = "";
            try
            {
                queryString = string.Format("INSERT INTO [PRODUCTS] ([PRODUCT_ID], [VENDOR_ID], [NAME]) VALUES (N'{0}', '{1}', N'{2}')",
                    EscapeSQLString(productId), EscapeSQLString(vendorId), EscapeSQLString(productName));
                SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                cmd.CommandTimeout = this.CommandTimeout;
                cmd.ExecuteNonQuery();
                needRefillFromDb = true;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error inserting new product: {0}", e.Message);
                GFILog.LogEntry(GFILogType.Verbose, "Query tried to be executed: {0}", queryString);
            }
        }

        /// <summary>
        /// Reloads the chosen caches from defaultConnection: All reloads all five, and any other
        /// option reloads only its own. Each cache is cleared and refilled, and when several rows
        /// share a key the first row read is kept. PRODUCTS fills two maps at once: (PRODUCT_ID,
        /// VENDOR_ID) to row ID and (VENDOR_ID, NAME) to PRODUCT_ID. An error returns false, leaves
        /// needRefillFromDb unchanged, and may leave the cache being refilled empty or partly
        /// filled.
        /// </summary>
        public bool RefillDataFromDb(DbRefillOptions refillOption)
        {
            const string refillOptionFormat = "Refilling data from database. Refill option: {0}";
            string queryString;
            SqlDataReader dataReader = null;
            int count;
            System.Data.DataTable esecCategoriesTable, deviceClassTable, connectionPortsTable, vendorsTable, esecProductsTable;
            int j;

            GFILog.LogInfo(refillOptionFormat, refillOption);

            try
            {
            
                if (refillOption == DbRefillOptions.All || refillOption == DbRefillOptions.DeviceClasses)
                {
                    //device class 
                    queryString = "SELECT [CLASS_NAME], [ID] FROM [DEVICE_CLASSES]";

                    SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    dataReader = cmd.ExecuteReader();
                    deviceClassTable = ConstructData(dataReader);
                    dataReader.Close();
                    count = deviceClassTable.Rows.Count;
                    deviceClasses.Clear();
                    for (j = 0; j < count; j++)
                    {
                        // IDs are parsed from their text form, so a non-integer ID throws and ends
                        // the refill with false.
                        if (!deviceClasses.ContainsKey(deviceClassTable.Rows[j]["CLASS_NAME"].ToString()))
                            deviceClasses.Add(deviceClassTable.Rows[j]["CLASS_NAME"].ToString(), int.Parse(deviceClassTable.Rows[j]["ID"].ToString()));
                    }
                }

                if (refillOption == DbRefillOptions.All || refillOption == DbRefillOptions.Categories)
                {
                    //esec categories class 
                    queryString = "SELECT [CATEGORY_NAME], [ID] FROM [ESEC_CATEGORIES]";

                    SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    dataReader = cmd.ExecuteReader();
                    esecCategoriesTable = ConstructData(dataReader);
                    dataReader.Close();
                    count = esecCategoriesTable.Rows.Count;
                    esecCategories.Clear();
                    for (j = 0; j < count; j++)
                    {
                        if (!esecCategories.ContainsKey(esecCategoriesTable.Rows[j]["CATEGORY_NAME"].ToString()))
                            esecCategories.Add(esecCategoriesTable.Rows[j]["CATEGORY_NAME"].ToString(), int.Parse(esecCategoriesTable.Rows[j]["ID"].ToString()));
                    }
                }

                if (refillOption == DbRefillOptions.All || refillOption == DbRefillOptions.Ports)
                {
                    //connection Ports class 
                    queryString = "SELECT [PORT_NAME], [ID] FROM [ESEC_CONN_PORTS]";

                    SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    dataReader = cmd.ExecuteReader();
                    connectionPortsTable = ConstructData(dataReader);
                    dataReader.Close();
                    count = connectionPortsTable.Rows.Count;
                    connectionPorts.Clear();
                    for (j = 0; j < count; j++)
                    {
                        if (!connectionPorts.ContainsKey(connectionPortsTable.Rows[j]["PORT_NAME"].ToString()))
                            connectionPorts.Add(connectionPortsTable.Rows[j]["PORT_NAME"].ToString(), int.Parse(connectionPortsTable.Rows[j]["ID"].ToString()));
                    }
                }

                if (refillOption == DbRefillOptions.All || refillOption == DbRefillOptions.Vendor)
                {
                    // vendors                    
                    queryString = "SELECT [NAME], [ID] FROM VENDORS";

                    SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    dataReader = cmd.ExecuteReader();
                    vendorsTable = ConstructData(dataReader);
                    dataReader.Close();
                    count = vendorsTable.Rows.Count;
                    vendors.Clear();
                    for (j = 0; j < count; j++)
                    {
                        // Vendor IDs are kept as the strings ToString produces and are later
                        // written back into SQL text as VENDOR_ID values.
                        if (!vendors.ContainsKey(vendorsTable.Rows[j]["NAME"].ToString()))
                            vendors.Add(vendorsTable.Rows[j]["NAME"].ToString(), vendorsTable.Rows[j]["ID"].ToString());
                    }
                }

                if (refillOption == DbRefillOptions.All || refillOption == DbRefillOptions.Products)
                {
                    // products
                    ESECProductIdentifier tempEsecProduct;
                    ESECProductWithoutProductIdIdentifier tempProductName;

                    queryString = "SELECT [VENDOR_ID], [PRODUCT_ID], [NAME], [ID] FROM [PRODUCTS]";

                    SqlCommand cmd = new SqlCommand(queryString, defaultConnection);
                    cmd.CommandTimeout = this.CommandTimeout;

                    dataReader = cmd.ExecuteReader();
                    esecProductsTable = ConstructData(dataReader);
                    dataReader.Close();
                    count = esecProductsTable.Rows.Count;
                    esecProducts.Clear();
                    esecProductNames.Clear();
                    for (j = 0; j < count; j++)
                    {
                        tempEsecProduct = new ESECProductIdentifier();
                        tempEsecProduct.productId = esecProductsTable.Rows[j]["PRODUCT_ID"].ToString();
                        tempEsecProduct.vendorId = esecProductsTable.Rows[j]["VENDOR_ID"].ToString();

                        if (!esecProducts.ContainsKey(tempEsecProduct))
                            esecProducts.Add(tempEsecProduct, int.Parse(esecProductsTable.Rows[j]["ID"].ToString()));

                        tempProductName = new ESECProductWithoutProductIdIdentifier();
                        tempProductName.vendorId = esecProductsTable.Rows[j]["VENDOR_ID"].ToString();
                        tempProductName.productName = esecProductsTable.Rows[j]["NAME"].ToString();
                        if (!esecProductNames.ContainsKey(tempProductName))
                            esecProductNames.Add(tempProductName, esecProductsTable.Rows[j]["PRODUCT_ID"].ToString());
                    }
                }

                // The flag is cleared even when only one cache was reloaded. This is how the
                // single-cache reloads inside InsertAgentLogs clear the flag that the InsertNew*
                // call just set.
                needRefillFromDb = false;
                GFILog.LogInfo("Refilling database data completed.");
                return true;
            }
            catch (Exception e)
            {
                GFILog.LogError("Error refilling data from database: {0}", e.Message);
                while (e.InnerException != null)
                {
                    GFILog.LogWarning("Inner exception: {0}", e.InnerException.Message);
                    e = e.InnerException;
                }

                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();

                return false;
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }
        }
        
        /// <summary>
        /// Runs any query on m_connection and returns all its rows as a DataTable built by
        /// ConstructData. Null means that either the query or ConstructData failed.
        /// </summary>
        public System.Data.DataTable ExecuteSelectQuery(string queryString)
        {
            SqlDataReader dataReader = null;

            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                dataReader = cmd.ExecuteReader();

                GFILog.LogInfo("Query executed...");

                dt = ConstructData(dataReader);

                GFILog.LogInfo("Dtable constructed.");

                dataReader.Close();

                return dt;
            }
            catch( Exception e )
            {
                GFILog.LogEntry( GFILogType.Error, "Error executing select query:{0}", e.Message );
                return null;
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }
        }

        /// <summary>
        /// Runs a query on m_connection and returns the first column of the first row. Null comes
        /// back on error, and SqlCommand.ExecuteScalar also returns null when the query yields no
        /// rows, so callers see both cases alike.
        /// </summary>
        internal object ExecuteScalar(string queryString)
        {
            object val = null;
            try
            {   
                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                val = cmd.ExecuteScalar();

                GFILog.LogInfo("Query executed...");

                return val;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error in ExecuteScalar:{0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs a statement on m_connection and returns the affected-row count, or -1 on error.
        /// SqlCommand.ExecuteNonQuery itself returns -1 for statements that report no affected
        /// rows, such as most DDL, so -1 alone does not prove failure.
        /// </summary>
        internal int ExecuteNonQuery(string queryString)
        {
            try
            {
                int val;

                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;

                val = cmd.ExecuteNonQuery();

                GFILog.LogInfo("NonQuery executed...");

                return val;
            }
            catch (Exception e)
            {
                GFILog.LogEntry(GFILogType.Error, "Error in ExecuteNonQuery:{0}", e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Reads sysfiles of m_connection's current database, which must list exactly two files:
        /// fileid 1 supplies the data file's logical name and path, and fileid 2 the log file's.
        /// Each new path keeps its file's folder and ends with databaseName, an underscore, the
        /// generated GUID with dashes turned into underscores, and .mdf or .ldf. Both files share
        /// that GUID, and the out names stay the current database's logical names. Another file
        /// count, a missing entry or a query error returns false.
        /// </summary>
        internal bool GetDbDataAndLogFilePaths(string databaseName, out string dataFilePath, out string dataFileName, out string logFilePath, out string logFileName )
        {
            SqlDataReader dataReader = null;

            dataFilePath = "";
            dataFileName = "";
            logFilePath = "";
            logFileName = "";
            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                string queryString = "SELECT name, filename, fileid FROM sysfiles";
                
                SqlCommand cmd = new SqlCommand(queryString, m_connection);
                cmd.CommandTimeout = this.CommandTimeout;
				
                dataReader = cmd.ExecuteReader();

                GFILog.LogInfo("Query executed...");

                dt = ConstructData(dataReader);
                dataReader.Close();
				
                GFILog.LogInfo("Dtable constructed.");
				
                if (dt.Rows.Count != 2)
                {
                    GFILog.LogWarning("Unable to determine physical database data and log file paths, row count = {0}!", dt.Rows.Count);
                    return false;
                }
				
                for (int i = 0; i < 2; i++)
                {
                    if (dt.Rows[i]["fileid"].ToString() == "1")
                    {                        
                        dataFilePath = dt.Rows[i]["filename"].ToString().Trim();
						dataFileName = dt.Rows[i]["name"].ToString().Trim();
                    }			
                    if (dt.Rows[i]["fileid"].ToString() == "2")
                    {                        
                        logFilePath = dt.Rows[i]["filename"].ToString().Trim();
						logFileName = dt.Rows[i]["name"].ToString().Trim();
                    }			
                }
				
                if (dataFilePath == "" || logFilePath == "" || dataFileName == "" || logFileName == "")
                {
                    GFILog.LogError("Unable to determine data file or log file info!");
                    return false;
                }
				
				// The folder is everything up to and including the last backslash. Example:
				// D:\Data\logs.mdf and database X give D:\Data\X_<guid>.mdf.
				int lastPathNamedelimiterIndex = dataFilePath.LastIndexOf( '\\' );
				
				if( lastPathNamedelimiterIndex < 0 )
				{
					queryString = dataFilePath;
				}
				else
				{
					queryString = dataFilePath.Substring( 0, lastPathNamedelimiterIndex + 1 );
				}				
				
                Utils utils = new Utils();
                string guid = utils.GenerateGUID();
                guid = guid.Replace("-", "_");
				
				dataFilePath = queryString + databaseName + "_" + guid + ".mdf";
                				
				lastPathNamedelimiterIndex = logFilePath.LastIndexOf( '\\' );
				
				if( lastPathNamedelimiterIndex < 0 )
				{
					queryString = logFilePath;
				}
				else
				{
					queryString = logFilePath.Substring( 0, lastPathNamedelimiterIndex + 1 );
				}				
				
				logFilePath = queryString + databaseName + "_" + guid + ".ldf";
				
                return true;
            }
            catch( Exception e )
            {
                GFILog.LogEntry( GFILogType.Error, "Error occurred during determining db physical file paths: {0}", e.Message );
                return false;
            }
            finally
            {
                if( dataReader != null && !dataReader.IsClosed )
                    dataReader.Close();
            }
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a '...' or N'...' literal: it's
        /// becomes it''s. A null argument throws, which the callers' try blocks catch and log.
        /// </summary>
        private string EscapeSQLString(string str)
        {
            string ret = str.Replace("'", "''");
            return ret;
        }

        /// <summary>
        /// Brackets a name for use as a database identifier and doubles any ] inside it, so a]b
        /// becomes [a]]b].
        /// </summary>
        private string QuoteSQLIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
        #endregion
    }
}
