using System;


namespace Gartetix.GartetixX.Log
{
	/// <summary>
	/// The program's logger: writes one line an entry to standard error.
	/// </summary>
	public class ErrorLogger
	{
		#region Properties
		/// <summary>
		/// The shared instance the program's classes log through.
		/// </summary>
		public static readonly ErrorLogger StaticLogger = new ErrorLogger();
		#endregion Properties

		#region Functions
		/// <summary>
		/// Writes time, level, source and message, and the exception when one is given, as one line.
		/// </summary>
		public void Log(ErrorLogLevel aLevel, string aSource, string aMessage, Exception aException = null)
		{
			string lLine = string.Format("{0:o} {1} {2}: {3}", DateTime.Now, aLevel, aSource, aMessage);

			if (aException != null)
				lLine += " | " + aException.GetType().FullName + ": " + aException.Message;

			Console.Error.WriteLine(lLine);
		}
		#endregion Functions
	}
}
