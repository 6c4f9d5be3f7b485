// Stand-in for the BepInEx mod loader (assembly BepInEx), which can't run here: the plug-in attributes and base
// class, configuration entries, the log, and the chainloader that loads a mod folder's plug-ins.
using System;
using System.IO;
using System.Linq;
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

		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public enum DependencyFlags
		{
			HardDependency = 1,
			SoftDependency = 2
		}

		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }

		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }

		// Made from the plug-in's own [BepInPlugin].
		protected BaseUnityPlugin()
		{
			var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile();
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public string SourceName { get; }

		public ManualLogSource(string sourceName) { SourceName = sourceName; }

		public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
		public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
		public void LogError(object data) { Console.WriteLine("[Error  :" + SourceName + "] " + data); }
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		/// <summary>
		/// Every call makes a fresh entry holding the default, and nothing is read from or saved to
		/// a config file, unlike BepInEx, which loads a saved value, keeps one entry per section
		/// and key, and saves on change.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
	}

	public class ConfigDefinition
	{
		public string Section { get; }
		public string Key { get; }

		public ConfigDefinition(string section, string key) { Section = section; Key = key; }
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }

		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }

		public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

		public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public abstract class ConfigEntryBase
	{
		public ConfigDefinition Definition { get; protected set; }
		public ConfigDescription Description { get; protected set; }
		public abstract object BoxedValue { get; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T current;

		public event EventHandler SettingChanged;

		public ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
		{
			Definition = definition;
			Description = description;
			current = defaultValue;
		}

		// Kept inside the description's acceptable values; a change raises SettingChanged.
		public T Value
		{
			get => current;
			set
			{
				if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
				if (Equals(current, value)) return;
				current = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue => current;
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		// Loads the DLLs of the mod folder and adds every [BepInPlugin] class to the one manager object.
		public static void Start(string pluginFolder)
		{
			var manager = new GameObject("BepInEx_Manager");
			UnityEngine.Object.DontDestroyOnLoad(manager);
			// Only the folder's top-level DLLs load and BepInDependency is ignored, so plug-ins
			// start in type order; BepInEx also searches subfolders, starts dependencies first and
			// skips a plug-in missing a hard dependency.
			var assemblies = Directory.GetFiles(pluginFolder, "*.dll").Select(Assembly.LoadFrom).ToArray();
			foreach (var type in assemblies.SelectMany(Types).Where(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
			{
				var info = type.GetCustomAttribute<BepInPlugin>();
				Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
				manager.AddComponent(type);
			}
		}

		static Type[] Types(Assembly assembly)
		{
			try { return assembly.GetTypes(); }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
		}
	}
}
