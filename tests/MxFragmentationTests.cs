// The tests share InstallConfig.ini and the process environment, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using MxDefragModule;
	using MxTrayPlugIn;
	using Xunit;

	public class MxFragmentationTests
	{
		[Fact]
		public void RegistersSettingsAndKeepsTheThresholdWithin0To100()
		{
			using (var fragmentation = new MxFragmentation())
			{
				// The defaults are a threshold of 10.0 and no optimizing after a run.
				Assert.Equal(10.0, fragmentation._settings[MxFragmentation.SettingsID_Threshold]);
				Assert.Equal(false, fragmentation._settings[MxFragmentation.SettingsID_OptimizeAfterwards]);

				// SetValue stores 150 and then raises SettingsChanged, so the 100 read back is
				// written during that event; -5 likewise becomes 0.
				fragmentation._settings.SetValue(MxFragmentation.SettingsID_Threshold, 150.0);
				Assert.Equal(100.0, fragmentation._settings[MxFragmentation.SettingsID_Threshold]);
				fragmentation._settings.SetValue(MxFragmentation.SettingsID_Threshold, -5.0);
				Assert.Equal(0.0, fragmentation._settings[MxFragmentation.SettingsID_Threshold]);
			}
		}

		[Fact]
		public void EachCheckableDriveHasAnEnabledSetting()
		{
			using (var fragmentation = new MxFragmentation())
			{
				var roots = fragmentation.CheckableDrives.Select(drive => drive.RootDirectory.ToString()).ToList();

				Assert.Contains("/", roots);
				// root[0] is a char that widens to the long id, so "/" is read under id 47, and
				// each such setting starts enabled.
				Assert.All(roots, root => Assert.Equal(true, fragmentation._settings[root[0]]));
			}
		}

		[Theory]
		[InlineData("de_DE", "de-DE")]
		[InlineData("xx_XX", "en-US")]
		public void LanguageOfInstallConfigSetsTheThreadCulture(string language, string expected)
		{
			string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallConfig.ini");
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
			try
			{
				// en-US is set first, so for the unknown xx_XX the check holds whether the
				// constructor falls back to en-US or leaves the culture alone.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				File.WriteAllText(config, "Language=" + language + "\n");

				new MxFragmentation().Dispose();

				Assert.Equal(expected, Thread.CurrentThread.CurrentCulture.Name);
			}
			finally
			{
				// InstallConfig.ini sits in the shared base directory, so it is deleted and both
				// cultures are restored even when an assertion fails.
				File.Delete(config);
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = uiCulture;
			}
		}

		[Fact]
		public void GetRootForResultGivesTheDriveOfTheResult()
		{
			using (var fragmentation = new MxFragmentation())
			{
				// The result id is the drive letter, so 'C' (67) maps back to the root "C:\\".
				Assert.Equal("C:\\", fragmentation.GetRootForResult(new Result('C', "text", "action", Levels.Info)));
			}
		}
	}
}
