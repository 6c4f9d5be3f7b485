// The host's part, and the project's start: starts the game, lets the chainloader load a mod folder, then reads
// commands from standard input, one a line, and makes the game do what each says (README.md lists them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using EntityStates;
using FathomlessVoidling.Controllers;
using HarmonyLib;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoidlingRework;
using Object = UnityEngine.Object;

static class Program
{
	/// <summary>
	/// Needs exactly one argument, an existing folder, else returns 2; returns 0 once input ends or
	/// a line says quit.
	/// </summary>
	static int Main(string[] args)
	{
		if (args.Length != 1 || !Directory.Exists(args[0]))
		{
			System.Console.Error.WriteLine("usage: dotnet run --project example -- MODFOLDER");
			return 2;
		}
		// Kept by DontDestroyOnLoad, so the scene command, which destroys unkept objects, spares
		// it and its console.
		var game = new GameObject("RoR2Application");
		Object.DontDestroyOnLoad(game);
		game.AddComponent<RoR2Application>();
		// Read again after everything is destroyed, so the last line shows the value the session
		// left.
		var musicVolume = game.AddComponent<RoR2.Console>().FindConVar("volume_music");
		// Plug-ins get Awake and OnEnable inside this call; their Start waits for the first frame
		// that a wait command plays.
		Chainloader.Start(Path.GetFullPath(args[0]));

		string line;
		while ((line = System.Console.ReadLine()) != null)
		{
			System.Console.WriteLine("> " + line);
			var words = Split(line);
			// A line of spaces is skipped, but one holding just "" gives one empty word and
			// reports an unknown command.
			if (words.Count == 0) continue;
			if (words[0] == "quit") break;
			try
			{
				var error = Do(words);
				if (error != null) System.Console.WriteLine("error: " + error);
			}
			catch (Exception e) { System.Console.WriteLine("error: " + e.Message); }
		}
		// True destroys kept objects too, newest first, so every component gets its OnDestroy
		// before exit.
		Engine.DestroyObjects(true);
		System.Console.WriteLine("volume_music = " + musicVolume.GetString());
		return 0;
	}

