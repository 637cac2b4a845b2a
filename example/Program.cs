/*
 * Draws a page with a filled background, a border and a bold title, using a brush, a pen and a
 * font taken from CacheManager. It encodes the page as PNG into a memory stream and stores it in
 * the protocol cache for user 7 with no mandate, together with a timestamp, a JSON details string
 * and a version. It then checks where the item is cached, reads the image and its details back,
 * clears the user's whole cache and checks the item once more.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Gartetix.GartetixX.Caches;


namespace Gartetix.GartetixX.Example
{
	/// <summary>
	/// Draws a protocol page with shared GDI+ objects, caches it, reads it back and clears the user's cache.
	/// </summary>
	public static class Program
	{
		#region Functions
		public static void Main()
		{
			const int lUserId = 7;

			using (Bitmap lPage = new Bitmap(320, 120))
			using (Graphics lGraphics = Graphics.FromImage(lPage))
			using (MemoryStream lStream = new MemoryStream())
			{
				// The brushes, pen and font come from CacheManager and, unlike the bitmap and
				// graphics, are not placed in using blocks.
				lGraphics.FillRectangle(CacheManager.CheckSolidBrushChache(Color.White), 0, 0, 320, 120);
				lGraphics.DrawRectangle(CacheManager.CheckPenChache(Color.Navy, 2f), 5, 5, 310, 110);
				lGraphics.DrawString("Protocol page 1", CacheManager.CheckFontCache("DejaVu Sans", 14f, aBold: true), CacheManager.CheckSolidBrushChache(Color.Black), 15, 40);

				lPage.Save(lStream, ImageFormat.Png);
				// Rewinds the stream so the save reads the PNG from its first byte rather than
				// from the end left by the write.
				lStream.Position = 0;

				Tuple<DateTime, string, Version> lDetails = Tuple.Create(DateTime.Now, "{\"title\":\"Protocol page 1\"}", new Version(1, 2, 3));
				CacheManager.SaveProtocollImageToCache(lStream, null, lUserId, "protocol", 42, "page", 1, lDetails);
			}

			string lCachePath;
			Console.WriteLine("Cached: {0} ({1})", CacheManager.CheckProtocolImageCache(null, lUserId, "protocol", 42, "page", 1, out lCachePath), lCachePath);

			Bitmap lImage;
			Tuple<DateTime, string, Version> lMetaData;
			// The seventh argument is the date a cached item must not be older than; passing null
			// gives no such date.
			if (CacheManager.GetImageFromProtocolCache(null, lUserId, "protocol", 42, "page", 1, null, out lImage, out lMetaData))
			{
				// The caller disposes the bitmap that the read hands out.
				using (lImage)
					Console.WriteLine("Read back: {0}x{1}, saved {2:o}, version {3}, details {4}", lImage.Width, lImage.Height, lMetaData.Item1, lMetaData.Item3, lMetaData.Item2);
			}

			CacheManager.ClearProtocolCache(null, lUserId);
			Console.WriteLine("Cached after clearing the user: {0}", CacheManager.CheckProtocolImageCache(null, lUserId, "protocol", 42, "page", 1, out lCachePath));
		}
		#endregion Functions
	}
}
