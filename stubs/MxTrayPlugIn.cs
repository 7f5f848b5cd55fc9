// Stand-in for the tray program's plug-in API: the settings store and the analysis results that a
// module hands to the tray program.
namespace MxTrayPlugIn
{
	using System.Collections.Generic;

	/// <summary>
	/// How urgent a result is.
	/// </summary>
	public enum Levels
	{
		Info,
		Alert,
	}

	/// <summary>
	/// One finding of an analysis, with the action the tray program offers for it.
	/// </summary>
	public class Result
	{
		public Result(long id, string text, string action, Levels level)
			: this(id, text, action, string.Empty, level)
		{
		}

		public Result(long id, string text, string action, string details, Levels level)
		{
			this.Id = id;
			this.Text = text;
			this.Action = action;
			this.Details = details;
			this.Level = level;
		}

		public long Id { get; }

		public string Text { get; }

		public string Action { get; }

		public string Details { get; }

		public Levels Level { get; }
	}

	/// <summary>
	/// A module's settings, each kept by id with the key the tray program shows for it.
	/// </summary>
	public class Settings
	{
		public delegate void SettingsChangedHandler(long id);

		/// <summary>
		/// Raised by SetValue after the new value is stored.
		/// </summary>
		public event SettingsChangedHandler SettingsChanged;

		public object this[long id]
		{
			get
			{
				return this._values[id];
			}
		}

		public void Add(long id, string key, object value)
		{
			this._keys[id] = key;
			this._values[id] = value;
		}

		public bool ContainsKey(long id)
		{
			return this._values.ContainsKey(id);
		}

		public void SetValue(long id, object value)
		{
			this._values[id] = value;
			this.SettingsChanged?.Invoke(id);
		}

		private readonly Dictionary<long, string> _keys = new Dictionary<long, string>();
		private readonly Dictionary<long, object> _values = new Dictionary<long, object>();
	}
}
