// Stands in for the Android API (Android.Content shared preferences) on machines without the Android SDK: kept in <device>/shared_prefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
	public interface ISharedPreferences : IDisposable
	{
		IDictionary<string, object> All { get; }

		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor : IDisposable
	{
		ISharedPreferencesEditor PutString(string key, string value);

		ISharedPreferencesEditor Remove(string key);

		void Apply();

		bool Commit();
	}

	// The file has Android's layout: <map><string name="key">value</string>…</map>.
	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		static readonly object gate = new object();
		readonly string file;

		internal SharedPreferences(string file)
		{
			this.file = file;
		}

		public IDictionary<string, object> All
		{
			get
			{
				lock (gate) return Read().ToDictionary(p => p.Key, p => (object)p.Value);
			}
		}

		public ISharedPreferencesEditor Edit()
		{
			return new Editor(this);
		}

		Dictionary<string, string> Read()
		{
			if (!File.Exists(file))
				return new Dictionary<string, string>();
			// Only string entries are read, so the int, boolean and other typed entries that
			// Android also stores are dropped and lost on the next Write.
			return XDocument.Load(file).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
		}

		void Write(Dictionary<string, string> changes)
		{
			lock (gate)
			{
				Dictionary<string, string> values = Read();
				foreach (KeyValuePair<string, string> change in changes)
				{
					if (change.Value == null)
						values.Remove(change.Key);
					else
						values[change.Key] = change.Value;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				new XDocument(new XElement("map", values.Select(p => new XElement("string", new XAttribute("name", p.Key), p.Value)))).Save(file);
			}
		}

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPreferences preferences;
			readonly Dictionary<string, string> changes = new Dictionary<string, string>();

			internal Editor(SharedPreferences preferences)
			{
				this.preferences = preferences;
			}

			public ISharedPreferencesEditor PutString(string key, string value)
			{
				changes[key] = value;
				return this;
			}

			public ISharedPreferencesEditor Remove(string key)
			{
				changes[key] = null;
				return this;
			}

			public void Apply()
			{
				// Here Apply writes to disk at once; Android's apply writes in the background.
				Commit();
			}

			public bool Commit()
			{
				preferences.Write(changes);
				changes.Clear();
				return true;
			}
		}
	}
}
