// An example host: loads the plug-in, makes sure its database exists, hands it the agent logs of an XML file and prints the AgentStatus counts it sends back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using ESECCrmi;
using ESECDbOperations;
using OpCommon;
using TalviVan;

namespace Example
{
	/// <summary>
	/// Console host for the plug-in: it takes the AgentStatus lists that the plug-in sends back and
	/// prints one line for each entry.
	/// </summary>
	public class Host : OpCommon.IServiceProvider
	{
		/// <summary>
		/// SendData sets this when an AgentStatus list has been printed, and Main waits on it for
		/// up to 60 seconds.
		/// </summary>
		public readonly ManualResetEvent StatusReceived = new ManualResetEvent(false);

		public void SendData(string protocolName, object data)
		{
			// Sends under any other protocol are ignored and leave the event unset.
			if (protocolName != "AgentStatus")
				return;
			// The data is cast straight to List<AgentStatusEntry>. MessageTimeStamp is an OLE
			// Automation date, and an IsCategoryId of 0 prints as "category" while any other value
			// prints as "port".
			foreach (AgentStatusEntry entry in (List<AgentStatusEntry>)data)
				Console.WriteLine("AgentStatus: {0} {1:yyyy-MM-dd HH:mm} {2} {3}: allowed {4}, blocked {5}", entry.ComputerName,
					DateTime.FromOADate(entry.MessageTimeStamp), entry.IsCategoryId == 0 ? "category" : "port", entry.CategoryPortId,
					entry.AllowedCount, entry.BlockedCount);
			// The event is set only after the whole list is printed, so Main never reports before
			// the output is complete.
			StatusReceived.Set();
		}

		public static int Main(string[] args)
		{
			// Exit codes are 2 for wrong usage, 1 when no status arrives and 0 when one does.
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: Example <agent logs XML file>");
				return 2;
			}
			Host host = new Host();
			DbOperationsPlugin plugin = new DbOperationsPlugin();
			List<string> protocols = new List<string>();
			// The host is passed in as the receiver of SendData, and the plug-in is expected to
			// fill the list with the protocols it handles; the returned bool is ignored.
			plugin.Initialize(host, protocols);

			DatabaseSettings settings = new DatabaseSettings();
			MaintenanceDPBase database = new MaintenanceDPBase();
			// Server and database come from DatabaseSettings.xml, and Windows authentication means
			// no user or password is given.
			database.ServerName = settings.GetProperty("Server");
			database.DatabaseName = settings.GetProperty("Database");
			database.AuthenticationType = AuthenticationType.Windows;
			string version;
			// Only Db_not_exist leads to creating the database; any other result, failure
			// included, goes on to the insert.
			if (plugin.CheckDatabaseStructure(database, false, out version) == returnCodes.Db_not_exist)
				Console.WriteLine("CreateNewDatabase: {0}", plugin.CreateNewDatabase(database));

			List<AgentLogsEntry> logs;
			// The file must hold a List<AgentLogsEntry> in XmlSerializer's default form, with
			// ArrayOfAgentLogsEntry as its root.
			using (FileStream stream = File.OpenRead(args[0]))
				logs = (List<AgentLogsEntry>)new XmlSerializer(typeof(List<AgentLogsEntry>)).Deserialize(stream);
			// When the plug-in has not listed InsertAgentLogs, nothing is sent, the wait times out
			// and the exit code is 1.
			if (protocols.Contains("InsertAgentLogs"))
				plugin.ProcessData("InsertAgentLogs", logs);

			bool received = host.StatusReceived.WaitOne(TimeSpan.FromSeconds(60));
			// The plug-in is uninitialized on every path before the result is reported.
			plugin.Uninitialize();
			if (!received)
				Console.WriteLine("No AgentStatus was received.");
			return received ? 0 : 1;
		}
	}
}
