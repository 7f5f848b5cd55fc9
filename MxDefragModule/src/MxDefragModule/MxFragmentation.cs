/*
 * Runs fragmentation analysis and defragmentation of fixed drives through a native engine context
 * that MydInit creates and MydCleanup releases. Analysis runs the Analyze.MyD script on each
 * enabled drive, reads counts back through macro replacement, and turns them into one Result per
 * drive, rated Alert or Info against the threshold setting. Defragment builds a command line of
 * volume arguments and runs one of two scripts, while Stop and GetProgress can reach the same
 * context from another thread; every access to the context field goes through one lock. Analysis
 * and defragmentation both begin and end with Dispose, so a context lasts for one run and the
 * instance can be reused afterwards.
 */
namespace MxDefragModule
{
	using System;
	using System.Collections.Generic;
	using System.Common.Core;
	using System.Common.Extensions;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using MxDefragModule.Properties;
	using MxDrivePackage;
	using MxTrayPlugIn;

	/// <summary>
	/// Do analysis and defragmentation
	/// </summary>
	public class MxFragmentation : IDisposable
	{
		#region public

		/// <summary>
		/// The finalizer takes the same Dispose path, so a context still held is stopped and
		/// cleaned up when the object is collected.
		/// </summary>
		~MxFragmentation()
		{
			this.Dispose();
		}

		/// <summary>
		/// clean up
		/// </summary>
		public void Dispose()
		{
			// Stop asks a running engine to halt before the context is released.
			this.Stop();
			IntPtr context = IntPtr.Zero;
			// The field is swapped to zero under the lock so Stop and GetProgress see it gone, and
			// MydCleanup then runs outside the lock on the captured value; a second Dispose finds
			// zero and does nothing.
			lock (this._criticalSectionForNativeContext)
			{
				context = this._nativeContext;
				this._nativeContext = IntPtr.Zero;
			}

			if (context != IntPtr.Zero)
			{
				MyDefrag.MydCleanup(context);
			}
		}

