/*
 * Holds server connection details and a maintenance schedule as plain fields behind get/set
 * properties, with no validation or derived values. Because it is marked Serializable, its private
 * fields are the serialized state, so renaming or removing one changes what a formatter writes and
 * reads back.
 */
using System;

namespace TalviVan
{
	[Serializable]
	public class MaintenanceDPBase
	{
		private string				m_serverName;
		private	AuthenticationType	m_authenticationType;
		private string				m_userName;
		private string				m_password;
		private string				m_databaseName;
		/// <summary>
		/// These three values are stored as raw codes and counts, and no setter checks them, so
		/// zero or negative values pass through unchanged.
		/// </summary>
		private int					m_maintenanceType;
		private int					m_maintenanceIntervalValue;
		private int					m_maintenanceIntervalUnits;

		public string ServerName
		{
			set { m_serverName = value; }
			get { return m_serverName; }
		}

		public AuthenticationType AuthenticationType
		{
			set { m_authenticationType = value; }
			get { return m_authenticationType; }
		}

		public string UserName
		{
			set { m_userName = value; }
			get { return m_userName; }
		}

		public string Password
		{
			set { m_password = value; }
			get { return m_password; }
		}

		public string DatabaseName
		{
			set { m_databaseName = value; }
			get { return m_databaseName; }
		}

		public int MaintenanceType
		{
			set { m_maintenanceType = value; }
			get { return m_maintenanceType; }
		}

		public int MaintenanceIntervalValue
		{
			set { m_maintenanceIntervalValue = value; }
			get { return m_maintenanceIntervalValue; }
		}

		public int MaintenanceIntervalUnits
		{
			set { m_maintenanceIntervalUnits = value; }
			get { return m_maintenanceIntervalUnits; }
		}
	}
}
