namespace Gartetix.GartetixX.Log
{
	/// <summary>
	/// The weight of an entry written by the ErrorLogger.
	/// </summary>
	public enum ErrorLogLevel
	{
		Debug,
		Error
	}
}