		public MxFragmentation()
		{
			// Captures the current culture's group and decimal separators before the Language
			// block below replaces the thread culture; GetProgress and PrivateAnalyze use them to
			// normalize the numbers returned by the native macros.
			var readThousandSeparator = new Function<string>(() => CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator);
			this._thousandSeparator = readThousandSeparator.EndInvoke(readThousandSeparator.BeginInvoke(null, null));

			var readDecimalSeparator = new Function<string>(() => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
			this._decimalSeparator = readDecimalSeparator.EndInvoke(readDecimalSeparator.BeginInvoke(null, null));

			#region Language

			// set language stuff
			CultureInfo tempCultureInfo = null;
			// A culture name may use an underscore, e.g. de_DE becomes de-DE; an unknown name
			// throws inside CreateSpecificCulture, the exception is swallowed, and the thread
			// culture stays as it was.
			var language = InstallConfig.GetValueFromKey("Language");
			if (!string.IsNullOrEmpty(language))
			{
				try { tempCultureInfo = CultureInfo.CreateSpecificCulture(language.Replace("_", "-")); }
				catch (Exception) { }
				if (tempCultureInfo != null)
				{
					Thread.CurrentThread.CurrentCulture = tempCultureInfo;
					Thread.CurrentThread.CurrentUICulture = tempCultureInfo;
				}
			}
			#endregion

			#region General settings

			// Threshold defaults to 10 percent and is clamped to 0..100 by
			// _settings_SettingsChanged; OptimizeAfterwards defaults to false.
			this._settings.Add(
				SettingsID_Threshold,
				MxDefragModuleLanguage.SettingsThreshold,
				(double)10);
			this._settings.Add(
				SettingsID_OptimizeAfterwards,
				MxDefragModuleLanguage.SettingsOptimizeAfterwards,
				false);
			this._settings.SettingsChanged += new Settings.SettingsChangedHandler(this._settings_SettingsChanged);
			#endregion

			// Each fixed drive found at construction gets a setting keyed by its drive letter that
			// is enabled by default; drives that appear later are added by PrivateAnalyze.
			foreach (System.IO.DriveInfo di in this.CheckableDrives)
			{
				// analysis per disk: enabled/disabled
				this._settings.Add(
					MxFragmentation.RootToSettingsId(di.RootDirectory.ToString()),
					MxFragmentation.RootToSettingsKey(di.RootDirectory.ToString()),
					true);
			}
		}

		/// <summary>
		/// check modules
		/// </summary>
		/// <returns>analysis results, or null if there are none</returns>
		public IEnumerable<Result> Analyze()
		{
			// A null drive makes PrivateAnalyze cover every checkable drive.
			return this.PrivateAnalyze(null);
		}

		/// <summary>
		/// check modules
		/// </summary>
		/// <returns>analysis results of the system drive</returns>
		public IEnumerable<Result> AnalyzeSystemDrive()
		{
			// System drive root, e.g. C:\ for a system directory of C:\Windows; it must match
			// DriveInfo.RootDirectory exactly to be analyzed.
			string drive = Path.GetPathRoot(Environment.SystemDirectory);
			var retVal = this.PrivateAnalyze(drive);

			// PrivateAnalyze returns null when no result was produced (drive disabled, not
			// checkable, or parsing failed); callers then still get one Info result saying no
			// defragmentation is needed.
			if (retVal == null)
			{
				retVal = new Result[]
				{
					new Result(
						MxFragmentation.RootToSettingsId(drive),
						MxDefragModuleLanguage.DefragmentNotNecessary,
						string.Empty,
						string.Empty,
						Levels.Info)
				};
			}

			return retVal;
		}

		/// <summary>
		/// start defrag modules
		/// </summary>
		public void DefragSystemDrive()
		{
			string drive = Path.GetPathRoot(Environment.SystemDirectory);
			// System-drive defragmentation never runs the optimizing script.
			this.Defragment(drive, false);
		}

		/// <summary>
		/// start defrag modules
		/// </summary>
		public void Defragment(string driveToDefrag, bool optimizeAfterwards)
		{
			// Releases any context left from an earlier run before the field is replaced below;
			// the closing Dispose releases this run's context once MydRunCommandline returns.
			this.Dispose();

			// The current directory is set to the assembly folder before the engine runs; the
			// script paths are built from the same folder.
			Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string defragScript = "";
			if (optimizeAfterwards)
			{
				defragScript = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DefragmentOptimize.MyD");
			}
			else
			{
				defragScript = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Defragment.MyD");
			}

			// Empty input, or input starting with a null character, runs nothing but still reaches
			// the closing Dispose.
			if (!string.IsNullOrEmpty(driveToDefrag) && !driveToDefrag.StartsWith("\0", StringComparison.Ordinal))
			{
				// multiple drives are separated by '|'
				var splitedDrives = driveToDefrag.Split('|');
				string drives = string.Empty;

                if(splitedDrives != null)
				foreach (string drive in splitedDrives)
				{
					// Each entry becomes a volume argument: C:\ is trimmed to C: and gets a
					// trailing space, a bare D becomes "D: ", so C:\|D yields "-v C: -v D: ".
					string volume = drive.TrimEnd('\\');
					if (volume.Length == 1)
					{
						volume += ": ";
					}
					if (!volume.EndsWith(" "))
					{
						volume += " ";
					}
					drives += "-v " + volume;
				}

				if (drives != System.String.Empty)
				{
					// The context is stored under the lock before MydRunCommandline, which runs
					// outside it, so Stop and GetProgress on another thread can reach the context
					// while the command runs.
					var context = MyDefrag.MydInit();
					if (context != IntPtr.Zero)
					{
						lock (this._criticalSectionForNativeContext)
						{
							this._nativeContext = context;
						}

						// The command line is the volume arguments followed by -r and the quoted
						// script path.
						MyDefrag.MydRunCommandline(context, drives + "-r \"" + defragScript + "\"");
					}
				}
			}
			this.Dispose();
		}

		public string GetRootForResult(Result testResult)
		{
			// Result ids are drive-letter codes from RootToSettingsId, so id 67 maps back to C:\.
			return MxFragmentation.SettingsIdToRoot(testResult.Id);
		}

		/// <summary>
		/// Returns the overall percent complete across zones, or 0 when no context exists or the
		/// macro output cannot be parsed.
		/// </summary>
		public double GetProgress()
		{
			double retVal = 0;
			var readSuccess = false;

			StringBuilder stateCode = new StringBuilder(64);
			double zonePercentage = 0.0;
			var zonesTotal = 0;
			var zoneNumber = 0;

			lock (this._criticalSectionForNativeContext)
			{
				if (this._nativeContext != IntPtr.Zero)
				{
					// The three macros expand, separated by spaces, into a 64-character buffer;
					// reading under the lock keeps Dispose from cleaning up the context during the
					// call.
					MyDefrag.MydReplaceMacros(this._nativeContext, "!ZoneCount! !ZoneNumber! !ProgressPercentage!", stateCode, stateCode.Capacity);
					readSuccess = true;
				}
			}

			if (readSuccess)
			{
				// Exactly three tokens are required; group separators are removed and the local
				// decimal separator is swapped for the invariant one before invariant parsing.
				var values = stateCode.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (values != null && values.Length == 3)
				{
					for (var i = 0; i < values.Length; i++)
					{
						values[i] = values[i].Replace(this._thousandSeparator, string.Empty);
						values[i] = values[i].Replace(this._decimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
					}
					try
					{
						if (int.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out zonesTotal) && int.TryParse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture, out zoneNumber) && double.TryParse(values[2], NumberStyles.Any, CultureInfo.InvariantCulture, out zonePercentage) && zoneNumber > 0 && zonesTotal > 0)
						{
							// Completed zones count fully and the current zone by its percentage:
							// 4 zones with zone 2 at 50 percent gives 1*100/4 + 50/4 = 37.5. A
							// zone number or total of 0 leaves the result at 0.
							retVal = ((zoneNumber - 1) * 100d) / zonesTotal + (zonePercentage / zonesTotal);
						}
					}
					catch (Exception) { }
				}
			}

			return retVal;
		}

