namespace TalviVan
{
	/// <summary>
	/// Adds no members, so it serializes exactly the inherited fields.
	/// </summary>
	public class CheckDatabase : MaintenanceDPBase
	{
	}
}
