namespace MxDefragModule
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Calls into the native defragmentation engine. Every call takes the context that MydInit
	/// returns, and MydCleanup frees it.
	/// </summary>
	internal static class MyDefrag
	{
		#region native code

		private const string MyDefragDll = "MyDefrag.dll";

		[DllImport(MyDefragDll)]
		internal static extern IntPtr MydInit();

		[DllImport(MyDefragDll)]
		internal static extern void MydCleanup(IntPtr context);

		/// <summary>
		/// Runs a script on the volumes of a command line such as "-v C: -r \"Analyze.MyD\"" and
		/// returns when the run ends.
		/// </summary>
		[DllImport(MyDefragDll)]
		internal static extern int MydRunCommandline(IntPtr context, string commandline);

		/// <summary>
		/// Writes the input into output, at most size - 1 characters, with each !MACRO! replaced
		/// by its value.
		/// </summary>
		[DllImport(MyDefragDll)]
		internal static extern int MydReplaceMacros(IntPtr context, string input, StringBuilder output, int size);

		/// <summary>
		/// Asks a run in progress to stop.
		/// </summary>
		[DllImport(MyDefragDll)]
		internal static extern int MydStop(IntPtr context, int timeout);

		#endregion //native code
	}
}
