namespace PelsaVik.Client.Common.Notifications
{
	/// <summary>
	/// The order fixes the underlying values from 0 to 2, so add new members at the end.
	/// </summary>
	public enum NotificationType
	{
		Information,
		Alert,
		Error
	}
}
