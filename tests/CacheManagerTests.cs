/*
 * Tests CacheManager's static caches of fonts, pens and solid brushes and its on-disk protocol
 * image cache under the temp folder. Every test stores under one fixed mandate, and the
 * constructor and Dispose both delete that mandate's folder, so each test starts and ends with no
 * files. SavePage stores a blank 40x20 bitmap whose details hold its item id and version 2.1.
 * CachePath rebuilds the expected location as user_{id}\{type}{folder id}\{file}. The clear tests
 * sort the listed names ordinally so that the file system's listing order cannot change the
 * comparisons.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Gartetix.GartetixX.Caches;
using Xunit;


namespace Gartetix.GartetixX.Caches.Tests
{
	/// <summary>
	/// The jobs of CacheManager; one class, so the tests that share its static caches and the temp
	/// folder run one after another.
	/// </summary>
	public class CacheManagerTests : IDisposable
	{
		#region Properties
		/// <summary>
		/// Deleting this mandate's folder removes all test output without touching any other
		/// mandate's folder.
		/// </summary>
		private const int MandateId = 90417;

		/// <summary>
		/// Matches the layout FileTools builds: temp folder, then gartetixXcache, then
		/// mandate_{id}.
		/// </summary>
		private static readonly string MandatePath = Path.Combine(Path.GetTempPath(), "gartetixXcache", "mandate_" + MandateId);
		#endregion Properties

		#region Functions
		public CacheManagerTests()
		{
			// xUnit creates one instance per test, so clearing here removes files left by an
			// earlier run that failed before its Dispose.
			Dispose();
		}

		public void Dispose()
		{
			if (Directory.Exists(MandatePath))
				Directory.Delete(MandatePath, true);
		}

		/// <summary>
		/// Returns the stored details so a test can compare them with what is read back.
		/// </summary>
		private static Tuple<DateTime, string, Version> SavePage(int aUserId, string aCacheFolderType, int aFolderTypeId, string aItemType, int aItemId, DateTime aDate)
		{
			Tuple<DateTime, string, Version> lMetaData = Tuple.Create(aDate, "{\"page\":" + aItemId + "}", new Version(2, 1));

			// Asserting the save here makes a failed save stop the test at this point rather than
			// at a later read.
			using (Bitmap lImage = new Bitmap(40, 20))
				Assert.True(CacheManager.SaveProtocollImageToCache(lImage, MandateId, aUserId, aCacheFolderType, aFolderTypeId, aItemType, aItemId, lMetaData));

			return lMetaData;
		}

		private static string CachePath(int aUserId, string aFolder, string aFileName = "")
		{
			// With the default empty file name, Path.Combine returns the folder itself, so
			// CachePath(1, "") is the user_1 folder.
			return Path.Combine(MandatePath, "user_" + aUserId, aFolder, aFileName);
		}
		#endregion Functions

		#region Tests
		[Fact]
		public void FontCache_SharesOneFontPerStyleUntilFlushed()
		{
			Font lFont = CacheManager.CheckFontCache("DejaVu Sans", 12f, aBold: true);

			// The same name, size and style return the same instance, while a different style
			// returns a different one.
			Assert.Same(lFont, CacheManager.CheckFontCache("DejaVu Sans", 12f, aBold: true));
			Assert.NotSame(lFont, CacheManager.CheckFontCache("DejaVu Sans", 12f));
			Assert.True(lFont.Bold);

			CacheManager.FlushFontCache();

			// After the flush the cache is empty, so the next request builds a new font.
			Assert.Empty(CacheManager.FontCache);
			Assert.NotSame(lFont, CacheManager.CheckFontCache("DejaVu Sans", 12f, aBold: true));
		}

		[Fact]
		public void FontCache_FallsBackOnEmptyNameAndSize_SharesAFontOfAMissingFamily_AndRebuildsANullCache()
		{
			// Nulling the cache checks that CheckFontCache rebuilds it and reports this on
			// standard error, which is redirected so the message can be captured.
			CacheManager.FontCache = null;
			StringWriter lLog = new StringWriter();
			// Kept so the finally block restores standard error even when an assertion fails.
			TextWriter lError = Console.Error;
			Console.SetError(lLog);

			try
			{
				// A blank name and a negative size fall back to the default family and size 10,
				// and that font is then shared with a direct request for those values.
				Font lFont = CacheManager.CheckFontCache(" ", -2f);

				Assert.Equal("Calibri", lFont.OriginalFontName);
				Assert.Equal(10f, lFont.Size);
				Assert.Contains(lFont, CacheManager.FontCache);
				Assert.Same(lFont, CacheManager.CheckFontCache("Calibri", 10f));
				Assert.Contains("FontCache reinitialized.", lLog.ToString());
			}
			finally
			{
				Console.SetError(lError);
			}
		}

		[Fact]
		public void PenCache_SharesOnePenPerColourWidthAndDashUntilFlushed()
		{
			Pen lPen = CacheManager.CheckPenChache(255, 0, 0, 128, 2f, DashStyle.Dash);

			// The ARGB overload and the Color overload reach the same entry, and the dash style is
			// part of the key.
			Assert.Same(lPen, CacheManager.CheckPenChache(Color.FromArgb(255, 0, 0, 128), 2f, DashStyle.Dash));
			Assert.NotSame(lPen, CacheManager.CheckPenChache(Color.FromArgb(255, 0, 0, 128), 2f));
			Assert.Equal(DashStyle.Dash, lPen.DashStyle);

			CacheManager.FlushPenCache();

			Assert.NotSame(lPen, CacheManager.CheckPenChache(255, 0, 0, 128, 2f, DashStyle.Dash));
		}

		[Fact]
		public void SolidBrushCache_SharesOneBrushPerColourUntilFlushed()
		{
			SolidBrush lBrush = CacheManager.CheckSolidBrushChache(255, 10, 20, 30);

			Assert.Same(lBrush, CacheManager.CheckSolidBrushChache(Color.FromArgb(255, 10, 20, 30)));
			// Alpha is part of the key, so 255 and 128 give different brushes.
			Assert.NotSame(lBrush, CacheManager.CheckSolidBrushChache(Color.FromArgb(128, 10, 20, 30)));

			CacheManager.FlushSolidBrushCache();

			Assert.NotSame(lBrush, CacheManager.CheckSolidBrushChache(255, 10, 20, 30));
		}

		[Fact]
		public void SaveProtocollImageToCache_FromAStream_WritesTheJpegAndItsDetails()
		{
			using (MemoryStream lStream = new MemoryStream())
			{
				using (Bitmap lImage = new Bitmap(30, 15))
					lImage.Save(lStream, ImageFormat.Png);

				// Rewinds the stream so the save reads the PNG from its start.
				lStream.Position = 0;
				Assert.True(CacheManager.SaveProtocollImageToCache(lStream, MandateId, 1, "protocol", 5, "page", 1, Tuple.Create(DateTime.Now, "{\"page\":1}", new Version(2, 1))));
			}

			using (Image lCached = Image.FromFile(CachePath(1, "protocol5", "page1.cache")))
			{
				// The input is PNG, but the test expects the .cache file to be stored as JPEG at
				// the same width.
				Assert.Equal(ImageFormat.Jpeg, lCached.RawFormat);
				Assert.Equal(30, lCached.Width);
			}

			// Besides the image, an item has a .cache.state file ending in "|" and the version,
			// and a .json file holding the details string.
			Assert.EndsWith("|2.1", File.ReadAllText(CachePath(1, "protocol5", "page1.cache.state")));
			Assert.Equal("{\"page\":1}", File.ReadAllText(CachePath(1, "protocol5", "page1.json")));
		}

		[Fact]
		public void CheckProtocolImageCache_TellsWhetherTheItemIsCached()
		{
			string lPath;

			Assert.False(CacheManager.CheckProtocolImageCache(MandateId, 1, "protocol", 5, "page", 1, out lPath));

			SavePage(1, "protocol", 5, "page", 1, DateTime.Now);

			Assert.True(CacheManager.CheckProtocolImageCache(MandateId, 1, "protocol", 5, "page", 1, out lPath));
			// The folder name joins type and id ("protocol" and 5 give protocol5); the file name
			// joins item type and id, plus ".cache".
			Assert.Equal(CachePath(1, "protocol5", "page1.cache"), lPath);
			Assert.False(CacheManager.CheckProtocolImageCache(MandateId, 1, "protocol", 5, "page", 2, out lPath));
		}

		[Fact]
		public void GetImageFromProtocolCache_ReadsBackTheImageAndItsDetails_WhenNotOlderThanTheDateAsked()
		{
			// Local kind and milliseconds check that the date survives the state file exactly.
			DateTime lSaved = new DateTime(2026, 3, 4, 5, 6, 7, 891, DateTimeKind.Local);
			SavePage(1, "protocol", 5, "page", 1, lSaved);

			Bitmap lImage;
			Tuple<DateTime, string, Version> lMetaData;

			// Passing the saved date itself counts as fresh, because the item is not older than
			// it.
			Assert.True(CacheManager.GetImageFromProtocolCache(MandateId, 1, "protocol", 5, "page", 1, lSaved, out lImage, out lMetaData));

			using (lImage)
				Assert.Equal(new Size(40, 20), lImage.Size);

			Assert.Equal(lSaved, lMetaData.Item1);
			Assert.Equal(DateTimeKind.Local, lMetaData.Item1.Kind);
			Assert.Equal("{\"page\":1}", lMetaData.Item2);
			Assert.Equal(new Version(2, 1), lMetaData.Item3);
		}

		[Fact]
		public void GetImageFromProtocolCache_WithoutTheImage_ReadsTheDetailsOnly()
		{
			SavePage(1, "protocol", 5, "page", 1, DateTime.Now);

			Bitmap lImage;
			Tuple<DateTime, string, Version> lMetaData;

			// The final false skips loading the image, but the details are still read.
			Assert.True(CacheManager.GetImageFromProtocolCache(MandateId, 1, "protocol", 5, "page", 1, null, out lImage, out lMetaData, false));
			Assert.Null(lImage);
			Assert.Equal("{\"page\":1}", lMetaData.Item2);
		}

		[Fact]
		public void GetImageFromProtocolCache_DropsAStaleItemWithItsThreeFiles()
		{
			DateTime lSaved = DateTime.Now;
			SavePage(1, "protocol", 5, "page", 1, lSaved);

			Bitmap lImage;
			Tuple<DateTime, string, Version> lMetaData;

			// A date one second after the save makes the item stale: the read returns false, nulls
			// both outputs and deletes the .cache, .cache.state and .json files.
			Assert.False(CacheManager.GetImageFromProtocolCache(MandateId, 1, "protocol", 5, "page", 1, lSaved.AddSeconds(1), out lImage, out lMetaData));
			Assert.Null(lImage);
			Assert.Null(lMetaData);
			Assert.Empty(Directory.GetFiles(CachePath(1, "protocol5")));
		}

		[Fact]
		public void ClearProtocolCache_ItemAndItemType_RemoveOnlyTheirOwnFiles()
		{
			SavePage(1, "protocol", 5, "page", 1, DateTime.Now);
			SavePage(1, "protocol", 5, "page", 12, DateTime.Now);
			SavePage(1, "protocol", 5, "note", 1, DateTime.Now);

			// Removing page1 leaves page12, so the match is not a mere prefix of the file name.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1, "protocol", 5, "page", 1));

			Assert.Equal(new[] { "note1.cache", "note1.cache.state", "note1.json", "page12.cache", "page12.cache.state", "page12.json" }, ListFiles(CachePath(1, "protocol5")));

			// An item type with no id removes every page item and leaves the note item.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1, "protocol", 5, "page"));

			Assert.Equal(new[] { "note1.cache", "note1.cache.state", "note1.json" }, ListFiles(CachePath(1, "protocol5")));
		}

		[Fact]
		public void ClearProtocolCache_FolderAndExceptFolder_RemoveOnlyFoldersOfTheirType()
		{
			SavePage(1, "protocol", 5, "page", 1, DateTime.Now);
			SavePage(1, "protocol", 6, "page", 1, DateTime.Now);
			SavePage(1, "protocol", 7, "page", 1, DateTime.Now);
			SavePage(1, "report", 1, "page", 1, DateTime.Now);

			// A type plus a folder id removes only protocol7.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1, "protocol", 7));

			Assert.Equal(new[] { "protocol5", "protocol6", "report1" }, ListFolders(CachePath(1, "")));

			// The seventh argument names a folder to keep: every other protocol folder goes, and
			// the report folder is untouched.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1, "protocol", null, null, null, 6));

			Assert.Equal(new[] { "protocol6", "report1" }, ListFolders(CachePath(1, "")));

			SavePage(1, "protocol", 5, "page", 1, DateTime.Now);

			// With folder 6 also named as the one to keep, protocol6 stays while the re-saved
			// protocol5 is removed.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1, "protocol", 6, null, null, 6));

			Assert.Equal(new[] { "protocol6", "report1" }, ListFolders(CachePath(1, "")));

			// A type alone removes every folder of that type.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1, "protocol"));

			Assert.Equal(new[] { "report1" }, ListFolders(CachePath(1, "")));
		}

		[Fact]
		public void ClearProtocolCache_UserAndMandate_RemoveTheirWholeFolder_AndPassWhenItIsGone()
		{
			SavePage(1, "protocol", 5, "page", 1, DateTime.Now);
			SavePage(2, "protocol", 5, "page", 1, DateTime.Now);

			// Clearing a user deletes only that user's folder, and repeating the call on the
			// missing folder still returns true.
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1));

			Assert.Equal(new[] { "user_2" }, ListFolders(MandatePath));
			Assert.True(CacheManager.ClearProtocolCache(MandateId, 1));

			// Clearing a mandate deletes its whole folder, and the call returns true again once
			// the folder is gone.
			Assert.True(CacheManager.ClearProtocolCache(MandateId));

			Assert.False(Directory.Exists(MandatePath));
			Assert.True(CacheManager.ClearProtocolCache(MandateId));
		}
		#endregion Tests

		#region Helpers
		private static string[] ListFiles(string aPath)
		{
			string[] lNames = Array.ConvertAll(Directory.GetFiles(aPath), Path.GetFileName);
			// The ordinal sort fixes the order for comparing with the expected arrays.
			Array.Sort(lNames, StringComparer.Ordinal);
			return lNames;
		}

		private static string[] ListFolders(string aPath)
		{
			string[] lNames = Array.ConvertAll(Directory.GetDirectories(aPath), Path.GetFileName);
			Array.Sort(lNames, StringComparer.Ordinal);
			return lNames;
		}
		#endregion Helpers
	}
}
