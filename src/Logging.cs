/*
 * Appends pipe-delimited lines to a per-day text file in a subfolder named after
 * ClientSettings.Name, or "Unknown" when no name is set. The base directory is fixed from
 * ClientSettings when the type initializes. One process-wide writer lock serializes every write
 * through LogMessage. Log-point messages use the same writer with a separate directory, and they
 * are echoed to the console once InitLogPoint has turned that on.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalnoLix
{
	public class Logging
	{
		private static string logDirectory = null;
		private static string logPointDirectory = null;
		private static readonly ReaderWriterLock lockObj = new ReaderWriterLock();
		private static bool shouldLogStdOut = false;
		/// <summary>
		/// Runs once, before the first use of the type, so later changes to the ClientSettings
		/// paths are not picked up.
		/// </summary>
		static Logging()
		{
			logDirectory = ClientSettings.GetLogPath();
			logPointDirectory = ClientSettings.GetLogPointPath();
		}

		public static void InitLogPoint(string stdOut)
		{
			bool useStdOut = false;
			// Parseable "true" or "false" wins. Null, empty or unparsable text falls back to
			// ClientSettings.Log_point_to_std_out. Until this method runs, console echo stays off.
			if (!string.IsNullOrEmpty(stdOut) && bool.TryParse(stdOut, out useStdOut))
				shouldLogStdOut = useStdOut;
			else
				shouldLogStdOut = ClientSettings.Log_point_to_std_out;
		}

		public static void LogPointMessage(LogLevel level, string message)
		{
			LogMessage(level, message, null, null, logPointDirectory);
			if (shouldLogStdOut)
            {
				Console.WriteLine($"[nerd.vision] [{level.ToString()}] {message}");
			}
		}

		public static void LogMessage(LogLevel level, string message, string exMessage = null, string stackTrace = null, string customLogDirectory = null)
		{
			try
			{
				// Waits up to Int32.MaxValue milliseconds, about 24.8 days, for exclusive access
				// to the file.
				lockObj.AcquireWriterLock(Int32.MaxValue);

				// The file name uses the local date, while the line timestamp below uses UTC, so
				// lines near midnight can carry a different date from their file.
				string filePath = $"{customLogDirectory ?? logDirectory}\\{(!string.IsNullOrWhiteSpace(ClientSettings.Name) ? ClientSettings.Name : "Unknown")}\\log_{DateTime.Now.ToString("yyyy-MM-dd")}.txt";

				FileInfo fileInfo = new FileInfo(filePath);
				if (!fileInfo.Directory.Exists)
				{
					fileInfo.Directory.Create();
				}

				// Produces timestamp|level|message|exMessage|stackTrace. Null exception fields
				// become empty, which leaves trailing pipes.
				message = $"{DateTime.UtcNow.ToString("yyyy-MM-dd|HH:mm:ss.ffff")}|{level.ToString()}|{message}|{exMessage}|{stackTrace}";
				
				using (StreamWriter logFile = File.AppendText(filePath))
				{
					logFile.WriteLine(message);
				}
			}
			catch (Exception)
			{
				//not allowed to throw error here
			}
			finally
			{
				// Checked because an exception before the lock is acquired leaves it unheld, and
				// releasing an unheld lock would throw.
				if (lockObj.IsWriterLockHeld)
				{
					lockObj.ReleaseWriterLock();
				}
			}
		}
	}
}