		/// <summary>
		/// stop defragment
		/// </summary>
		public void Stop()
		{
			lock (this._criticalSectionForNativeContext)
			{
				if (this._nativeContext != IntPtr.Zero)
				{
					// Does nothing when no context is stored; holding the lock keeps Dispose from
					// clearing and cleaning up the context during the call.
					MyDefrag.MydStop(this._nativeContext, -1);
				}
			}
		}

		/// <summary>
		/// SSD detection; currently no disk is treated as a SSD.
		/// </summary>
		/// <param name="physicalDriveIndex">the physical device index</param>
		/// <returns>always false</returns>
		public bool IsSSD(int physicalDriveIndex)
		{
			return false;
		}

		#region properties

		/// <summary>
		/// Lazy iterator: the MxDriveBackup object is disposed when enumeration finishes or the
		/// enumerator is disposed, and each enumeration reads the disks anew. Only partitions whose
		/// mount point forms a ready, fixed drive with a non-zero size are yielded; a mount point
		/// that DriveInfo rejects is skipped.
		/// </summary>
		public IEnumerable<DriveInfo> CheckableDrives
		{
			get
			{
                using (var db = new MxDriveBackup())
				{
                    foreach (IHarddisk hdd in db.Harddisks)
					{
						if (!this.IsSSD(hdd.PhysicalDeviceIndex))
						{
							foreach (IPartition p in hdd.Partitions)
							{
								DriveInfo di = null;
								try { if (!string.IsNullOrEmpty(p.MountPoint)) { di = new DriveInfo(p.MountPoint); } }
								catch { }
								if (di != null && di.IsReady && di.TotalSize > 0 && di.DriveType == DriveType.Fixed)
								{
									yield return di;
								}
							}
						}
					}
				} //using
			}
		}

		#endregion
		#endregion

		#region internal

		/// <summary>
		/// Setting ids 1 and 2 cannot clash with drive ids, which are letter character codes such
		/// as 67 for C.
		/// </summary>
		internal const long SettingsID_Threshold = 1;

		internal const long SettingsID_OptimizeAfterwards = 2;

		internal Settings _settings = new Settings();

		#endregion internal

		#region private
		/// <summary>
		/// Guards _nativeContext; every read or write of that field goes through this lock.
		/// </summary>
		private readonly object _criticalSectionForNativeContext = new object();
		/// <summary>
		/// Zero when no engine context exists; set by Defragment or PrivateAnalyze and cleared by
		/// Dispose.
		/// </summary>
		private IntPtr _nativeContext = IntPtr.Zero;
		private readonly string _thousandSeparator;
		private readonly string _decimalSeparator;

