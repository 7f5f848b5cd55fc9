/*
 * Checks the command lines that MxFragmentation hands to the engine, which appends each one to the
 * file named by MYDEFRAG_LOG and adds a "stopped" line when a run is stopped. Each test gets a
 * fresh temporary log, set in the constructor and removed in Dispose. DefragmentAndStop starts a
 * run on a worker and waits up to 100 polls of 50 ms for the log to grow before it stops the run,
 * so every run leaves its command line and then "stopped".
 */
namespace Tests
{
	using System;
	using System.IO;
	using System.Threading;
	using MxDefragModule;
	using Xunit;

	/// <summary>
	/// Runs MxFragmentation on the engine stand-in, which logs each command line to MYDEFRAG_LOG.
	/// </summary>
	public class EngineTests : IDisposable
	{
		public EngineTests()
		{
			Environment.SetEnvironmentVariable("MYDEFRAG_LOG", this._log);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("MYDEFRAG_LOG", null);
			File.Delete(this._log);
		}

		[Fact]
		public void DefragmentRunsTheScriptOnEachDrive()
		{
			string folder = Path.GetDirectoryName(typeof(MxFragmentation).Assembly.Location);

			// Drives are separated by '|' and reduced to their letter, so "C:\\" and "D" both
			// become "-v X:" options. The optimize flag picks DefragmentOptimize.MyD over
			// Defragment.MyD in the assembly's folder.
			this.DefragmentAndStop("C:\\|D", true);
			this.DefragmentAndStop("C:\\|D", false);
			using (var fragmentation = new MxFragmentation())
			{
				// An empty drive list starts no run, so the log keeps exactly four lines.
				fragmentation.Defragment(string.Empty, true);
			}

			Assert.Equal(
				new[]
				{
					"-v C: -v D: -r \"" + Path.Combine(folder, "DefragmentOptimize.MyD") + "\"",
					"stopped",
					"-v C: -v D: -r \"" + Path.Combine(folder, "Defragment.MyD") + "\"",
					"stopped",
				},
				File.ReadAllLines(this._log));
		}

		[Fact]
		public void ProgressLiesWithin0To100AndStopEndsTheRun()
		{
			using (var fragmentation = new MxFragmentation())
			{
				Assert.Equal(0.0, fragmentation.GetProgress());
				var worker = new Thread(() => fragmentation.Defragment("C", false));
				worker.Start();
				double progress = 0;
				for (int wait = 0; wait < 100 && progress <= 0; wait++)
				{
					Thread.Sleep(50);
					progress = fragmentation.GetProgress();
				}

				Assert.InRange(progress, 0.01, 100);
				fragmentation.Stop();
				Assert.True(worker.Join(1000));
				Assert.Equal(0.0, fragmentation.GetProgress());
				Assert.Equal("stopped", File.ReadAllLines(this._log)[1]);
			}
		}

		[Fact]
		public void AnalyzeGivesNullWithoutCountsOrWhenTheDriveIsOff()
		{
			string[] counts = { "FILES202N", "FILES200N", "FILES212N", "FILES210N", "BytesPerCluster" };
			using (var fragmentation = new MxFragmentation())
			{
				Assert.Null(fragmentation.Analyze());
				Assert.Contains("-v /: -r", File.ReadAllText(this._log));

				File.Delete(this._log);
				// The char '/' widens to 47, the id of the root drive's setting. Turning that
				// setting off makes Analyze return null without calling the engine, even when
				// every count is set.
				fragmentation._settings.SetValue('/', false);
				try
				{
					Array.ForEach(counts, name => Environment.SetEnvironmentVariable(name, "10"));
					Assert.Null(fragmentation.Analyze());
				}
				finally
				{
					Array.ForEach(counts, name => Environment.SetEnvironmentVariable(name, null));
				}

				Assert.False(File.Exists(this._log));
			}
		}

		/// <summary>
		/// Starts a run and stops it as soon as the engine has logged its command line.
		/// </summary>
		private void DefragmentAndStop(string drives, bool optimize)
		{
			using (var fragmentation = new MxFragmentation())
			{
				int lines = File.Exists(this._log) ? File.ReadAllLines(this._log).Length : 0;
				var worker = new Thread(() => fragmentation.Defragment(drives, optimize));
				worker.Start();
				for (int wait = 0; wait < 100 && (!File.Exists(this._log) || File.ReadAllLines(this._log).Length == lines); wait++)
				{
					Thread.Sleep(50);
				}

				fragmentation.Stop();
				worker.Join();
			}
		}

		private readonly string _log = Path.GetTempFileName();
	}
}
