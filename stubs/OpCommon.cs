// Stand-in for the host service's OpCommon library: the plug-in contract and the agent log types it hands on.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OpCommon
{
	/// <summary>
	/// What a host implements to receive the data that a plug-in sends.
	/// </summary>
	public interface IServiceProvider
	{
		void SendData(string protocolName, object data);
	}

	public interface IPlugin
	{
		string PluginName { get; }
		bool Initialize(IServiceProvider serviceProvider, List<string> usedProtocols);
		object ProcessData(string protocolName, object protocol);
		void Uninitialize();
	}

	public abstract class PluginBase
	{
		private IServiceProvider m_serviceProvider;

		public abstract string PluginName { get; }

		public virtual bool Initialize(IServiceProvider serviceProvider, List<string> usedProtocols)
		{
			m_serviceProvider = serviceProvider;
			return true;
		}

		public abstract object ProcessData(string protocolName, object protocol);

		public virtual void Uninitialize()
		{
			m_serviceProvider = null;
		}

		protected void SendData(string protocolName, object data)
		{
			if (m_serviceProvider != null)
				m_serviceProvider.SendData(protocolName, data);
		}
	}

	public enum MessageTypes
	{
		STEP_LOGGING = 2000,
		CLIENT_REGISTER = 2100,
		CLIENT_HEARTBEAT = 2101
	}

	public class AgentLogsEntry
	{
		public int MessageType { get; set; }
		public double MessageTimeStamp { get; set; }
		public string ComputerName { get; set; } = "";
		public string UserName { get; set; } = "";
		public string DevicePath { get; set; } = "";
		public int RequestedAccess { get; set; }
		public string ApplicationName { get; set; } = "";
		public int ProcessId { get; set; }
		public string CategoryName { get; set; } = "";
		public string DeviceClassName { get; set; } = "";
		public string DeviceClassDescription { get; set; } = "";
		public string DeviceDescription { get; set; } = "";
		public string ConnectionPortName { get; set; } = "";
		public string ProductVendorName { get; set; } = "";
		public string ProductProductId { get; set; } = "";
		public string ProductName { get; set; } = "";
	}

	public class AgentStatusEntry
	{
		public string ComputerName { get; set; } = "";
		public double MessageTimeStamp { get; set; }
		public int CategoryPortId { get; set; }
		public int IsCategoryId { get; set; }
		public int AllowedCount { get; set; }
		public int BlockedCount { get; set; }
	}

	public class Utils
	{
		public static double SafeConvertToDouble(string value)
		{
			double result;
			if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
				return result;
			return 0;
		}

		public string GenerateGUID()
		{
			return Guid.NewGuid().ToString();
		}
	}
}
