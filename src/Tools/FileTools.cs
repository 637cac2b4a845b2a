using System.IO;


namespace Gartetix.GartetixX.Tools
{
	/// <summary>
	/// Finds and creates the cache folders under the temp folder:
	/// gartetixXcache\mandate_{id}\user_{id}\{path}, a null mandate being 0.
	/// </summary>
	public static class FileTools
	{
		#region Functions
		/// <summary>
		/// Sets aFolderPath to the cache folder's path whether it exists or not, and returns whether it exists.
		/// </summary>
		public static bool CheckIfCacheFolderExists(int? aMandateId, int aUserId, string aPath, out string aFolderPath)
		{
			aFolderPath = GetCacheFolderPath(aMandateId, aUserId, aPath);

			return Directory.Exists(aFolderPath);
		}

		/// <summary>
		/// Creates the cache folder with its parents.
		/// </summary>
		public static void CreateGartetixXCacheFolder(int? aMandateId, int aUserId, string aPath)
		{
			Directory.CreateDirectory(GetCacheFolderPath(aMandateId, aUserId, aPath));
		}

		private static string GetCacheFolderPath(int? aMandateId, int aUserId, string aPath)
		{
			int lMandateId = aMandateId ?? 0;

			return Path.Combine(Path.GetTempPath(), "gartetixXcache", "mandate_" + lMandateId.ToString(), "user_" + aUserId.ToString(), aPath);
		}
		#endregion Functions
	}
}