		/// <summary>
		/// Clamps the threshold into 0..100, e.g. -5 becomes 0 and 150 becomes 100; other ids are
		/// ignored.
		/// </summary>
		private void _settings_SettingsChanged(long id)
		{
			if (id == SettingsID_Threshold)
			{
				double val = (double)this._settings[id];
				if (val < 0)
				{
					this._settings.SetValue(id, (double)0);
				}
				else if (val > 100)
				{
					this._settings.SetValue(id, (double)100);
				}
			}
		}

		/// <summary>
		/// check modules
		/// </summary>
		/// <param name="drive">drive to analyze or NULL for all</param>
		/// <returns>analysis results, or null if there are none</returns>
		private IEnumerable<Result> PrivateAnalyze(string drive)
		{
			// Starts from a released context so the one created in the loop belongs to this
			// analysis.
			this.Dispose();
			string volumeArgument = string.Empty;
			List<Result> report = new List<Result>();

			foreach (DriveInfo di in this.CheckableDrives)
			{
				var drv = di.RootDirectory.ToString();

				// Drive roots compare as exact strings, e.g. C:\ against C:\.
				if (string.IsNullOrEmpty(drive) || drv == drive)
				{
					// Drives mounted after construction get their setting here, enabled by
					// default.
					if (!this._settings.ContainsKey(MxFragmentation.RootToSettingsId(drv)))
					{
						this._settings.Add(
							MxFragmentation.RootToSettingsId(drv),
							MxFragmentation.RootToSettingsKey(drv),
							true);
					}

					// A setting value that is not a bool counts as disabled.
					bool analysisEnabled =
						_settings.ContainsKey(MxFragmentation.RootToSettingsId(drv)) &&
						_settings[MxFragmentation.RootToSettingsId(drv)] is Boolean &&
						(bool)this._settings[MxFragmentation.RootToSettingsId(drv)];

					if (analysisEnabled)
					{

						// Only the drive letter is used: C:\ becomes "-v C: ".
						volumeArgument = string.Format("-v {0}: ", drv[0]);

						bool isSuccess = false;

						long filesAll = 0;
						StringBuilder filesAllBuffer = new StringBuilder(32);

						long filesCompressed = 0;
						StringBuilder filesCompressedBuffer = new StringBuilder(32);

						long filesMFTFragmented = 0;
						StringBuilder filesMFTFragmentedBuffer = new StringBuilder(32);

						long filesNormalFragmented = 0;
						StringBuilder filesNormalFragmentedBuffer = new StringBuilder(32);

						long bytesPerCluster = 0;
						StringBuilder bytesPerClusterBuffer = new StringBuilder(32);

						long systemFileCount = 0;
						long systemFileBytes = 0;

						Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
						string analyzeScript = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Analyze.MyD");

						// The context is created once and reused for every drive in the loop; the
						// script runs and all five macros are read under the lock, so Stop and
						// GetProgress wait until this drive's analysis is done.
						lock (this._criticalSectionForNativeContext)
						{
							if (this._nativeContext == IntPtr.Zero)
							{
								this._nativeContext = MyDefrag.MydInit();
							}

							MyDefrag.MydRunCommandline(this._nativeContext, volumeArgument + "-r \"" + analyzeScript + "\"");

							// Each macro's text goes into its own 32-character buffer and is
							// parsed below.
							MyDefrag.MydReplaceMacros(this._nativeContext, "!FILES202N!", filesAllBuffer, filesAllBuffer.Capacity);
							MyDefrag.MydReplaceMacros(this._nativeContext, "!FILES200N!", filesCompressedBuffer, filesCompressedBuffer.Capacity);
							MyDefrag.MydReplaceMacros(this._nativeContext, "!FILES212N!", filesMFTFragmentedBuffer, filesMFTFragmentedBuffer.Capacity);
							MyDefrag.MydReplaceMacros(this._nativeContext, "!FILES210N!", filesNormalFragmentedBuffer, filesNormalFragmentedBuffer.Capacity);
							MyDefrag.MydReplaceMacros(this._nativeContext, "!BytesPerCluster!", bytesPerClusterBuffer, bytesPerClusterBuffer.Capacity);
							isSuccess = true;
						}

						// parse string and convert to long
						if (isSuccess)
						{
							// Parsing stops at the first value that fails; each value has its
							// group separators stripped and its local decimal separator converted
							// before invariant parsing, e.g. 12.345 under a culture that groups
							// with periods becomes 12345.
							string value = filesAllBuffer.ToString().Replace(this._thousandSeparator, string.Empty);
							value = value.Replace(this._decimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
							if (!long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out filesAll))
							{
								isSuccess = false;
							}
						}

						if (isSuccess)
						{
							string value = filesCompressedBuffer.ToString().Replace(this._thousandSeparator, string.Empty);
							value = value.Replace(this._decimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
							if (!long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out filesCompressed))
							{
								isSuccess = false;
							}
						}

						if (isSuccess)
						{
							string value = filesMFTFragmentedBuffer.ToString().Replace(this._thousandSeparator, string.Empty);
							value = value.Replace(this._decimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
							if (!long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out filesMFTFragmented))
							{
								isSuccess = false;
							}
						}

						if (isSuccess)
						{
							string value = filesNormalFragmentedBuffer.ToString().Replace(this._thousandSeparator, string.Empty);
							value = value.Replace(this._decimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
							if (!long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out filesNormalFragmented))
							{
								isSuccess = false;
							}
						}

						if (isSuccess)
						{
							string value = bytesPerClusterBuffer.ToString().Replace(this._thousandSeparator, string.Empty);
							value = value.Replace(this._decimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
							if (!long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out bytesPerCluster))
							{
								isSuccess = false;
							}
						}


						// On the system drive, pagefile.sys and hiberfil.sys are counted with
						// their sizes; a file whose FileInfo.Length throws, such as one that does
						// not exist, is left out, so systemFileCount ends as 0, 1 or 2.
						if (isSuccess && drv == Path.GetPathRoot(Environment.SystemDirectory))
						{
							string[] systemFiles = new string[]
							{
								drv + "pagefile.sys",
								drv + "hiberfil.sys"
							};

							foreach (string testFile in systemFiles)
							{
								try
								{
									var fileInfo = new FileInfo(testFile);
									systemFileBytes += fileInfo.Length;
									systemFileCount++;
								}
								catch{	}
							}
						} //system files

						if (isSuccess)
						{
							// Both ratios subtract the counted system files from the fragmented
							// counts: with filesMFTFragmented 10, filesAll 90 and no system files,
							// mft is 10; with filesNormalFragmented 30 and filesCompressed 70,
							// allfiles is 30, so both is 20.
							double mft = 100.0 * (filesMFTFragmented - systemFileCount) / (filesMFTFragmented - systemFileCount + filesAll);
							double allfiles = 100.0 * (filesNormalFragmented - systemFileCount) / (filesNormalFragmented - systemFileCount + filesCompressed);
							double both = (mft + allfiles) / 2.0;

							Result result = new Result(
								MxFragmentation.RootToSettingsId(drv),
								string.Format(MxDefragModuleLanguage.FRAGMENTATION_STRING, drv, both.ToString("F0")),
								MxDefragModuleLanguage.DEFRAGMENT_STRING,
								(int)both >= (int)(double)_settings[MxFragmentation.SettingsID_Threshold] ? Levels.Alert : Levels.Info);

							report.Add(result);
						}

					} //enabled
				} //drive?
			}

			// Releases the context shared across the drive loop.
			this.Dispose();
			GC.Collect();

			// An empty report becomes null, which AnalyzeSystemDrive replaces and Analyze passes
			// on.
			if (report.Count <= 0)
			{
				return null;
			}
			return report;
		}

		private static string RootToSettingsKey(string root)
		{
			// Display key from the SettingsDrive format; a null root becomes an empty string.
			return string.Format(MxDefragModuleLanguage.SettingsDrive, root ?? string.Empty);
		}

		private static long RootToSettingsId(string root)
		{
			// The id is the first character's code, so C:\ gives 67; a null or empty root throws
			// ArgumentException. Roots that differ only after the first character share an id.
			if (root == null || root.Length == 0)
			{
				throw new ArgumentException();
			}
			else
			{
				return root[0];
			}
		}

		internal static string SettingsIdToRoot(long id)
		{
			// Inverse of RootToSettingsId for single-letter drive roots: 67 gives C:\.
			return string.Format("{0}:\\", (char)id);
		}
		#endregion
	}
}
