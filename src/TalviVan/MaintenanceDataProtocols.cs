using System;

namespace TalviVan
{
	/// <summary>
	/// Error classes reported by maintenance protocols; meaningful only when ErrorEncountered is
	/// true.
	/// </summary>
	public enum ErrorType
	{
		CannotConnectToServer,
		DatabaseNotFound,
		CannotDeleteDatabase,
		CannotCreateDatabase,
		CannotCreateDatabaseStructure,
		CannotCreateTable,
		CannotUpdateTable,
		CannotCompactDatabase,
		CannotDetachDatabase,
		SourceDatabaseArleadyExists
	}
	/// <summary>
	/// Base protocol for common returned informations over all maintenance protocols 
	/// </summary>
	[Serializable]
	public class MaintenanceDPReturnBase
	{
		#region Public Interface

		///<summary>
		/// A boolean value indicating if any error was encountered during the protocol execution
		///</summary>
		public bool ErrorEncountered
		{
			get { return m_errorEncountered; }
			set { m_errorEncountered = value; }
		}

		///<summary>
		/// The class of the encountered error if the member ErrorEncountered is true
		///</summary>
		public ErrorType ErrorType
		{
			get { return m_errorType; }
			set { m_errorType = value; }
		}

		#endregion

		#region Construction/Destruction

		/// <summary>
		/// Public constructor
		/// </summary>
		public MaintenanceDPReturnBase()
		{
			// A new result starts with no error; ErrorType then holds its default and must be
			// ignored.
			m_errorEncountered = false;
		}

		#endregion

		private bool m_errorEncountered;
		private ErrorType m_errorType;
	}

	/// <summary>
	/// Methods to check the database structure and/or existance
	/// </summary>
	[Serializable]
	public class CheckDatabaseReturn : MaintenanceDPReturnBase
	{
		#region Public Interface

		///<summary>
		/// A boolean value indicating if the database exists on the targeted server
		///</summary>
		public bool DatabaseExists
		{
			get { return m_databaseExists; }
			set { m_databaseExists = value; }
		}

		///<summary>
		/// A boolean value indicating if the database structure is ok (if the whole database structure members were found in the target database)
		/// If the DatabaseExists member is false, no structure check is made, as there is nothing to check, in this case StructureOk will be false too.
		///</summary>
		public bool StructureOk
		{
			get { return m_structureOk; }
			set { m_structureOk = value; }
		}

		#endregion

		#region Construction/Destruction

		/// <summary>
		/// Public constructor
		/// </summary>
		public CheckDatabaseReturn()
		{
		}

		#endregion

		#region Private members

		private bool m_databaseExists;

		private bool m_structureOk;

		#endregion
	}

	/// <summary>
	/// None is the default value; the plug-in sets only SQLServer or Windows.
	/// </summary>
	public enum AuthenticationType
	{
		None,
		SQLServer,
		Windows
	}
}
