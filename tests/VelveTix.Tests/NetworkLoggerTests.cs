/*
 * These tests check NetworkLogger's level filter and line format by reading its file back after
 * logging; each test instance gets its own file through a new Guid.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VelveTix.Tests
{
	public class NetworkLoggerTests
	{
		readonly string path = Path.Combine(Path.GetTempPath(), "VelveTix.Tests", Guid.NewGuid() + ".txt");

		string[] Lines()
		{
			// FileShare.ReadWrite lets the file be read while another handle may still hold it
			// open for writing; empty entries are dropped.
			using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void EachLevelPassesItsOwnMessagesAndThoseAboveIt()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var logger = new NetworkLogger(path, LogLevel.Verbose);
			foreach (var level in new[] { LogLevel.Verbose, LogLevel.Info, LogLevel.Warning, LogLevel.Error, LogLevel.None })
			{
				// One logger is reused with its level changed each round. The expected list shows
				// that each level passes its own severity and those above it, and that None passes
				// nothing.
				logger._loglevel = level;
				logger.LogError("Core", level + " error", "failed");
				logger.LogWarning("Core", level + " warning", "odd");
				logger.LogInfo("Core", level + " info");
				logger.LogVerbose("Core", level + " verbose");
			}
			// The message is the text after "Info: " up to the first comma; error lines continue
			// with ", Problem:".
			var passed = Lines().Select(line => line.Substring(line.IndexOf("Info: ") + 6).Split(',')[0]);
			Assert.Equal(new[] {
				"Verbose error", "Verbose warning", "Verbose info", "Verbose verbose",
				"Info error", "Info warning", "Info info",
				"Warning error", "Warning warning",
				"Error error" }, passed);
		}

		[Fact]
		public void LinesReachTheNewFileAsTheyAreLogged()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// The leftover line must be gone once the logger is created, and each logged line must
			// be in the file right after its call.
			File.WriteAllText(path, "from an earlier run\n");
			var logger = new NetworkLogger(path, LogLevel.Info);
			Assert.Empty(Lines());

			logger.LogError("Send Abort to Robot", "<RACData/>", "timeout");
			Assert.Matches(@"^Application Name: Send Abort to Robot, TimeMark: .+, Info: <RACData/>, Problem: timeout$", Lines().Single());

			logger.LogInfo("Receiving from Robot", "motionComplete");
			Assert.Matches(@"^Application Name: Receiving from Robot, TimeMark: .+, Info: motionComplete$", Lines()[1]);
		}
	}
}
