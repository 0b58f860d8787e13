// Stand-in for the BepInEx mod loader: BaseUnityPlugin with its Logger and Config, the config file
// read from BepInEx/config/<GUID>.cfg (values kept in their acceptable range), and logs written to
// the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		[Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		public string DependencyGUID { get; }
		/// <summary>
		/// The flags argument is dropped in this stub, whereas BepInEx keeps it on the attribute as
		/// Flags.
		/// </summary>
		public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
	}

	public static class Paths
	{
		/// <summary>Where the loader keeps the plug-ins' .cfg files: BepInEx/config beside the game.</summary>
		public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public BepInPlugin Info { get; }
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			Info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(Info.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Bootstrap
{
	/// <summary>The loader: adds each plug-in to its manager object, kept across scene loads, once.</summary>
	public static class Chainloader
	{
		public static GameObject ManagerObject;

		public static T Load<T>() where T : BaseUnityPlugin
		{
			if (!ManagerObject)
			{
				ManagerObject = new GameObject("BepInEx_Manager");
				UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
			}
			return ManagerObject.GetComponent<T>() ?? ManagerObject.AddComponent<T>();
		}
	}
}

namespace BepInEx.Configuration
{
	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }
		public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
		public override object Clamp(object value)
		{
			T v = (T)value;
			return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
		}
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
	}

	public class ConfigEntry<T>
	{
		T value;
		public ConfigDescription Description { get; }
		public T DefaultValue { get; }
		internal ConfigEntry(T defaultValue, ConfigDescription description) { DefaultValue = defaultValue; Description = description; Value = defaultValue; }
		public T Value
		{
			get => value;
			set => this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
		}
	}

	/// <summary>A plug-in's settings, read from its .cfg file ("[Section]" then "Key = value" lines).</summary>
	public class ConfigFile
	{
		readonly Dictionary<string, string> file = new();

		public ConfigFile(string path)
		{
			// A missing file is only skipped, and this stub never writes a .cfg back, whereas
			// BepInEx creates and saves the plug-in's config file as settings are bound.
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith("#") || line.Length == 0) continue;
				if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
				int eq = line.IndexOf('=');
				if (eq > 0) file[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
		{
			ConfigEntry<T> e = new(defaultValue, description);
			// Text is converted with Convert.ChangeType here, so an enum setting throws instead of
			// being read by name as BepInEx does.
			if (file.TryGetValue(section + "." + key, out string s))
				e.Value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
			return e;
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public string SourceName { get; }
		public ManualLogSource(string name) { SourceName = name; }
		void Write(string level, object o) => Logger.Write($"[{level,-7}:{SourceName,10}] {o}");
		public void LogInfo(object o) => Write("Info", o);
		public void LogWarning(object o) => Write("Warning", o);
		public void LogError(object o) => Write("Error", o);
	}

	/// <summary>The loader's log: every line goes to the console and to <see cref="Listeners"/>.</summary>
	public static class Logger
	{
		public static readonly List<Action<string>> Listeners = new() { Console.WriteLine };
		internal static void Write(string line) { foreach (Action<string> l in Listeners.ToArray()) l(line); }
	}
}
