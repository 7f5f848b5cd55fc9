// Stand-in for the maker's common library: only the delegate and the InstallConfig reader that
// the module calls.
namespace System.Common.Core
{
	/// <summary>
	/// A method without parameters that returns a value.
	/// </summary>
	public delegate TResult Function<TResult>();
}

namespace System.Common.Extensions
{
	using System.IO;

	/// <summary>
	/// Reads the installation settings: key=value lines of InstallConfig.ini in the program's base
	/// directory.
	/// </summary>
	public static class InstallConfig
	{
		/// <summary>
		/// Returns the value of the first line with that key, or null when the file or key is absent.
		/// </summary>
		public static string GetValueFromKey(string key)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallConfig.ini");
			if (!File.Exists(path))
			{
				return null;
			}

			foreach (string line in File.ReadAllLines(path))
			{
				int separator = line.IndexOf('=');
				if (separator > 0 && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
				{
					return line.Substring(separator + 1).Trim();
				}
			}

			return null;
		}
	}
}
