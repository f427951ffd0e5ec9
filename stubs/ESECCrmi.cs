// Stand-in for the product's ESECCrmi library: the Data folder, its settings files and the store of agent logs kept while the server can't be reached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using OpCommon;

namespace ESECCrmi
{
	public static class Config
	{
		public static string DataFolder
		{
			get { return Path.Combine(AppContext.BaseDirectory, "Data"); }
		}

		public static string DbSettingsXml
		{
			get { return Path.Combine(DataFolder, "DatabaseSettings.xml"); }
		}

		public static string GeneralSettingsXml
		{
			get { return Path.Combine(DataFolder, "GeneralSettings.xml"); }
		}
	}

	public class CRMIIni
	{
		public string GetProperty(string name)
		{
			return name == "DataDir" ? Config.DataFolder + Path.DirectorySeparatorChar : "";
		}
	}

	/// <summary>
	/// One XML settings file: each property is a child element of the root.
	/// </summary>
	public class SettingsFile
	{
		private readonly string m_path;
		protected XElement m_root;

		protected SettingsFile(string path)
		{
			m_path = path;
			Reload();
		}

		public void Reload()
		{
			m_root = File.Exists(m_path) ? XElement.Load(m_path) : new XElement("Settings");
		}

		public string GetProperty(string name)
		{
			XElement element = m_root.Element(name);
			return element == null ? "" : element.Value;
		}

		protected void Save()
		{
			m_root.Save(m_path);
		}
	}

	public class DatabaseSettings : SettingsFile
	{
		public DatabaseSettings() : base(Config.DbSettingsXml)
		{
		}
	}

	/// <summary>
	/// Keeps the agent log entries that could not be inserted, oldest first, in a file of the Data folder.
	/// </summary>
	public class DatabaseLogs
	{
		private static readonly XmlSerializer m_serializer = new XmlSerializer(typeof(List<AgentLogsEntry>));
		private readonly string m_path = Path.Combine(Config.DataFolder, "DatabaseLogs.xml");
		private List<AgentLogsEntry> m_entries = new List<AgentLogsEntry>();

		public DatabaseLogs()
		{
			if (File.Exists(m_path))
				using (FileStream stream = File.OpenRead(m_path))
					m_entries = (List<AgentLogsEntry>)m_serializer.Deserialize(stream);
		}

		public void AddAgentLog(AgentLogsEntry entry)
		{
			m_entries.Add(entry);
		}

		public AgentLogsEntry GetFirstAgentLog()
		{
			return m_entries.Count > 0 ? m_entries[0] : null;
		}

		public void RemoveAgentLog()
		{
			m_entries.RemoveAt(0);
		}

		public void Save()
		{
			using (FileStream stream = File.Create(m_path))
				m_serializer.Serialize(stream, m_entries);
		}
	}
}

namespace ESECCrmi.Settings
{
	public class GeneralSettings : SettingsFile
	{
		public GeneralSettings() : base(Config.GeneralSettingsXml)
		{
		}

		/// <summary>
		/// Starts a change from the file as it stands now.
		/// </summary>
		public void Begin()
		{
			Reload();
		}

		public void SetProperty(string name, string value)
		{
			m_root.SetElementValue(name, value);
		}

		public void Commit()
		{
			Save();
		}
	}
}
