// Stand-in for the Risk of Options settings-menu mod (assembly RiskOfOptions), which can't run here: it keeps the
// options and the icon that a mod registers, and sets a value through an option as the in-game menu would.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
	public static class ModSettingsManager
	{
		public static readonly List<BaseOption> Options = new List<BaseOption>();
		public static Sprite ModIcon { get; private set; }

		public static void AddOption(BaseOption option) { Options.Add(option); }

		public static void SetModIcon(Sprite iconSprite) { ModIcon = iconSprite; }
	}
}

namespace RiskOfOptions.OptionConfigs
{
	public class StepSliderConfig
	{
		public float min, max = 100f, increment = 1f;
		public string formatString = "{0}";
	}
}

namespace RiskOfOptions.Options
{
	public abstract class BaseOption
	{
		public abstract ConfigEntryBase Entry { get; }

		// The value as the menu shows it.
		public abstract string Display { get; }

		// What the player entered.
		public abstract void SetValue(string text);
	}

	public class StepSliderOption : BaseOption
	{
		readonly ConfigEntry<float> entry;
		readonly StepSliderConfig config;

		public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) { entry = configEntry; this.config = config; }

		public override ConfigEntryBase Entry => entry;
		public override string Display => string.Format(CultureInfo.InvariantCulture, config.formatString, entry.Value);

		// Kept within min..max and on a step.
		public override void SetValue(string text)
		{
			var value = Math.Clamp(float.Parse(text, CultureInfo.InvariantCulture), config.min, config.max);
			entry.Value = Math.Min(config.max, config.min + (float)Math.Round((value - config.min) / config.increment) * config.increment);
		}
	}

	public class StringInputFieldOption : BaseOption
	{
		readonly ConfigEntry<string> entry;

		public StringInputFieldOption(ConfigEntry<string> configEntry) { entry = configEntry; }

		public override ConfigEntryBase Entry => entry;
		public override string Display => "\"" + entry.Value + "\"";

		public override void SetValue(string text) { entry.Value = text; }
	}
}