	// Words are separated by spaces; a word in double quotes may hold spaces.
	static List<string> Split(string line)
	{
		// Example: option "Main Menu" Volume 50 gives four words, Main Menu being one; runs of
		// spaces add no empty words and an unclosed quote runs to the line's end.
		var words = new List<string>();
		var word = new StringBuilder();
		bool quoted = false, any = false;
		foreach (var c in line)
		{
			if (c == '"') { quoted = !quoted; any = true; }
			else if (c == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
			else { word.Append(c); any = true; }
		}
		if (any) words.Add(word.ToString());
		return words;
	}

	// Returns an error message, or null when the command was carried out.
	static string Do(List<string> w)
	{
		// A missing or empty word counts as absent, so "" fails the usage checks like a left-out
		// argument.
		string Arg(int i) => i < w.Count && w[i].Length > 0 ? w[i] : null;
		// For six two-word families the second word joins the key, so "teleporter start" is
		// matched whole; "teleporter" alone falls through to unknown command.
		switch (w[0] + (w.Count > 1 && (w[0] == "teleporter" || w[0] == "body" || w[0] == "simulacrum" || w[0] == "loading" || w[0] == "trial" || w[0] == "run") ? " " + w[1] : ""))
		{
			case "scene":
				if (Arg(1) == null) return "usage: scene NAME";
				// Recorded before loading, which destroys unkept objects and then raises
				// sceneLoaded, so its handlers see the new definition.
				SceneCatalog.mostRecentSceneDef = SceneCatalog.GetSceneDefFromSceneName(w[1]);
				SceneManager.LoadScene(w[1]);
				return null;
			case "wait":
				// Frames, with Start, FixedUpdate, Update and coroutines, run only during this
				// command.
				if (!double.TryParse(Arg(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0) return "usage: wait SECONDS";
				Engine.Run(seconds);
				return null;
			case "teleporter start":
				var teleporter = Teleporter();
				var player = Object.FindObjectOfType<Interactor>() ?? new GameObject("Player").AddComponent<Interactor>();
				teleporter.OnInteractionBegin(player);
				teleporter.RpcClientOnActivated(player.gameObject);
				return null;
			case "teleporter charged":
				Teleporter().FinishCharging();
				return null;
			case "state":
				var stateType = Arg(1) == null ? null : AccessTools.TypeByName(w[1]);
				if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType)) return "usage: state TYPE [OBJECT], with TYPE an entity state's full type name";
				// Each use makes a new machine on a new object; a state type without a
				// parameterless constructor throws into the error line.
				new GameObject(Arg(2) ?? stateType.Name).AddComponent<EntityStateMachine>().SetState((EntityState)Activator.CreateInstance(stateType));
				return null;
			case "body spawn":
				if (Arg(2) == null || w.Skip(3).Any(f => f != "aurelionite" && f != "player")) return "usage: body spawn NAME [aurelionite] [player]";
				// CharacterBody goes last: its Awake, run inside AddComponent, picks up the
				// health, team and inventory components, which would otherwise be null.
				var bodyObject = new GameObject(w[2]);
				bodyObject.AddComponent<HealthComponent>();
				bodyObject.AddComponent<TeamComponent>().teamIndex = w.Contains("player") ? TeamIndex.Player : TeamIndex.Monster;
				bodyObject.AddComponent<Inventory>();
				var body = bodyObject.AddComponent<CharacterBody>();
				// Set before Start, so onBodyStartGlobal at the next frame sees the flag and the
				// buff.
				body.isPlayerControlled = w.Contains("player");
				if (w.Contains("aurelionite")) body.AddBuff(DLC2Content.Buffs.EliteAurelionite);
				return null;
			case "body kill":
				var victim = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b.name == Arg(2));
				if (victim == null) return "usage: body kill NAME, with NAME a living body";
				// Health drops first because Destroy removes the newest component first, so
				// onBodyDestroyGlobal, raised while the health component still exists, finds alive
				// false.
				victim.healthComponent.health = 0f;
				Object.Destroy(victim.gameObject);
				return null;
			case "shrine":
				new GameObject("HalcyoniteShrine").AddComponent<HalcyoniteShrineInteractable>();
				return null;
			case "simulacrum start":
				new GameObject("InfiniteTowerRun").AddComponent<InfiniteTowerRun>();
				return null;
			case "simulacrum end":
				Object.Destroy(Object.FindObjectOfType<InfiniteTowerRun>()?.gameObject);
				return null;
			case "run loops":
				if (!int.TryParse(Arg(2), out var loops) || loops < 0) return "usage: run loops N";
				(Run.instance ?? new GameObject("Run").AddComponent<Run>()).loopClearCount = loops;
				return null;
			case "pause":
				// A destroyed pause screen converts to false, so only a live one stops a new one
				// being made.
				if (!Object.FindObjectOfType<PauseScreenController>()) new GameObject("PauseScreen").AddComponent<PauseScreenController>();
				return null;
			case "unpause":
				Object.Destroy(Object.FindObjectOfType<PauseScreenController>()?.gameObject);
				return null;
			case "loading show":
				// Set before the canvas exists, so its Awake sees a load in progress; each show
				// adds a canvas and Instance names the newest.
				RoR2Application.isLoading = true;
				RoR2Application.loadFinished = false;
				new GameObject("LoadingScreenCanvas").AddComponent<LoadingScreenCanvas>();
				Object.DontDestroyOnLoad(LoadingScreenCanvas.Instance);
				return null;
			case "loading done":
				if (LoadingScreenCanvas.Instance) LoadingScreenCanvas.Instance.OnLoadComplete();
				RoR2Application.isLoading = false;
				RoR2Application.loadFinished = true;
				return null;
			case "trial complete":
				new GameObject("TrialController").AddComponent<TrialController>()._trialControllerState = 2;
				return null;
			case "fathomless":
				if (!int.TryParse(Arg(1), out var phase) || phase < 0 || phase > 2) return "usage: fathomless PHASE (0..2)";
				(FathomlessMissionController.instance ?? new GameObject("FathomlessMissionController").AddComponent<FathomlessMissionController>()).currentPhase = phase;
				return null;
			case "rework":
				if (Arg(1) == null || !int.TryParse(Arg(2), out var rank)) return "usage: rework PHASE RANK";
				VoidlingReworkPlugin.MusicPhase = w[1];
				VoidlingReworkPlugin.MusicRank = rank;
				VoidlingReworkPlugin.ReworkEnabled = true;
				return null;
			case "options":
				foreach (var option in ModSettingsManager.Options)
					System.Console.WriteLine(option.GetType().Name + " [" + option.Entry.Definition.Section + "] " + option.Entry.Definition.Key + " = " + option.Display);
				var icon = ModSettingsManager.ModIcon;
				System.Console.WriteLine(icon ? "icon " + icon.texture.width + "x" + icon.texture.height : "no icon");
				return null;
			case "option":
				// For a slider with min 0, max 100 and increment 5, the value 42 becomes 40.
				var chosen = ModSettingsManager.Options.FirstOrDefault(o => o.Entry.Definition.Section == Arg(1) && o.Entry.Definition.Key == Arg(2));
				if (chosen == null || w.Count != 4) return "usage: option SECTION KEY VALUE, with an option that 'options' lists";
				chosen.SetValue(w[3]);
				return null;
			case "console":
				// Only volume_music is registered; it prints 100 until set.
				var conVar = Arg(1) == null ? null : RoR2.Console.instance?.FindConVar(w[1]);
				if (conVar == null) return "usage: console NAME, with NAME a console variable";
				System.Console.WriteLine(w[1] + " = " + conVar.GetString());
				return null;
		}
		return "unknown command: " + string.Join(" ", w);
	}

	/// <summary>
	/// Destroyed teleporters are skipped, so after a scene load a fresh one is made.
	/// </summary>
	static TeleporterInteraction Teleporter() => Object.FindObjectOfType<TeleporterInteraction>() ?? new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
}
