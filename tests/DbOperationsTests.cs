/*
 * xUnit tests that drive one shared DbOperationsPlugin through its public methods and the
 * InsertAgentLogs protocol, with a Host that collects every AgentStatus list sent back. Each test
 * writes DatabaseSettings.xml to point at a new server folder, creates the configured database
 * there and checks the outcome by running SQL through the plug-in itself, so queries always hit
 * the database the settings name at that moment. Logs are stored asynchronously, so Store and
 * WaitUntil poll the table counts and the host's sent lists for up to 60 seconds. Because the
 * settings file, the local log store and the plug-in are shared, each test writes its own settings
 * before acting. xUnit runs the tests of one class one after another by default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ESECCrmi;
using ESECCrmi.Settings;
using ESECDbOperations;
using OpCommon;
using TalviVan;
using Xunit;

namespace ESECDbOperations.Tests
{
	/// <summary>
	/// Receives what the plug-in sends, as the host does.
	/// </summary>
	public class Host : OpCommon.IServiceProvider
	{
		/// <summary>
		/// Holds each AgentStatus list in the order it arrived; Store compares its Count before and
		/// after handing entries to know that a pass has ended.
		/// </summary>
		public readonly List<List<AgentStatusEntry>> Sent = new List<List<AgentStatusEntry>>();

		public void SendData(string protocolName, object data)
		{
			// Other protocols are dropped, so only status lists reach Sent.
			if (protocolName == "AgentStatus")
				lock (Sent)
					Sent.Add((List<AgentStatusEntry>)data);
		}
	}

	/// <summary>
	/// One plug-in for all tests, as its worker thread never ends and the settings paths are fixed;
	/// each test writes the settings it needs and works on a fresh server folder.
	/// </summary>
	public class DbOperationsTests
	{
		private static readonly Host s_host = new Host();
		private static readonly List<string> s_protocols = new List<string>();
		/// <summary>
		/// Static initializers run in textual order, so s_host and s_protocols are already assigned
		/// when Start passes them in; declared after this field, they would still be null.
		/// </summary>
		private static readonly DbOperationsPlugin s_plugin = Start();
		private static readonly DateTime s_minute = new DateTime(2026, 12, 14, 10, 42, 0);

		private static DbOperationsPlugin Start()
		{
			// Removing the leftover log store and general settings keeps an earlier run's queued
			// logs or last-maintenance time from reaching this plug-in. File.Delete does not throw
			// for a file that is not there.
			File.Delete(Path.Combine(Config.DataFolder, "DatabaseLogs.xml"));
			File.Delete(Config.GeneralSettingsXml);
			DbOperationsPlugin plugin = new DbOperationsPlugin();
			plugin.Initialize(s_host, s_protocols);
			return plugin;
		}

		private static string NewServerFolder()
		{
			// This folder is not created here, so until a test creates it, it stands for a server
			// that cannot be reached.
			return Path.Combine(AppContext.BaseDirectory, "servers", Guid.NewGuid().ToString("N"));
		}

		private static void WriteSettings(string server, string maintenanceType = "0")
		{
			// The database name is always ESECLOGS. The maintenance type is written exactly as
			// given: "0" by default, and "2" or "weekly" in the tests.
			new XElement("DatabaseSettings", new XElement("Server", server), new XElement("Database", "ESECLOGS"),
				new XElement("User", ""), new XElement("Pass", ""), new XElement("MaintenanceType", maintenanceType),
				new XElement("MaintenanceIntervalValue", 30), new XElement("MaintenanceIntervalUnits", 1)).Save(Config.DbSettingsXml);
		}

		private static MaintenanceDPBase Database(string server, string name = "ESECLOGS")
		{
			MaintenanceDPBase database = new MaintenanceDPBase();
			database.ServerName = server;
			database.DatabaseName = name;
			database.AuthenticationType = AuthenticationType.Windows;
			return database;
		}

		/// <summary>
		/// A fresh server folder with the configured database made in it.
		/// </summary>
		private static string NewDatabase()
		{
			string server = NewServerFolder();
			Directory.CreateDirectory(server);
			// Settings are written before the database is created, so the plug-in's later
			// ProcessData and Execute calls go to this server.
			WriteSettings(server);
			Assert.Equal(returnCodes.Success, s_plugin.CreateNewDatabase(Database(server)));
			return server;
		}

		private static AgentLogsEntry Log(string computer, int messageType, DateTime time, string port = "USB", string category = "Storage Devices")
		{
			AgentLogsEntry entry = new AgentLogsEntry();
			entry.ComputerName = computer;
			entry.MessageType = messageType;
			// Log times are OLE Automation dates, the same form the status entries come back in.
			entry.MessageTimeStamp = time.ToOADate();
			entry.UserName = "anna";
			entry.DevicePath = "E:\\";
			entry.ApplicationName = "explorer.exe";
			entry.CategoryName = category;
			entry.ConnectionPortName = port;
			entry.DeviceClassName = "USBSTOR";
			entry.DeviceClassDescription = "USB mass storage";
			entry.DeviceDescription = "Kingston DataTraveler";
			entry.ProductVendorName = "Kingston";
			entry.ProductProductId = "0x1666";
			entry.ProductName = "DataTraveler";
			return entry;
		}

		private static void WaitUntil(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!condition())
			{
				// The poll runs every 200 ms and fails the test once 60 seconds have passed
				// without the condition holding.
				Assert.True(DateTime.Now < end, "The plug-in's worker gave no result in time.");
				Thread.Sleep(200);
			}
		}

		private static int Count(string sql)
		{
			object result;
			s_plugin.ExecuteScalar(sql, out result);
			// Anything other than an int, null from a failed query included, becomes -1, so a wait
			// on a count stays false instead of throwing.
			return result is int ? (int)result : -1;
		}

		/// <summary>
		/// Hands the entries to the plug-in and waits until AGENT_LOGS holds the given number of rows
		/// and the worker has sent the status, the end of its pass.
		/// </summary>
		private static void Store(int expectedRows, params AgentLogsEntry[] entries)
		{
			// The count is taken before handing the entries over, so only a status sent after this
			// call can end the wait.
			int sent = s_host.Sent.Count;
			s_plugin.ProcessData("InsertAgentLogs", entries.ToList());
			// Rows alone could appear before the same pass sends its status, so both are awaited.
			// The expected number is the table's total, not the count of entries handed in,
			// because some entries are not stored.
			WaitUntil(() => s_host.Sent.Count > sent && Count("SELECT COUNT(*) FROM [AGENT_LOGS]") == expectedRows);
		}

		/// <summary>
		/// The agent logs joined with their device class, product and vendor.
		/// </summary>
		private const string LogsWithNames = "FROM [AGENT_LOGS] [A] JOIN [DEVICE_CLASSES] [D] ON [D].[ID] = [A].[DEVICE_CLASS] " +
			"JOIN [PRODUCTS] [P] ON [P].[ID] = [A].[PRODUCT_ID] JOIN [VENDORS] [V] ON [V].[ID] = [P].[VENDOR_ID]";

		private static DataTable Select(string sql)
		{
			DataTable table;
			// A failing query fails the test here instead of returning a null table.
			Assert.Equal(returnCodes.Success, s_plugin.ExecuteSelectQuery(sql, out table));
			return table;
		}

		[Fact]
		public void CreateAndCheckDatabase()
		{
			string server = NewDatabase();
			string version;
			Assert.Equal(returnCodes.Success, s_plugin.CheckDatabaseStructure(Database(server), false, out version));
			// A new database reports structure version 4.2.
			Assert.Equal("4.2", version);
			Assert.Equal(returnCodes.Db_already_exist, s_plugin.CreateNewDatabase(Database(server)));
			// The backup database is checked with the flag set to true, and it passes.
			Assert.Equal(returnCodes.Success, s_plugin.CreateNewBackupDb(Database(server, "ESECLOGSBkp")));
			Assert.Equal(returnCodes.Success, s_plugin.CheckDatabaseStructure(Database(server, "ESECLOGSBkp"), true, out version));
			Assert.Equal(returnCodes.Db_not_exist, s_plugin.CheckDatabaseStructure(Database(server, "OTHER"), false, out version));
			// A database that the server can't read is a failure, not a missing database.
			File.WriteAllText(Path.Combine(server, "broken.sqlite"), "not a database");
			// Database names map to lower-case file names, so BROKEN opens broken.sqlite.
			Assert.Equal(returnCodes.Fail, s_plugin.CheckDatabaseStructure(Database(server, "BROKEN"), false, out version));
			// A server folder that was never created gives Connect_fail for both the check and the
			// create.
			Assert.Equal(returnCodes.Connect_fail, s_plugin.CheckDatabaseStructure(Database(NewServerFolder()), false, out version));
			Assert.Equal(returnCodes.Connect_fail, s_plugin.CreateNewDatabase(Database(NewServerFolder())));
		}

		[Fact]
		public void DatabaseWithoutVersionFailsOnlyTheForcedCheck()
		{
			string server = NewDatabase();
			int rows;
			// This runs on the configured database, the one NewDatabase just made; its result code
			// is not checked.
			s_plugin.ExecuteNonQuery("DELETE FROM [VERSION]", out rows);
			string version;
			Assert.Equal(returnCodes.Success, s_plugin.CheckDatabaseStructure(Database(server), false, out version));
			// With the VERSION rows deleted, the check with the flag set to true fails with
			// Db_structure_fail and reports an empty version.
			Assert.Equal(returnCodes.Db_structure_fail, s_plugin.CheckDatabaseStructure(Database(server), true, out version));
			Assert.Equal("", version);
		}

		[Fact]
		public void StoreAgentLogs()
		{
			NewDatabase();
			Assert.Contains("InsertAgentLogs", s_protocols);
			AgentLogsEntry file = Log("PC-1", 2002, s_minute.AddSeconds(5));
			// The part after '|' is expected in REAL_FILE_TYPE and the part before it in
			// DEVICE_PATH.
			file.DevicePath = "E:\\report.docx|Word document";
			// Three entries go in, but only two rows are expected: the IrDA entry is not stored.
			Store(2, Log("PC-1", 2000, s_minute.AddSeconds(17)), file, Log("PC-IRDA", 2001, s_minute, "IrDA"));

			DataTable logs = Select("SELECT * FROM [AGENT_LOGS] ORDER BY [ID]");
			Assert.Equal(s_minute.AddSeconds(17), logs.Rows[0]["MESSAGE_TIMESTAMP"]);
			Assert.Equal("PC-1", logs.Rows[0]["COMPUTER_NAME"]);
			// An entry with no '|' in its path leaves REAL_FILE_TYPE null.
			Assert.Equal(DBNull.Value, logs.Rows[0]["REAL_FILE_TYPE"]);
			Assert.Equal("E:\\report.docx", logs.Rows[1]["DEVICE_PATH"]);
			Assert.Equal("Word document", logs.Rows[1]["REAL_FILE_TYPE"]);
			DataTable classes = Select("SELECT * FROM [DEVICE_CLASSES]");
			// Both stored rows share one device class, one vendor and one product, so each table
			// holds a single row.
			Assert.Equal("USBSTOR", Assert.Single(classes.Rows.Cast<DataRow>())["CLASS_NAME"]);
			Assert.Equal(1, classes.Rows[0]["ESEC_CATEGORY_ID"]);
			Assert.Equal(classes.Rows[0]["ID"], logs.Rows[0]["DEVICE_CLASS"]);
			DataTable vendors = Select("SELECT * FROM [VENDORS]");
			Assert.Equal("Kingston", Assert.Single(vendors.Rows.Cast<DataRow>())["NAME"]);
			DataTable products = Select("SELECT * FROM [PRODUCTS]");
			Assert.Equal("0x1666", Assert.Single(products.Rows.Cast<DataRow>())["PRODUCT_ID"]);
			Assert.Equal(vendors.Rows[0]["ID"], products.Rows[0]["VENDOR_ID"]);
			Assert.Equal(products.Rows[0]["ID"], logs.Rows[1]["PRODUCT_ID"]);
			// Both stored entries name port "USB", which is stored as port id 1.
			Assert.Equal(1, logs.Rows[1]["CONN_PORT"]);

			// New device classes, vendors and products keep names outside the Latin code page.
			AgentLogsEntry cyrillic = Log("PC-2", 2000, s_minute);
			cyrillic.DeviceClassName = "Накопитель";
			cyrillic.ProductVendorName = "Кингстон";
			cyrillic.ProductProductId = "";
			cyrillic.ProductName = "Флешка";
			Store(3, cyrillic);
			// Under the stub client, a literal without N is passed through code page 1252, which
			// loses these letters. This check passes only if the names reach the database as
			// parameters or N literals.
			Assert.Equal(new object[] { "Накопитель", "Кингстон", "Флешка" }, Select("SELECT [CLASS_NAME], [V].[NAME] AS [VENDOR], [P].[NAME] AS [PRODUCT] " + LogsWithNames + " WHERE [COMPUTER_NAME] = 'PC-2'").Rows[0].ItemArray);
		}

		[Fact]
		public void LogsAreNotTakenWithoutServerOrUnderAnotherProtocol()
		{
			string server = NewDatabase();
			// A protocol name other than InsertAgentLogs is ignored, so PC-OTHER is never stored.
			s_plugin.ProcessData("InsertLogs", new List<AgentLogsEntry> { Log("PC-OTHER", 2000, s_minute) });
			WriteSettings("");
			s_plugin.ProcessData("InsertAgentLogs", new List<AgentLogsEntry> { Log("PC-NOSERVER", 2000, s_minute) });
			// A maintenance setting that isn't a number doesn't stop the logs.
			WriteSettings(server, "weekly");
			s_plugin.ProcessData("InsertAgentLogs", new List<AgentLogsEntry> { Log("PC-2", 2000, s_minute) });
			WriteSettings(server);
			Store(2, Log("PC-1", 2000, s_minute));
			// Once PC-1's pass has ended, the table holds only PC-1 and PC-2 (two rows). PC-2 was
			// stored despite the non-numeric maintenance type; neither PC-OTHER nor PC-NOSERVER
			// was stored.
			Assert.Equal("PC-1 PC-2", Computers("AGENT_LOGS"));
		}

		[Fact]
		public void StatusCountsPerCategoryAndPort()
		{
			NewDatabase();
			Store(4, Log("PC-1", 2000, s_minute.AddSeconds(1)), Log("PC-1", 2002, s_minute.AddSeconds(20)), Log("PC-1", 2001, s_minute.AddSeconds(59)),
				Log("PC-2", 2003, s_minute.AddSeconds(30), "Firewire", "CD/DVD"));
			List<AgentStatusEntry> sent = s_host.Sent.Last();
			// Each computer gets two status rows, with IsCategoryId 0 and 1, carrying the same
			// counts. PC-1 has three logs: allowed 2, blocked 1, id 1. PC-2 has one log: allowed
			// 0, blocked 1, id 2.
			Assert.Equal(new[] { "PC-1 1 0 2 1", "PC-1 1 1 2 1", "PC-2 2 0 0 1", "PC-2 2 1 0 1" },
				sent.Select(s => string.Join(" ", s.ComputerName, s.CategoryPortId, s.IsCategoryId, s.AllowedCount, s.BlockedCount)).OrderBy(s => s));
			// The status time is the log's minute plus 3 ms, whatever the seconds of the logs.
			Assert.Equal(s_minute.AddMilliseconds(3), DateTime.FromOADate(sent[0].MessageTimeStamp));

			Store(6, Log("PC-1", 2000, s_minute.AddSeconds(40)), Log("PC-1", 2003, s_minute.AddSeconds(41)));
			DataTable status = Select("SELECT * FROM [STATUS] ORDER BY [COMPUTER_NAME], [ISCATEGORYID]");
			// The second pass adds to PC-1's existing status rows, taking them from 2 and 1 to 3
			// and 2, and leaves PC-2's rows unchanged.
			Assert.Equal(new[] { "PC-1 1 0 3 2", "PC-1 1 1 3 2", "PC-2 2 0 0 1", "PC-2 2 1 0 1" }, status.Rows.Cast<DataRow>().Select(r =>
				string.Join(" ", r["COMPUTER_NAME"], r["CATEGORY_PORT_ID"], r["ISCATEGORYID"], r["ALLOWED_COUNT"], r["BLOCKED_COUNT"])));
			Assert.Equal(s_minute, ((DateTime)status.Rows[0]["MESSAGE_TIMESTAMP"]).AddMilliseconds(-3));
		}

		/// <summary>
		/// The local store of logs; null while it is missing or the worker writes it.
		/// </summary>
		private static string ReadStore()
		{
			try
			{
				// FileNotFoundException derives from IOException, so a missing store also gives
				// null.
				return File.ReadAllText(Path.Combine(Config.DataFolder, "DatabaseLogs.xml"));
			}
			catch (IOException)
			{
				return null;
			}
		}

		[Fact]
		public void UnreachableServerKeepsLogsUntilItCanBeReached()
		{
			// The folder is not created, so the server cannot be reached and the logs are expected
			// to land in the local store.
			string server = NewServerFolder();
			WriteSettings(server);
			s_plugin.ProcessData("InsertAgentLogs", new List<AgentLogsEntry> { Log("PC-FIRST", 2000, s_minute), Log("PC-SECOND", 2001, s_minute) });
			WaitUntil(() => ReadStore()?.Contains("PC-SECOND") == true);

			Directory.CreateDirectory(server);
			Assert.Equal(returnCodes.Success, s_plugin.CreateNewDatabase(Database(server)));
			// The live entry gets the lower IDs, and the two queued entries follow it once the
			// server is reachable.
			Store(3, Log("PC-LIVE", 2000, s_minute));
			Assert.Equal(new object[] { "PC-LIVE", "PC-FIRST", "PC-SECOND" },
				Select("SELECT [COMPUTER_NAME] FROM [AGENT_LOGS] ORDER BY [ID]").Rows.Cast<DataRow>().Select(r => r[0]));
			// The queued entries are expected to leave the store file once inserted.
			WaitUntil(() => ReadStore()?.Contains("PC-SECOND") == false);

			// A plug-in that starts with stored logs retries them at once, and takes new logs meanwhile.
			DatabaseLogs store = new DatabaseLogs();
			for (int i = 0; i < 2000; i++)
				store.AddAgentLog(Log("PC-STORED", 2000, s_minute));
			store.Save();
			DbOperationsPlugin restarted = new DbOperationsPlugin();
			// The second plug-in reports to its own Host and protocol list, so its status sends do
			// not change s_host.Sent, which Store counts.
			restarted.Initialize(new Host(), new List<string>());
			Assert.True(SpinWait.SpinUntil(() => Count("SELECT COUNT(*) FROM [AGENT_LOGS] WHERE [COMPUTER_NAME] = 'PC-STORED'") > 0, 60000));
			restarted.ProcessData("InsertAgentLogs", new List<AgentLogsEntry> { Log("PC-MEANWHILE", 2000, s_minute) });
			// This expects the retry of the 2000 queued entries to be still under way, with
			// PC-STORED left in the file, while the new entry is taken.
			Assert.Contains("PC-STORED", ReadStore());
			WaitUntil(() => Count("SELECT COUNT(*) FROM [AGENT_LOGS] WHERE [COMPUTER_NAME] = 'PC-MEANWHILE'") == 1);
			restarted.Uninitialize();
		}

		/// <summary>
		/// Stores two events 40 days old and one 2 days old; gives the time of 30 days ago.
		/// </summary>
		private static double StoreOldAndNewEvents()
		{
			DateTime old = DateTime.Now.AddDays(-40);
			Store(3, Log("PC-OLD", 2000, old), Log("PC-OLD", 2001, old), Log("PC-NEW", 2000, DateTime.Now.AddDays(-2)));
			// Four status rows means two for each computer, as in StatusCountsPerCategoryAndPort.
			WaitUntil(() => Count("SELECT COUNT(*) FROM [STATUS]") == 4);
			// The 30-day cutoff falls between the 40-day-old events and the 2-day-old one.
			return DateTime.Now.AddDays(-30).ToOADate();
		}

		private static string Computers(string table, DatabaseManager manager = null, MaintenanceDPBase database = null)
		{
			// Gives the distinct names sorted and joined by spaces, for example "PC-NEW PC-OLD".
			string sql = "SELECT DISTINCT [COMPUTER_NAME] FROM [" + table + "] ORDER BY [COMPUTER_NAME]";
			DataTable rows;
			if (manager == null)
				rows = Select(sql);
			else
				Assert.Equal(returnCodes.Success, manager.ExecuteSelectQuery(database, sql, out rows));
			return string.Join(" ", rows.Rows.Cast<DataRow>().Select(r => r[0]));
		}

		[Fact]
		public void DeleteOldEvents()
		{
			string server = NewDatabase();
			double before = StoreOldAndNewEvents();
			Assert.Equal(returnCodes.Success, s_plugin.DeleteEvents(Database(server), before, "[COMPUTER_NAME] = 'PC-OLD'"));
			Assert.Equal("PC-NEW", Computers("AGENT_LOGS"));
			// The filtered delete removes PC-OLD from AGENT_LOGS but leaves its rows in STATUS;
			// the unfiltered delete on the next line removes them.
			Assert.Equal("PC-NEW PC-OLD", Computers("STATUS"));
			Assert.Equal(returnCodes.Success, s_plugin.DeleteEvents(Database(server), before, ""));
			Assert.Equal("PC-NEW", Computers("STATUS"));
		}

		[Fact]
		public void BackUpOldEvents()
		{
			string server = NewDatabase();
			double before = StoreOldAndNewEvents();
			DatabaseManager manager = new DatabaseManager();
			// Backing up before the backup database exists gives Db_not_exist.
			Assert.Equal(returnCodes.Db_not_exist, manager.BackupEvents(Database(server), before, ""));
			Assert.Equal(returnCodes.Success, s_plugin.CreateNewBackupDb(Database(server, "ESECLOGSBkp")));

			Assert.Equal(returnCodes.Success, manager.BackupEvents(Database(server), before, ""));
			MaintenanceDPBase backup = Database(server, "ESECLOGSBkp");
			Assert.Equal("PC-NEW", Computers("AGENT_LOGS"));
			Assert.Equal("PC-NEW", Computers("STATUS"));
			Assert.Equal("PC-OLD", Computers("AGENT_LOGS", manager, backup));
			Assert.Equal("PC-OLD", Computers("STATUS", manager, backup));
			DataTable rows;
			manager.ExecuteSelectQuery(backup, "SELECT [CLASS_NAME], [V].[NAME], [P].[PRODUCT_ID] " + LogsWithNames, out rows);
			// The joined query finds both moved rows in the backup, so their device class, product
			// and vendor are there too.
			Assert.Equal(2, rows.Rows.Count);
			Assert.Equal(new object[] { "USBSTOR", "Kingston", "0x1666" }, rows.Rows[0].ItemArray);
		}

		[Fact]
		public void ScheduledMaintenanceDeletesByTheInterval()
		{
			string server = NewDatabase();
			StoreOldAndNewEvents();
			// The private timer handler is called through reflection, with a null sender and null
			// arguments.
			MethodInfo onTimedEvent = typeof(DbOperationsPlugin).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Instance);
			GeneralSettings general = new GeneralSettings();
			general.Begin();
			// A last maintenance time of 0 lets the next handler call act at once.
			general.SetProperty("LastDbMaintenance", "0");
			general.Commit();

			onTimedEvent.Invoke(s_plugin, new object[] { null, null });
			// With MaintenanceType "0", the handler deletes nothing.
			Assert.Equal("PC-NEW PC-OLD", Computers("AGENT_LOGS"));

			WriteSettings(server, "2");
			// The handler rereads the settings only when the file is newer than its last read, and a
			// file's time is coarser than the clock's.
			File.SetLastWriteTime(Config.DbSettingsXml, DateTime.Now.AddSeconds(1));
			onTimedEvent.Invoke(s_plugin, new object[] { null, null });
			// With MaintenanceType "2", the 40-day-old logs are deleted and LastDbMaintenance is
			// set to within ten minutes of now.
			Assert.Equal("PC-NEW", Computers("AGENT_LOGS"));
			general.Reload();
			Assert.InRange(Utils.SafeConvertToDouble(general.GetProperty("LastDbMaintenance")), DateTime.Now.AddMinutes(-10).ToOADate(), DateTime.Now.AddMinutes(10).ToOADate());

			Store(2, Log("PC-OLD", 2000, DateTime.Now.AddDays(-40)));
			onTimedEvent.Invoke(s_plugin, new object[] { null, null });
			// Right after a maintenance, a further handler call leaves a new 40-day-old log in
			// place.
			Assert.Equal("PC-NEW PC-OLD", Computers("AGENT_LOGS"));
			// Restoring MaintenanceType "0" keeps later handler runs on the shared plug-in from
			// deleting anything.
			WriteSettings(server);
		}

		[Fact]
		public void DeleteDatabase()
		{
			string server = NewDatabase();
			Assert.Equal(returnCodes.Success, s_plugin.DeleteDatabase(Database(server)));
			string version;
			Assert.Equal(returnCodes.Db_not_exist, s_plugin.CheckDatabaseStructure(Database(server), false, out version));
			// Deleting a database that has already been deleted gives Db_not_exist.
			Assert.Equal(returnCodes.Db_not_exist, s_plugin.DeleteDatabase(Database(server)));
		}

		[Fact]
		public void UpdateDatabaseStructure()
		{
			string server = NewDatabase();
			int rows;
			s_plugin.ExecuteNonQuery("ALTER TABLE [AGENT_LOGS] DROP COLUMN [USERNAME]", out rows);
			s_plugin.ExecuteNonQuery("DROP TABLE [VENDORS]", out rows);
			s_plugin.ExecuteNonQuery("DELETE FROM [ESEC_CONN_PORTS] WHERE [PORT_NAME] = 'Serial'", out rows);
			Assert.Equal(0, Count("SELECT COUNT(*) FROM [ESEC_CONN_PORTS] WHERE [PORT_NAME] = 'Serial'"));

			DatabaseManager manager = new DatabaseManager();
			// UpdateDatabase succeeds both times, the second time on a database it has already
			// updated.
			Assert.Equal(returnCodes.Success, manager.UpdateDatabase(Database(server)));
			Assert.Equal(returnCodes.Success, manager.UpdateDatabase(Database(server)));
			// A count of 0, rather than Count's -1, shows that the USERNAME column exists again,
			// holding only nulls.
			Assert.Equal(0, Count("SELECT COUNT([USERNAME]) FROM [AGENT_LOGS]"));
			Assert.Equal(0, Count("SELECT COUNT(*) FROM [VENDORS]"));
			// The deleted Serial row of ESEC_CONN_PORTS is restored.
			Assert.Equal(1, Count("SELECT COUNT(*) FROM [ESEC_CONN_PORTS] WHERE [PORT_NAME] = 'Serial'"));
			Assert.Equal(returnCodes.Db_not_exist, manager.UpdateDatabase(Database(server, "OTHER")));
		}

		[Fact]
		public void QueriesRunOnTheConfiguredDatabase()
		{
			NewDatabase();
			int rows;
			Assert.Equal(returnCodes.Success, s_plugin.ExecuteNonQuery("INSERT INTO [VENDORS] ([NAME]) VALUES (N'Acme')", out rows));
			Assert.Equal(1, rows);
			object count;
			Assert.Equal(returnCodes.Success, s_plugin.ExecuteScalar("SELECT COUNT(*) FROM [VENDORS]", out count));
			// The stub's reader turns SQLite's long into an int, so the count compares equal to 1.
			Assert.Equal(1, count);
			Assert.Equal("Acme", Select("SELECT [NAME] FROM [VENDORS]").Rows[0]["NAME"]);
			WriteSettings(NewServerFolder());
			DataTable table;
			// Pointing the settings at a folder that does not exist gives Connect_fail, so each
			// query follows the settings file as it stands now.
			Assert.Equal(returnCodes.Connect_fail, s_plugin.ExecuteSelectQuery("SELECT * FROM [VENDORS]", out table));
		}
	}
}
