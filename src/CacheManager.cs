/*
 * Keeps process-wide caches of GDI+ fonts, pens and solid brushes, and stores protocol images with
 * their metadata as files under the temp folder. Font, pen and brush lookups return the first
 * cached object whose properties match the request, and create and add a new one when none
 * matches. Only the font lookup is serialised, by a spin lock on an interlocked flag. Each image
 * is saved as a JPEG-encoded ".cache" file with two side files: a ".cache.state" file holding the
 * date and version, and a ".json" file holding the protocol text. GetImageFromProtocolCache reads
 * all three back and deletes them when the stored date is older than the caller's date.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Gartetix.GartetixX.Log;
using Gartetix.GartetixX.Tools;


namespace Gartetix.GartetixX.Caches
{
	public static class CacheManager
	{
		#region Properties
		/// <summary>
		/// The Flush methods replace this bag with a new empty one.
		/// </summary>
		public static ConcurrentBag<Font> FontCache = new ConcurrentBag<Font>();

		/// <summary>
		/// Lock flag for CheckFontCache: 1 while a call holds the font cache, 0 when it is free.
		/// </summary>
		private static int _fontCacheInUse = 0;

		public static ConcurrentBag<Pen> PenCache = new ConcurrentBag<Pen>();

		public static ConcurrentBag<SolidBrush> SolidBrushCache = new ConcurrentBag<SolidBrush>();
		#endregion Properties

		#region Functions
		/// <summary>
		/// A blank name falls back to "Calibri", and a zero or negative size falls back to 10. A
		/// failed lookup or creation is retried while aRetry is above zero. Once retries run out,
		/// the error is logged and an uncached "Calibri" 10 font is returned, so the method does
		/// not throw from the outer handler.
		/// </summary>
		public static Font CheckFontCache(string aName = "Calibri", float aSize = 10f, bool aBold = false, bool aItalic = false, bool aUnderline = false, bool aStrikethrough = false, int aRetry = 1)
		{
			Font lCache = null;
			// Cleared before each retry so that the finally block does not reset a lock flag that
			// the retry, or another thread, now owns.
			bool lUnLockCache = true;

			if (string.IsNullOrWhiteSpace(aName))
				aName = "Calibri";

			if (aSize <= 0f)
				aSize = 10f;

			try
			{
				// Spins until this call swaps the flag from 0 to 1, giving it exclusive use of
				// FontCache until the flag is reset.
				SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref _fontCacheInUse, 1, 0) == 0);

				if (FontCache == null)
				{
					ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, "CheckFontCache", "FontCache reinitialized.");
					FontCache = new ConcurrentBag<Font>();
				}

				// A font matches only when size, all four style flags and the requested name are
				// equal. For example, ("Arial", 12, bold) matches no "Arial" 12 regular font.
				if (FontCache.Any(s => s.Size == aSize && s.Bold == aBold && s.Italic == aItalic && s.Underline == aUnderline && s.Strikeout == aStrikethrough && s.OriginalFontName == aName))
				{
					try
					{
						lCache = FontCache.FirstOrDefault(s => s.Size == aSize && s.Bold == aBold && s.Italic == aItalic && s.Underline == aUnderline && s.Strikeout == aStrikethrough && s.OriginalFontName == aName);
					}
					catch (Exception)
					{
						// Before recursing, the lock is released because the nested call acquires
						// it again with its own spin.
						if (aRetry > 0)
						{
							ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, "CheckFontCache", string.Format("Getting Font from FontCache failed. Retrying {0}.", aRetry));
							--aRetry;
							lUnLockCache = false;
							Interlocked.Exchange(ref _fontCacheInUse, 0);

							lCache = CheckFontCache(aName, aSize, aBold, aItalic, aUnderline, aStrikethrough, aRetry);
						}
						else
						{
							throw;
						}
					}
				}
				else
				{
					// Regular is 0 and each flag is toggled at most once, so XOR acts as OR here.
					// For example, bold plus italic gives Bold|Italic.
					FontStyle lStyle = FontStyle.Regular;

					if (aBold || aItalic || aUnderline || aStrikethrough)
					{
						if (aBold)
							lStyle ^= FontStyle.Bold;

						if (aItalic)
							lStyle ^= FontStyle.Italic;

						if (aUnderline)
							lStyle ^= FontStyle.Underline;

						if (aStrikethrough)
							lStyle ^= FontStyle.Strikeout;
					}

					// Only a newly created font is added, and only while the lock is held, so two
					// font calls cannot both add the same font.
					lCache = new Font(aName, aSize, lStyle);

					FontCache.Add(lCache);
				}
			}
			catch (Exception lException)
			{
				ErrorLogger.StaticLogger.Log(ErrorLogLevel.Error, "CheckFontCache",
					string.Format("Error while checking FontCache. FontName: {0} | FontSize: {1} | Bold {2} | Italic {3} | Underline {4} | Strikeout {5}", aName ?? "NULL", aSize, aBold, aItalic, aUnderline, aStrikethrough), lException);

				// Each retry lowers aRetry by one. With the default of 1, a failing request is
				// tried twice before the fallback is used.
				if (aRetry > 0)
				{
					ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, "CheckFontCache", string.Format("Retrying {0}.", aRetry));
					--aRetry;
					lUnLockCache = false;
					Interlocked.Exchange(ref _fontCacheInUse, 0);

					lCache = CheckFontCache(aName, aSize, aBold, aItalic, aUnderline, aStrikethrough, aRetry);
				}
				else
				{
					// This fallback font is not added to FontCache.
					lCache = new Font("Calibri", 10f);

					ErrorLogger.StaticLogger.Log(ErrorLogLevel.Debug, "CheckFontCache", string.Format("Returned Fallback-Font: FontName: {0} | FontSize: {1}", lCache.Name, lCache.Size));
				}
			}
			finally
			{
				// Runs on every path where no retry took over, including after the fallback and
				// after a rethrow from the inner handler.
				if (lUnLockCache)
					Interlocked.Exchange(ref _fontCacheInUse, 0);
			}

			return lCache;
		}

		/// <summary>
		/// Only the bag reference is swapped. Fonts already handed to callers are not touched.
		/// </summary>
		public static void FlushFontCache()
		{
			Interlocked.Exchange(ref FontCache, new ConcurrentBag<Font>());
		}

		/// <summary>
		/// Builds the colour from its four ARGB components and delegates to the Color overload.
		/// </summary>
		public static Pen CheckPenChache(int aAlpha, int aRed, int aGreen, int aBlue, float aWidth, DashStyle aDashStyle = DashStyle.Solid)
		{
			return CheckPenChache(Color.FromArgb(aAlpha, aRed, aGreen, aBlue), aWidth, aDashStyle);
		}

		/// <summary>
		/// Matches on colour, width and dash style. Unlike the font cache, this lookup takes no
		/// lock.
		/// </summary>
		public static Pen CheckPenChache(Color aColor, float aWidth, DashStyle aDashStyle = DashStyle.Solid)
		{
			Pen lCache = null;

			if (PenCache.Any(s => s.Color == aColor && s.Width == aWidth && s.DashStyle == aDashStyle))
			{
				lCache = PenCache.FirstOrDefault(s => s.Color == aColor && s.Width == aWidth && s.DashStyle == aDashStyle);
			}
			else
			{
				// The dash style is set after construction because the Pen constructor takes only
				// colour and width.
				lCache = new Pen(aColor, aWidth);
				lCache.DashStyle = aDashStyle;

				PenCache.Add(lCache);
			}

			return lCache;
		}

		public static void FlushPenCache()
		{
			Interlocked.Exchange(ref PenCache, new ConcurrentBag<Pen>());
		}

		public static SolidBrush CheckSolidBrushChache(int aAlpha, int aRed, int aGreen, int aBlue)
		{
			return CheckSolidBrushChache(Color.FromArgb(aAlpha, aRed, aGreen, aBlue));
		}

		/// <summary>
		/// A brush matches on colour alone.
		/// </summary>
		public static SolidBrush CheckSolidBrushChache(Color aColor)
		{
			SolidBrush lCache = null;

			if (SolidBrushCache.Any(s => s.Color == aColor))
			{
				lCache = SolidBrushCache.FirstOrDefault(s => s.Color == aColor);
			}
			else
			{
				lCache = new SolidBrush(aColor);

				SolidBrushCache.Add(lCache);
			}

			return lCache;
		}

		public static void FlushSolidBrushCache()
		{
			Interlocked.Exchange(ref SolidBrushCache, new ConcurrentBag<SolidBrush>());
		}

		/// <summary>
		/// Decodes the stream into a Bitmap, saves it through the Bitmap overload and disposes it
		/// afterwards.
		/// </summary>
		public static bool SaveProtocollImageToCache(MemoryStream aBitmapSteam, int? aMandateId, int aUserId, string aCacheFolderType, int aFolderTypeId, string aItemType, int aItemId, Tuple<DateTime, string, Version> aMetaData)
		{
			bool lResult = true;

			try
			{
				using (Bitmap lBitmap = (Bitmap)Image.FromStream(aBitmapSteam))
					lResult = SaveProtocollImageToCache(lBitmap, aMandateId, aUserId, aCacheFolderType, aFolderTypeId, aItemType, aItemId, aMetaData);
			}
			catch (Exception)
			{
				throw;
			}

			return lResult;
		}

		/// <summary>
		/// The target folder name is the folder type followed by its id, and the image name is the
		/// item type followed by its id. For example, folder "proto" with id 3 and item "page" with
		/// id 5 give "proto3" and "page5.cache". Existing files are deleted before each write, so a
		/// save replaces all three files.
		/// </summary>
		public static bool SaveProtocollImageToCache(Bitmap aImage, int? aMandateId, int aUserId, string aCacheFolderType, int aFolderTypeId, string aItemType, int aItemId, Tuple<DateTime, string, Version> aMetaData)
		{
			bool lResult = true;

			try
			{
				string lPath = aCacheFolderType + aFolderTypeId.ToString();

				string lFilePath;
				// The folder path comes from the out parameter of the existence check.
				if (!FileTools.CheckIfCacheFolderExists(aMandateId, aUserId, lPath, out lFilePath))
					FileTools.CreateGartetixXCacheFolder(aMandateId, aUserId, lPath);

				string lImageName = Path.ChangeExtension(aItemType + aItemId.ToString(), "cache");
				lFilePath = Path.Combine(lFilePath, lImageName);

				if (File.Exists(lFilePath))
					File.Delete(lFilePath);

				// The image is JPEG encoded at quality 90 despite its ".cache" extension. First
				// throws if no JPEG encoder is installed.
				ImageCodecInfo lEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");

				EncoderParameters lEncoderParams = new EncoderParameters(3);
				lEncoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
				lEncoderParams.Param[1] = new EncoderParameter(Encoder.ScanMethod, (byte)EncoderValue.ScanMethodInterlaced);
				lEncoderParams.Param[2] = new EncoderParameter(Encoder.RenderMethod, (byte)EncoderValue.RenderNonProgressive);

				aImage.Save(lFilePath, lEncoder, lEncoderParams);

				// ChangeExtension swaps ".cache" for ".cache.state", so "page5.cache" becomes
				// "page5.cache.state".
				string lMetaFilePath = Path.ChangeExtension(lFilePath, "cache.state");

				if (File.Exists(lMetaFilePath))
					File.Delete(lMetaFilePath);

				// The .state file holds "date|version" as "{0}|{1}", the date in the round-trip
				// format "o"; GetImageFromProtocolCache splits on '|' and parses both parts back.
				File.WriteAllText(lMetaFilePath, string.Format("{0}|{1}", aMetaData.Item1.ToString("o"), aMetaData.Item3.ToString()));

				// Built from the image path, so "page5.cache" becomes "page5.json", which holds
				// the protocol text from Item2.
				lMetaFilePath = Path.ChangeExtension(lFilePath, "json");

				if (File.Exists(lMetaFilePath))
					File.Delete(lMetaFilePath);

				File.WriteAllText(lMetaFilePath, aMetaData.Item2);
			}
			catch (Exception)
			{
				throw;
			}

			return lResult;
		}

		/// <summary>
		/// Returns true only when both the folder and the ".cache" file exist. aTargetPath holds
		/// the full image path whenever the folder exists.
		/// </summary>
		public static bool CheckProtocolImageCache(int? aMandateId, int aUserId, string aCacheFolderType, int aFolderTypeId, string aItemType, int aItemId, out string aTargetPath)
		{
			bool lResult = false;

			try
			{
				string lPath = aCacheFolderType + aFolderTypeId.ToString();

				if (FileTools.CheckIfCacheFolderExists(aMandateId, aUserId, lPath, out aTargetPath))
				{
					string lImageName = Path.ChangeExtension(aItemType + aItemId.ToString(), "cache");
					aTargetPath = Path.Combine(aTargetPath, lImageName);

					lResult = File.Exists(aTargetPath);
				}
			}
			catch (Exception)
			{
				throw;
			}

			return lResult;
		}

		/// <summary>
		/// Deletes the protocol specific Cache.
		/// </summary>
		/// <param name="aMandateId">(int?) The identifier to the Mandate and subfolder for this Cache.</param>
		/// <param name="aUserId">(int?) The identifier to the User and subfolder for this Cache.</param>
		/// <param name="aCacheFolderType">(string) The type descriptor of content stored in the target folder.</param>
		/// <param name="aFolderTypeId">(int?) The identifier to the folder for content stored in this Cache.</param>
		/// <returns>(bool) True: If operation is successful otherwise False.</returns>
		public static bool ClearProtocolCache(int? aMandateId = null, int? aUserId = null, string aCacheFolderType = null, int? aFolderTypeId = null, string aItemType = null, int? aItemId = null, int? aExceptFolderTypeId = null)
		{
			bool lResult = true;

			try
			{
				// A null mandate maps to the folder "mandate_0". The method either deletes
				// something or returns true; every error is rethrown.
				int lMandateId = aMandateId ?? 0;

				string lPath = Path.Combine(Path.GetTempPath(), "gartetixXcache", "mandate_" + lMandateId.ToString());

				// Each argument narrows the scope. Without a user, the whole mandate folder is
				// deleted; without a folder type, the whole user folder is deleted.
				if (aUserId != null)
				{
					lPath = Path.Combine(lPath, "user_" + aUserId);

					if (!string.IsNullOrWhiteSpace(aCacheFolderType))
					{
						// A folder id equal to the except id falls through to the else branch. For
						// example, type "proto" with id 4 and except id 4 deletes "proto1" and
						// "proto2" but keeps "proto4".
						if (aFolderTypeId != null && aFolderTypeId != aExceptFolderTypeId)
						{
							string lTargetPath = Path.Combine(lPath, aCacheFolderType + aFolderTypeId);

							if (Directory.Exists(lTargetPath))
							{
								if (!string.IsNullOrWhiteSpace(aItemType))
								{
									if (aItemId != null)
									{
										string lFileName = aItemType + aItemId;

										foreach (string lFile in Directory.EnumerateFiles(lTargetPath))
										{
											// The name is matched up to the dot after the id, so
											// item "page1" deletes "page1.cache" but not "page12.cache".
											if (Path.GetFileName(lFile).StartsWith(lFileName + "."))
												File.Delete(Path.Combine(lPath, lFile));
										}
									}
									else
									{
										foreach (string lFile in Directory.EnumerateFiles(lTargetPath))
										{
											// With no item id, every file whose name starts with
											// the item type is deleted, so "page" also removes
											// "page12.cache" and "page5.json".
											if (Path.GetFileName(lFile).StartsWith(aItemType))
												File.Delete(Path.Combine(lPath, lFile));
										}
									}
								}
								else
								{
									// With no item type, the whole "type+id" folder is removed
									// recursively.
									Directory.Delete(lTargetPath, true);
								}
							}
						}
						else
						{
							if (Directory.Exists(lPath))
							{
								// When no except id is given, lExceptPath is empty, so every
								// folder starting with the type is deleted.
								string lExceptPath = aExceptFolderTypeId != null ? aCacheFolderType + aExceptFolderTypeId : string.Empty;
								foreach (string lDirectory in Directory.EnumerateDirectories(lPath))
								{
									string[] lDirectoryNames = lDirectory.Split(Path.DirectorySeparatorChar);
									// The folder name is taken after the last directory separator; every folder
									// starting with the type is deleted except the one named type
									// plus the except id.
									if (lDirectoryNames.Any() && lDirectoryNames.Last().StartsWith(aCacheFolderType) && lDirectoryNames.Last() != lExceptPath)
										Directory.Delete(Path.Combine(lPath, lDirectory), true);
								}
							}
						}
					}
					else
					{
						// With a user but no folder type, the whole user folder is deleted.
						if (Directory.Exists(lPath))
							Directory.Delete(lPath, true);
					}
				}
				else
				{
					if (Directory.Exists(lPath))
						Directory.Delete(lPath, true);
				}
			}
			catch (Exception)
			{
				throw;
			}

			return lResult;
		}

		/// <summary>
		/// Returns false and leaves both outputs null when no image exists or the cached copy is
		/// stale. With aGetImage false, only the metadata is read.
		/// </summary>
		public static bool GetImageFromProtocolCache(int? aMandateId, int aUserId, string aCacheFolderType, int aFolderTypeId, string aItemType, int aItemId, DateTime? aCacheLastModifiedDate, out Bitmap aImage, out Tuple<DateTime, string, Version> aMetaData, bool aGetImage = true)
		{
			aImage = null;
			aMetaData = null;
			bool lResult = false;

			try
			{
				string lFilePath;
				if (CheckProtocolImageCache(aMandateId, aUserId, aCacheFolderType, aFolderTypeId, aItemType, aItemId, out lFilePath))
				{
					// Stays MinValue when no ".cache.state" file exists, so any non-null
					// aCacheLastModifiedDate treats the entry as stale.
					DateTime lLastModifiedDate = DateTime.MinValue;
					Version lBuildVersion = null;
					string lProtocolInfo = string.Empty;

					string lMetaFilePath = Path.ChangeExtension(lFilePath, "cache.state");
					string lProtocolFilePath = Path.ChangeExtension(lFilePath, "json");

					if (File.Exists(lMetaFilePath))
					{
						string[] lMetaData = File.ReadAllText(lMetaFilePath).Split('|');

						if (lMetaData != null && lMetaData.Any())
						{
							if (lMetaData.Length >= 1)
							{
								// An unparsable date, or a year before 1900, becomes seven days
								// before now. A version that fails to parse leaves lBuildVersion
								// null.
								if (!DateTime.TryParseExact(lMetaData[0], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lLastModifiedDate) || lLastModifiedDate.Year < 1900)
									lLastModifiedDate = DateTime.Now.AddDays(-7);
							}

							if (lMetaData.Length >= 2)
								Version.TryParse(lMetaData[1], out lBuildVersion);
						}

						lMetaData = null;
					}

					// A stale entry has all three of its files deleted, so the next save starts
					// from an empty slot.
					if (aCacheLastModifiedDate != null && lLastModifiedDate < aCacheLastModifiedDate)
					{
						if (File.Exists(lMetaFilePath))
							File.Delete(lMetaFilePath);

						if (File.Exists(lProtocolFilePath))
							File.Delete(lProtocolFilePath);

						if (File.Exists(lFilePath))
							File.Delete(lFilePath);

						lResult = false;
					}
					else
					{
						if (File.Exists(lProtocolFilePath))
							lProtocolInfo = File.ReadAllText(lProtocolFilePath);

						if(aGetImage)
						{
							// The image is copied into a new Bitmap and the loaded one is
							// disposed. GDI+ keeps a file locked while a Bitmap built from its
							// path is alive, so this lets the file be deleted or overwritten
							// later.
							Bitmap lLoadImage = new Bitmap(lFilePath);
							aImage = new Bitmap(lLoadImage);
							lLoadImage.Dispose();
							lLoadImage = null;
						}

						// The returned tuple has the same layout that SaveProtocollImageToCache
						// writes: date, protocol text, version.
						aMetaData = new Tuple<DateTime, string, Version>(lLastModifiedDate, lProtocolInfo, lBuildVersion);

						lResult = true;
					}
				}
			}
			catch (Exception)
			{
				throw;
			}

			return lResult;
		}
		#endregion Functions
	}
}
