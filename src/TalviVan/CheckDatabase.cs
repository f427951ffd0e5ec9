/*
 * Serializable type that adds no members and reuses every inherited setting.
 */
namespace TalviVan
{
	/// <summary>
	/// Repeated here because the Serializable attribute is not inherited from the base class.
	/// </summary>
	[System.Serializable]
	public class CheckDatabase : MaintenanceDPBase
	{
	}
}
