/*
 * Runs the command named by the first argument on one MxFragmentation, which is disposed when the
 * command ends. Both defragment commands go through Run, which keeps the engine on a worker thread
 * while this thread prints progress. Any exception ends up here, including one from the worker:
 * the message goes to stderr and the exit code is 1.
 */
namespace MxDefragModule.Example
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using MxTrayPlugIn;

	/// <summary>
	/// Does the tray program's part for the module, and no more: lists, analyzes and defragments
	/// drives.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			try
			{
				using (var fragmentation = new MxFragmentation())
				{
					switch (args.Length > 0 ? args[0] : string.Empty)
					{
						case "drives":
							foreach (var drive in fragmentation.CheckableDrives)
							{
								Console.WriteLine(drive.RootDirectory);
							}
							break;
						case "analyze":
							Print(fragmentation, fragmentation.Analyze());
							break;
						case "analyze-system":
							Print(fragmentation, fragmentation.AnalyzeSystemDrive());
							break;
						case "defrag":
							// args[1] is read on the worker, so a missing drive list throws there,
							// and Run rethrows it to give exit code 1.
							Run(fragmentation, () => fragmentation.Defragment(args[1], args.Length > 2 && args[2] == "optimize"));
							break;
						case "defrag-system":
							Run(fragmentation, fragmentation.DefragSystemDrive);
							break;
						default:
							throw new ArgumentException("usage: drives | analyze | analyze-system | defrag <drives> [optimize] | defrag-system");
					}
				}
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}

		private static void Print(MxFragmentation fragmentation, IEnumerable<Result> results)
		{
			if (results == null)
			{
				Console.WriteLine("no result");
				return;
			}

			foreach (Result result in results)
			{
				Console.WriteLine("{0} {1}: {2} ({3})", fragmentation.GetRootForResult(result), result.Level, result.Text, result.Action);
			}
		}

		/// <summary>
		/// Defragments on a worker thread and prints the progress twice a second until the run
		/// ends; Ctrl+C stops the run.
		/// </summary>
		private static void Run(MxFragmentation fragmentation, Action defragment)
		{
			Exception error = null;
			var worker = new Thread(() =>
			{
				try { defragment(); }
				catch (Exception ex) { error = ex; }
			});
			Console.CancelKeyPress += (sender, e) =>
			{
				// Keeps the process alive, so the stopped run can end and Main still returns
				// normally.
				e.Cancel = true;
				fragmentation.Stop();
			};
			worker.Start();
			// Join returns false every 500 ms while the worker runs, so a run that ends within the
			// first half second prints no progress line.
			while (!worker.Join(500))
			{
				Console.WriteLine("{0:F1} %", fragmentation.GetProgress());
			}

			if (error != null)
			{
				throw error;
			}
		}
	}
}
