/*
 * Replaces the game's music with audio files from the plugin folder, played through NAudio, and
 * chooses each track from settings.xml by scene, boss phase, after-boss state, Simulacrum, loop
 * count, loading screens and Halcyon shrine fights. Awake parses the settings into Music entries,
 * resolves reflected game and plugin members, fills a table that maps entity state type names to
 * handlers, and installs Harmony postfixes. State changes, teleporter events, scene loads and
 * timed polls then update the shared flags (bossActive, afterBossPhase, currentPhase with its
 * phaseRank) and call PickOutMusic. PickOutMusic filters candidates by priority, PlayFrom picks
 * one by the randomization mode, and the PlayMusic coroutine fades out the old track and builds a
 * HybridTrack or ChainTrack. Those providers stream from disk while a background thread decodes
 * the looped part for a seamless seam.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using UnityEngine;
using UnityEngine.SceneManagement;
using EntityStates;
using RoR2;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace OriginalSoundTrack
{
	/// <summary>
	/// The options library is the only hard dependency; the soft ones only order loading when
	/// present, and their types are reached by name strings or reflection below, so the plugin
	/// still loads without them.
	/// </summary>
	[BepInPlugin("com.selvalix.mixedost", "Mixed_OST", "1.0.2")]
	[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency("com.Viliger.EnemiesReturns", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("Nuxlar.FathomlessVoidling", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.Nuxlar.UmbralMithrix", BepInDependency.DependencyFlags.SoftDependency)]
	public class OriginalSoundTrack : BaseUnityPlugin
	{
		/// <summary>
		/// Set first thing in Awake; the static Harmony postfixes reach the plugin through it and
		/// do nothing while it is null.
		/// </summary>
		internal static OriginalSoundTrack Instance;
		/// <summary>
		/// The outermost provider handed to the output device, rebuilt for every track; PlayMusic
		/// and SilenceMusic call its fade-out before switching, and it is null until the first
		/// track starts.
		/// </summary>
		FadeInOutSampleProvider fader;
		NAudio.Wave.WaveOutEvent outputDevice;
		/// <summary>
		/// The HybridTrack or ChainTrack now playing; FixedUpdate checks it to notice a once-only
		/// track that has ended, and failures clear it.
		/// </summary>
		ISampleProvider currentSong;
		/// <summary>
		/// The second file of the chain now playing; PlayMusic treats a request for that file as
		/// already playing, so a chained track is not restarted when its second file is picked.
		/// </summary>
		string currentChainTarget;
		/// <summary>
		/// Volatile because the PlaybackStopped handler can run on the device's playback thread
		/// while FixedUpdate reads and clears it on the main thread.
		/// </summary>
		volatile bool playbackFailed;
		/// <summary>
		/// The last file that failed; FixedUpdate retries selection only when the failing file
		/// differs from it, so one broken file cannot cause an endless retry loop.
		/// </summary>
		string lastFailedSong;
		VolumeSampleProvider volumeProvider;
		/// <summary>
		/// Set only when the pause screen paused music that was playing, so closing the pause
		/// screen resumes only what it paused.
		/// </summary>
		bool songPaused;
		ConfigEntry<float> globalMusicVolume;
		/// <summary>
		/// Used by the shuffleonce mode to pick a random start only once; every change of music
		/// context resets it, so the next selection draws a fresh random start.
		/// </summary>
		public bool hasshuffled;
		postbossmusicmode postbossmusic;
		randomizationmodelist randomizationmode;
		/// <summary>
		/// The &lt;settings&gt; root element; it stays null when settings.xml is missing or fails
		/// to load.
		/// </summary>
		XmlElement settings;
		Texture2D modIconTexture;
		/// <summary>
		/// Non-empty .mp3/.wav files of the music folder, without loop-part files. When it ends up
		/// empty, Awake returns before creating the output device, so PickOutMusic and Update
		/// return at once from then on.
		/// </summary>
		FileInfo[] soundFiles = new FileInfo[0];
		/// <summary>
		/// Entries from settings.xml plus the injected Aurelionite entries; an entry whose file
		/// wasn't found keeps fullName null and is skipped by every selection.
		/// </summary>
		List<Music> musics = new List<Music>();
		/// <summary>
		/// bossActive steers selection toward boss-flagged tracks and afterBossPhase toward
		/// afterboss-flagged ones; both are reset when a new stage loads.
		/// </summary>
		public bool bossActive, afterBossPhase;
		// Whether a Halcyon shrine fight with an Aurelionite-empowered Halcyonite is going on (polled in FixedUpdate).
		public bool halcyonActive;
		/// <summary>
		/// Countdown in fixed-step seconds until the next Halcyon check; FixedUpdate refills it
		/// with 0.5.
		/// </summary>
		float halcyonPoll;
		/// <summary>
		/// Set by the Simulacrum run patches; while set (and no loading screen is up) phase tracks
		/// are skipped and only simulacrum-flagged entries are chosen.
		/// </summary>
		public bool simulacrumactive;
		/// <summary>
		/// Recomputed on each new stage as loopClearCount &gt;= postloopamount; with
		/// enableatloop="1", post-loop variants start after the first loop, and with the attribute
		/// absent (0) the comparison is true from the first stage.
		/// </summary>
		public bool playerhaslooped;
		/// <summary>
		/// The path last requested, the "&lt;silence&gt;" marker, or null after a failure or a
		/// finished track; PlayMusic and PlayFrom compare against it so the same file is not
		/// restarted.
		/// </summary>
		string currentSongFullName = string.Empty;
		/// <summary>
		/// The chosen entry's own volume; UpdateVolume multiplies it with the global slider.
		/// </summary>
		float currentMusicVolume = 1.0f;
		/// <summary>
		/// Lower-cased scene names from loopscenes; post-loop variants are wanted only when
		/// EffectiveScene equals one of them exactly.
		/// </summary>
		string[] storedloopstages;
		int postloopamount;
		/// <summary>
		/// The playextratracks setting; extratracksfrfr below is the live state that selection
		/// compares each entry's isextratrack flag with.
		/// </summary>
		public bool extratracksenabled;
		public bool extratracksfrfr;
		/// <summary>
		/// Counts Judgement wave starts in the current stage; it is reset on every scene load and
		/// at the Judgement boss spawn.
		/// </summary>
		public int JudgementWaveCounter;
		/// <summary>
		/// The loop flag for a file with no settings entry (a random pick); entries use their own
		/// loop attribute instead.
		/// </summary>
		bool shouldLoop = true;
		/// <summary>
		/// Position in the candidate list for the off and shuffleonce modes; reset to 0 whenever
		/// the music context changes.
		/// </summary>
		public int listtracker;
		/// <summary>
		/// The game's volume_music value saved once the console exists, so OnDestroy can restore
		/// it; empty means not captured yet.
		/// </summary>
		string oldMusicVolume = string.Empty;
		/// <summary>
		/// Lower-cased name of the scene last loaded; scene tests and matching compare against
		/// this.
		/// </summary>
		string currentScene = string.Empty;
		System.Random rnd = new System.Random();
		/// <summary>
		/// The SceneDef index of the last stage; a scene load with the same index is treated as a
		/// reload of the same stage, not a new one.
		/// </summary>
		SceneIndex lastStageIndex = SceneIndex.Invalid;
		// The current boss phase as tracks are labelled in settings.xml (phase="...") and its rank.
		// Ranks: 1 = boss active, 5 = ritual, 10*n = boss phase n, 100 = after the fight. Higher ranks win.
		// A phase with no tracks of its own falls back to the boss's generic tracks when phaseFallbackBoss is set.
		public string currentPhase;
		/// <summary>
		/// Only rises within a stage (each setter returns when its rank is not higher) until
		/// ResetEncounterState sets it back to 0.
		/// </summary>
		int phaseRank = 0;
		/// <summary>
		/// Copied from the last SetPhase call; PickOutMusic reads it when the current phase has no
		/// tracks of its own.
		/// </summary>
		bool phaseFallbackBoss = true;
		/// <summary>
		/// Example: Mithrix phase 2 (rank 20) replaces phase 1 (rank 10), but nothing below 100 can
		/// replace the after-fight state.
		/// </summary>
		const int RankBossStart = 1, RankRitual = 5, RankAfter = 100;
		/// <summary>
		/// Phase 3 gives 30, so the Aurelionite sub-phase at 31 outranks it while phase 4 at 40
		/// still outranks that.
		/// </summary>
		static int RankForPhase(int n) { return 10 * n; }

		/// <summary>
		/// True while the loading screen is shown; it makes EffectiveScene read "loadingbasic" and
		/// keeps phase, Halcyon, boss and after-boss selection out of loading music.
		/// </summary>
		bool loadingActive;
		/// <summary>
		/// Counts Voidling body spawns that carry no phase marker in their name; OnVoidlingSpawn
		/// uses it to guess the phase.
		/// </summary>
		int voidSpawnCount;
		/// <summary>
		/// Phase labels shared by the injected entries and phase="..." values in settings.xml.
		/// </summary>
		const string AurelionitePhase = "3-aurelionite";
		const string GoldshoresAurelionitePhase = "goldshores-aurelionite";
		ConfigEntry<string> aurelioniteTrack;
		ConfigEntry<float> aurelioniteVolume;
		Music aurelioniteMusic;
		ConfigEntry<string> goldshoresAurelioniteTrack;
		ConfigEntry<float> goldshoresAurelioniteVolume;
		Music goldshoresAurelioniteMusic;

		/// <summary>
		/// Example: while loading, an entry with scenes="loadingbasic" matches even though
		/// currentScene may already name the next stage.
		/// </summary>
		string EffectiveScene => loadingActive ? "loadingbasic" : currentScene;

		/// <summary>
		/// The order matters: settings and files first, then the output device, then reflection,
		/// handlers and patches (the loading canvas patches need the reflected type), then events
		/// and a manual call for the scene already loaded.
		/// </summary>
		public void Awake()
		{
			Instance = this;
			// Subscribed before the no-files check, so it still fires without audio; PickOutMusic
			// then returns at once because no output device exists.
			TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterFinished;
			var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var musicPath = dir;

			// Stored as a percentage from 0 to 100; UpdateVolume divides it by 100.
			globalMusicVolume = Config.Bind("General", "Volume", 40f, new ConfigDescription("The volume of the More OSTs Mod music. KEEP THE GAME'S MUSIC VOLUME AT 0!!!", new AcceptableValueRange<float>(0, 100)));
			// A failure of the options menu is only logged; the config entries still work from the
			// config file.
			try
			{
				ModSettingsManager.AddOption(new StepSliderOption(globalMusicVolume, new StepSliderConfig() { min = 0, max = 100, increment = 1, formatString = "{0:0}%" }));
				LoadModIcon();
			}
			catch (Exception e) { Logger.LogWarning("Risk of Options setup failed: " + e.Message); }

			// Moving the slider rescales the current track at once through its
			// VolumeSampleProvider.
			globalMusicVolume.SettingChanged += (a, b) => UpdateVolume();

			// An empty value means the injected entry is not created and only settings.xml entries
			// with the matching phase can play.
			aurelioniteTrack = Config.Bind("False Son", "AurelioniteTrack", "", "File name of a track in this mod's music folder (e.g. MyTrack.mp3) to play in False Son's phase 3 once Aurelionite joins the fight. Empty = only phase=\"3-aurelionite\" entries in settings.xml are used; with neither, the phase 3 music keeps playing.");
			aurelioniteVolume = Config.Bind("False Son", "AurelioniteTrackVolume", 0.6f, "Volume of that track (same scale as the volume=\"...\" values in settings.xml).");
			goldshoresAurelioniteTrack = Config.Bind("Gilded Coast", "AurelioniteTrack", "", "File name of a track in this mod's music folder (e.g. MyTrack.mp3) to play in the Gilded Coast from when Aurelionite spawns until she is defeated (then the Gilded Coast music, or an afterboss=\"true\" goldshores track, returns). Empty = only phase=\"goldshores-aurelionite\" entries in settings.xml are used; with neither, the Gilded Coast music keeps playing.");
			goldshoresAurelioniteVolume = Config.Bind("Gilded Coast", "AurelioniteTrackVolume", 0.6f, "Volume of that track (same scale as the volume=\"...\" values in settings.xml).");
			try
			{
				ModSettingsManager.AddOption(new StringInputFieldOption(aurelioniteTrack));
				ModSettingsManager.AddOption(new StringInputFieldOption(goldshoresAurelioniteTrack));
			}
			catch (Exception e) { Logger.LogWarning("Risk of Options setup failed: " + e.Message); }
			// Any change to a track name or volume rebuilds both injected entries, removing the
			// previous ones first.
			aurelioniteTrack.SettingChanged += (a, b) => SetUpAurelioniteTrack();
			aurelioniteVolume.SettingChanged += (a, b) => SetUpAurelioniteTrack();
			goldshoresAurelioniteTrack.SettingChanged += (a, b) => SetUpAurelioniteTrack();
			goldshoresAurelioniteVolume.SettingChanged += (a, b) => SetUpAurelioniteTrack();

			try
			{
				var xmlDocument = new XmlDocument();
				// No resolver, so the document loads without fetching external DTDs or entities.
				xmlDocument.XmlResolver = null;
				// A missing or malformed file throws into the catch below, leaving musics empty so
				// selection falls through to random files.
				xmlDocument.Load(dir + "/settings.xml");
				settings = xmlDocument["settings"];

				// Absent or anything but "true" (any case) means files without an entry play once.
				shouldLoop = settings["loop"] != null && settings["loop"].InnerText.ToLower() == "true";

				// Unparsable or missing values keep the defaults: extra tracks off, aftertptracks
				// silence and randomization off, the first members of their enums.
				if (settings["playextratracks"] != null && bool.TryParse(settings["playextratracks"].InnerText, out bool result)) { extratracksenabled = result; }
				if (settings["aftertptracks"] != null && Enum.TryParse(settings["aftertptracks"].InnerText, true, out postbossmusicmode post)) postbossmusic = post;
				if (settings["randomization"] != null && Enum.TryParse(settings["randomization"].InnerText, true, out randomizationmodelist rand)) randomizationmode = rand;
				// The music folder can live elsewhere; if it yields no files, the plugin folder is
				// searched again after the catch.
				if (settings["music-path"] != null) musicPath = settings["music-path"].InnerText;

				soundFiles = SearchForAudioFiles(musicPath);

				if (settings["postloopstagetracksettings"] != null)
				{
					// Each name is trimmed and lower-cased so it can be compared exactly with the
					// lower-cased scene name.
					storedloopstages = settings["postloopstagetracksettings"].GetAttribute("loopscenes").Split(',').Select(s => s.Trim().ToLowerInvariant()).ToArray();
					if (int.TryParse(settings["postloopstagetracksettings"].GetAttribute("enableatloop"), out int loopamt)) { postloopamount = loopamt; }
				}

				// Without a <music> element this throws into the catch, after soundFiles has
				// already been filled, so random playback still works.
				foreach (XmlNode node in settings["music"].ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						var newMusic = new Music();
						newMusic.name = GetAttribute(node, "name");
						// Empty items are dropped; an entry with no scenes attribute gets an empty
						// array, matches no scene and is never chosen.
						newMusic.scenes = GetAttribute(node, "scenes").Split(',').Select(str => str.Trim().ToLowerInvariant()).Where(s => s.Length > 0).ToArray();
						// Flags are true only for the text "true" in any case; a missing attribute
						// reads as an empty string and therefore false.
						newMusic.boss = GetAttribute(node, "boss").ToLower() == "true";
						newMusic.afterboss = GetAttribute(node, "afterboss").ToLower() == "true";
						newMusic.simulacrum = GetAttribute(node, "simulacrum").ToLower() == "true";
						newMusic.postloopvariant = GetAttribute(node, "postloopvariant").ToLower() == "true";
						newMusic.isextratrack = GetAttribute(node, "isextratrack").ToLower() == "true";
						newMusic.halcyon = GetAttribute(node, "halcyon").ToLower() == "true";
						var musicPhaseText = GetAttribute(node, "phase").Trim().ToLowerInvariant();
						// No phase attribute leaves null, which marks a general entry for
						// SelectLegacy; any phase value keeps the entry out of SelectLegacy and
						// usable only as phase music.
						newMusic.phase = musicPhaseText.Length > 0 ? musicPhaseText : null;
						// Parsed with the invariant culture so "0.6" works on every system locale;
						// an unparsable value keeps the default 1.0.
						if (float.TryParse(GetAttribute(node, "volume"), NumberStyles.Float, CultureInfo.InvariantCulture, out float musicVolume))
						{
							newMusic.volume = musicVolume;
						}
						newMusic.loop = GetAttribute(node, "loop").ToLower() == "true";
						// Seconds; when absent these stay at -1, which HybridTrack reads as no
						// seam loop.
						if (double.TryParse(GetAttribute(node, "loopstart"), NumberStyles.Float, CultureInfo.InvariantCulture, out double loopStart)) newMusic.loopStart = loopStart;
						if (double.TryParse(GetAttribute(node, "loopend"), NumberStyles.Float, CultureInfo.InvariantCulture, out double loopEnd)) newMusic.loopEnd = loopEnd;
						// Zero or negative fade, start and fade-in/out values are ignored and keep
						// the 0 default.
						if (double.TryParse(GetAttribute(node, "loopfade"), NumberStyles.Float, CultureInfo.InvariantCulture, out double loopFade) && loopFade > 0) newMusic.loopFade = loopFade;
						if (double.TryParse(GetAttribute(node, "start"), NumberStyles.Float, CultureInfo.InvariantCulture, out double startAt) && startAt > 0) newMusic.startAt = startAt;
						if (double.TryParse(GetAttribute(node, "loopfadeout"), NumberStyles.Float, CultureInfo.InvariantCulture, out double fadeOut) && fadeOut > 0) newMusic.loopFadeOut = fadeOut;
						if (double.TryParse(GetAttribute(node, "loopfadein"), NumberStyles.Float, CultureInfo.InvariantCulture, out double fadeIn) && fadeIn > 0) newMusic.loopFadeIn = fadeIn;
						var tail = GetAttribute(node, "looptail").Trim().ToLower();
						// "true" or "end" is stored as -1, read later as the file's remaining
						// length; a positive number is seconds, and anything else leaves 0 for no
						// tail.
						if (tail == "true" || tail == "end") newMusic.loopTail = -1;
						else if (double.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out var tailSeconds) && tailSeconds > 0) newMusic.loopTail = tailSeconds;
						var loopFileName = GetAttribute(node, "loopfile").Trim();
						newMusic.loopFileName = loopFileName.Length > 0 ? loopFileName : null;
						var chainFileName = GetAttribute(node, "chain").Trim();
						// A chain needs both a file name and a positive chainat; otherwise none of
						// the chain fields are set and the entry plays on its own.
						if (chainFileName.Length > 0 && double.TryParse(GetAttribute(node, "chainat"), NumberStyles.Float, CultureInfo.InvariantCulture, out double chainAt) && chainAt > 0)
						{
							newMusic.chain = chainFileName;
							newMusic.chainAt = chainAt;
							if (double.TryParse(GetAttribute(node, "chainstart"), NumberStyles.Float, CultureInfo.InvariantCulture, out double chainStart) && chainStart > 0) newMusic.chainStart = chainStart;
							if (double.TryParse(GetAttribute(node, "chainfade"), NumberStyles.Float, CultureInfo.InvariantCulture, out double chainFade) && chainFade > 0) newMusic.chainFade = chainFade;
						}
						// The name must equal the file name exactly, case included; loop-part
						// files are not in soundFiles, so an entry naming one keeps fullName null.
						foreach (var file in soundFiles)
						{
							if (file.Name == newMusic.name)
							{
								newMusic.fullName = file.FullName;
								break;
							}
						}
						musics.Add(newMusic);
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("!!!!! OriginalSoundTrack Mod: Failed to parse settings.xml !!!!!");
				Debug.Log("OriginalSoundTrack Mod: Music will be randomly selected from what is found in the plugin dir.");
				Debug.Log(e);
			}

			// Falls back to the plugin folder when the configured path held no usable files or
			// parsing failed before the search.
			if (soundFiles == null || soundFiles.Length == 0)
			{
				musicPath = dir;
				soundFiles = SearchForAudioFiles(musicPath);
			}
			if (soundFiles.Length == 0)
			{
				Debug.LogError("!!!!! OriginalSoundTrack Mod: No audio files found. Exiting. !!!!!");
				Debug.LogError("OriginalSoundTrack Mod: Looked for non-empty .mp3 and .wav files in: " + musicPath);
				return;
			}

			// Runs only now, because matching the configured names needs soundFiles.
			SetUpAurelioniteTrack();

			if (outputDevice == null)
			{
				outputDevice = new NAudio.Wave.WaveOutEvent();
				// Only an error stop sets the flag; an ordinary Stop() passes a null exception and
				// is ignored.
				outputDevice.PlaybackStopped += (o, e) =>
				{
					if (e != null && e.Exception != null)
					{
						// A file that won't decode while playing ends here: move on to something else
						// instead of leaving the game silent.
						Debug.LogError("[MoreOSTsModPlus] Playback stopped with error: " + e.Exception);
						playbackFailed = true;
					}
				};
			}

			// ApplyPatches patches the loading canvas only when ResolveReflection found its type.
			ResolveReflection();
			RegisterStateHandlers();
			ApplyPatches();

			SceneManager.sceneLoaded += OnSceneLoaded;
			// Aurelionite joining False Son's phase 3 or spawning in the Gilded Coast.
			CharacterBody.onBodyStartGlobal += OnBodyStartAurelionite;
			CharacterBody.onBodyDestroyGlobal += OnBodyDestroyAurelionite;
			// A scene that's already loaded never fires sceneLoaded; handle the current scene here.
			try
			{
				// Covers the plugin loading while a scene is already active, since sceneLoaded
				// fires only for later loads.
				var scene = SceneManager.GetActiveScene();
				if (scene.IsValid() && !string.IsNullOrEmpty(scene.name)) OnSceneLoaded(scene, LoadSceneMode.Single);
			}
			catch (Exception e) { Debug.LogWarning(e); }
		}

		// The Aurelionite tracks: a track in this mod's music folder (by file name, the `AurelioniteTrack` options above) injected as an
		// extra music entry for False Son's phase 3 and for the Gilded Coast's Aurelionite fight. Applied again when the options change.
		void SetUpAurelioniteTrack()
		{
			aurelioniteMusic = SetUpInjectedTrack(aurelioniteMusic, aurelioniteTrack, aurelioniteVolume, AurelionitePhase, "meridian", "False Son phase 3 with Aurelionite");
			goldshoresAurelioniteMusic = SetUpInjectedTrack(goldshoresAurelioniteMusic, goldshoresAurelioniteTrack, goldshoresAurelioniteVolume, GoldshoresAurelionitePhase, "goldshores", "Aurelionite's Gilded Coast fight");
		}

		// Adds (or replaces) the injected music entry for a configured track, returning it (null when no file is set or found).
		Music SetUpInjectedTrack(Music previous, ConfigEntry<string> track, ConfigEntry<float> volume, string phase, string scene, string label)
		{
			try
			{
				// Removed first so repeated option changes don't pile up duplicate entries; a null
				// return also leaves no entry behind.
				if (previous != null) musics.Remove(previous);
				var name = (track.Value ?? "").Trim();
				if (name.Length == 0) return null;
				var music = new Music { name = name, scenes = new[] { scene }, boss = true, loop = true, volume = volume.Value, phase = phase };
				if (soundFiles != null) foreach (var file in soundFiles) if (string.Equals(file.Name, name, StringComparison.OrdinalIgnoreCase)) { music.fullName = file.FullName; break; }
				if (music.fullName == null) { Logger.LogWarning("[" + track.Definition.Section + "] AurelioniteTrack \"" + name + "\" wasn't found in the music folder."); return null; }
				musics.Add(music);
				Logger.LogInfo(label + " will play " + Path.GetFileName(music.fullName) + ".");
				return music;
			}
			catch (Exception e) { Logger.LogWarning("AurelioniteTrack: " + e.Message); return null; }
		}

		// Aurelionite arrives: in the Gilded Coast or in False Son's phase 3.
		void OnBodyStartAurelionite(CharacterBody body)
		{
			try
			{
				if (!IsAurelionite(body)) return;
				// In the Gilded Coast: her fight gets its own track, unless the fight is already over.
				if (SceneIs("goldshores"))
				{
					// Returns when the fight is already over or the Aurelionite phase is already
					// set, so a second spawn does not restart the track.
					if (afterBossPhase || currentPhase == GoldshoresAurelionitePhase) return;
					if (!HasPhaseSongs(GoldshoresAurelionitePhase)) { Debug.Log("[MoreOSTsModPlus] Aurelionite spawned in the Gilded Coast (no Aurelionite track set; stage music continues)."); return; }
					SetPhase(GoldshoresAurelionitePhase, RankForPhase(1), true, "GILDED COAST AURELIONITE");
					return;
				}
				// In the Meridian: only while False Son's phase 3 is running.
				if (currentPhase != "3" || afterBossPhase || !SceneIs("meridian")) return;
				if (!HasPhaseSongs(AurelionitePhase)) { Debug.Log("[MoreOSTsModPlus] Aurelionite joined False Son's phase 3 (no Aurelionite track set; phase 3 music continues)."); return; }
				SetPhase(AurelionitePhase, RankForPhase(3) + 1, true, "FALSE SON PHASE 3 (AURELIONITE)");
			}
			catch (Exception e) { Debug.LogWarning(e); }
		}

		/// <summary>
		/// A case-insensitive substring test on the body catalog name; a destroyed or null body
		/// returns false.
		/// </summary>
		static bool IsAurelionite(CharacterBody body)
		{
			if (!body) return false;
			var name = BodyCatalog.GetBodyName(body.bodyIndex);
			return name != null && name.IndexOf("TitanGold", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		// When the Gilded Coast's Aurelionite fight ends, the after-boss music plays.
		void OnBodyDestroyAurelionite(CharacterBody body)
		{
			try
			{
				if (currentPhase != GoldshoresAurelionitePhase || !IsAurelionite(body) || !SceneIs("goldshores")) return;
				if (body.healthComponent && body.healthComponent.alive) return;
				SetAfterBoss("GILDED COAST AURELIONITE DEFEATED");
			}
			catch (Exception e) { Debug.LogWarning(e); }
		}

		/// <summary>
		/// Missing resource means no icon. The 2x2 texture is a placeholder that LoadImage resizes
		/// to the PNG's size; when the conversion method can't be found, no icon is set.
		/// </summary>
		void LoadModIcon()
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("OriginalSoundTrack.ror2_more_osts_mod_clean.png"))
			{
				if (stream == null) return;
				using (var ms = new MemoryStream())
				{
					stream.CopyTo(ms);
					var bytes = ms.ToArray();
					modIconTexture = new Texture2D(2, 2);
					// Avoid a hard dependency on the image-conversion module by calling it dynamically.
					var ic = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
					var load = ic?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
					if (load != null)
					{
						load.Invoke(null, new object[] { modIconTexture, bytes });
						ModSettingsManager.SetModIcon(Sprite.Create(modIconTexture, new Rect(0f, 0f, modIconTexture.width, modIconTexture.height), new Vector2(0f, 0f)));
					}
				}
			}
		}

		// ---------- target setup ----------

		static Type loadingCanvasType;
		static FieldInfo loadingCanvasInstanceField;
		static PropertyInfo isLoadingProp, loadFinishedProp;
		static Type trialControllerType;
		static FieldInfo trialStateField;
		static Type fathomlessControllerType;
		static PropertyInfo fathomlessInstanceProp;
		static MethodInfo fathomlessGetPhase;

		/// <summary>
		/// Each lookup may come back null; every feature that uses one (loading detection, trial
		/// polling, the extra Voidling phases) checks for null and then stays off.
		/// </summary>
		static void ResolveReflection()
		{
			loadingCanvasType = AccessTools.TypeByName("LoadingScreenCanvas");
			if (loadingCanvasType != null) loadingCanvasInstanceField = AccessTools.Field(loadingCanvasType, "Instance");
			isLoadingProp = AccessTools.Property(typeof(RoR2Application), "isLoading");
			loadFinishedProp = AccessTools.Property(typeof(RoR2Application), "loadFinished");

			trialControllerType = AccessTools.TypeByName("RoR2.TrialController");
			if (trialControllerType != null) trialStateField = AccessTools.Field(trialControllerType, "_trialControllerState");

			fathomlessControllerType = AccessTools.TypeByName("FathomlessVoidling.Controllers.FathomlessMissionController");
			if (fathomlessControllerType != null)
			{
				fathomlessInstanceProp = AccessTools.Property(fathomlessControllerType, "instance");
				fathomlessGetPhase = AccessTools.Method(fathomlessControllerType, "GetCurrentPhase");
			}
		}

		// ---------- patches ----------

		void ApplyPatches()
		{
			// Both teleporter hooks lead to OnTeleporterStarted, which ignores the second call
			// because bossActive is then already set.
			var h = new Harmony("com.selvalix.mixedost");
			TryPatch(h, AccessTools.Method(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState), new[] { typeof(EntityState) }), nameof(SetStatePostfix));
			TryPatch(h, AccessTools.DeclaredMethod(typeof(TeleporterInteraction), "OnInteractionBegin", new[] { typeof(Interactor) }), nameof(TeleporterStartPostfix));
			TryPatch(h, AccessTools.DeclaredMethod(typeof(TeleporterInteraction), "RpcClientOnActivated", new[] { typeof(GameObject) }), nameof(TeleporterStartPostfix));
			TryPatch(h, AccessTools.DeclaredMethod(typeof(RoR2.UI.PauseScreenController), "OnEnable"), nameof(PauseEnablePostfix));
			TryPatch(h, AccessTools.DeclaredMethod(typeof(RoR2.UI.PauseScreenController), "OnDisable"), nameof(PauseDisablePostfix));
			TryPatch(h, AccessTools.DeclaredMethod(typeof(InfiniteTowerRun), "Start"), nameof(SimulacrumStartPostfix));
			TryPatch(h, AccessTools.DeclaredMethod(typeof(InfiniteTowerRun), "OnDestroy"), nameof(SimulacrumEndPostfix));
			if (loadingCanvasType != null)
			{
				TryPatch(h, AccessTools.DeclaredMethod(loadingCanvasType, "Awake"), nameof(LoadingCanvasAwakePostfix));
				TryPatch(h, AccessTools.DeclaredMethod(loadingCanvasType, "OnLoadComplete"), nameof(LoadingCanvasCompletePostfix));
			}
		}

		/// <summary>
		/// A missing method or failed patch is logged and skipped, so one changed game method
		/// doesn't stop the other hooks.
		/// </summary>
		void TryPatch(Harmony h, MethodBase target, string postfix)
		{
			if (target == null) { Logger.LogWarning("Hook target not found for " + postfix); return; }
			try { h.Patch(target, postfix: new HarmonyMethod(typeof(OriginalSoundTrack), postfix)); }
			catch (Exception e) { Logger.LogError("Failed to hook " + target.DeclaringType + "." + target.Name + ": " + e); }
		}

		// ---------- Harmony hook bodies ----------

		// Every state change lands here: look the new state up in the table below.
		static void SetStatePostfix(EntityState newState)
		{
			if (newState == null || Instance == null) return;
			try
			{
				var type = newState.GetType();
				if (!typeHandlerCache.TryGetValue(type, out Action<EntityState> handler))
				{
					stateHandlers.TryGetValue(type.FullName ?? string.Empty, out handler);
					typeHandlerCache[type] = handler; // null entries cached too, so unknown states stay cheap
				}
				handler?.Invoke(newState);
			}
			catch (Exception e) { Debug.LogError("[MoreOSTsModPlus] " + e); }
		}

		/// <summary>
		/// Uses Unity's object truth test, so a destroyed plugin instance does nothing.
		/// </summary>
		static void TeleporterStartPostfix() { if (Instance) Instance.OnTeleporterStarted(); }
		/// <summary>
		/// Pausing stops only music that was actually playing, and records that, so the unpause
		/// postfix resumes only that.
		/// </summary>
		static void PauseEnablePostfix() { var osts = Instance; if (osts != null && osts.outputDevice != null && osts.outputDevice.PlaybackState == NAudio.Wave.PlaybackState.Playing) { osts.outputDevice.Pause(); osts.songPaused = true; } }
		static void PauseDisablePostfix() { var osts = Instance; if (osts != null && osts.outputDevice != null && osts.songPaused) { osts.outputDevice.Play(); osts.songPaused = false; } }
		/// <summary>
		/// Both Simulacrum hooks reset the list position and reselect at once, switching between
		/// simulacrum-flagged tracks and the usual selection.
		/// </summary>
		static void SimulacrumStartPostfix() { var osts = Instance; if (osts == null) return; osts.simulacrumactive = true; osts.hasshuffled = false; osts.listtracker = 0; osts.PickOutMusic(); }
		static void SimulacrumEndPostfix() { var osts = Instance; if (osts == null) return; osts.simulacrumactive = false; osts.hasshuffled = false; osts.listtracker = 0; osts.PickOutMusic(); }
		/// <summary>
		/// The canvas postfixes track whether the current loading screen has reported completion;
		/// IsLoadingScreenUp reads it.
		/// </summary>
		static void LoadingCanvasAwakePostfix() { loadingCompleteCalled = false; }
		static void LoadingCanvasCompletePostfix() { loadingCompleteCalled = true; }

		// ---------- the state table ----------

		static readonly Dictionary<Type, Action<EntityState>> typeHandlerCache = new Dictionary<Type, Action<EntityState>>();

		/// <summary>
		/// Keyed by full type name so states of optional plugins can be named without referencing
		/// their assemblies.
		/// </summary>
		static readonly Dictionary<string, Action<EntityState>> stateHandlers = new Dictionary<string, Action<EntityState>>();

		/// <summary>
		/// Several states often map to the same call; the rank checks in SetPhase and SetAfterBoss
		/// make every call after the first a no-op, so the encounter's first signal wins.
		/// </summary>
		void RegisterStateHandlers()
		{
			// ---- Mithrix ----
			On("EntityStates.Missions.BrotherEncounter.Phase1", _ => SetBossPhase(1, "MITHRIX PHASE 1"));
			// Mithrix phases give ranks 10 to 40; EncounterFinished moves to 100.
			On("EntityStates.Missions.BrotherEncounter.Phase2", _ => SetBossPhase(2, "MITHRIX PHASE 2"));
			On("EntityStates.Missions.BrotherEncounter.Phase3", _ => SetBossPhase(3, "MITHRIX PHASE 3"));
			On("EntityStates.Missions.BrotherEncounter.Phase4", _ => SetBossPhase(4, "MITHRIX PHASE 4"));
			On("EntityStates.Missions.BrotherEncounter.EncounterFinished", _ => SetAfterBoss("MITHRIX DONE"));

			// ---- False Son ----
			On("EntityStates.MeridianEvent.Phase1", _ => SetBossPhase(1, "FALSE SON PHASE 1"));
			On("EntityStates.MeridianEvent.Phase2", _ => SetBossPhase(2, "FALSE SON PHASE 2"));
			On("EntityStates.MeridianEvent.Phase3", _ => SetBossPhase(3, "FALSE SON PHASE 3"));
			On("EntityStates.MeridianEvent.MeridianEventCleared", _ => SetAfterBoss("FALSE SON DONE"));
			// The boss's own body states act only in the meridian scene; they give a second route
			// into phase 1 besides the event state.
			On("EntityStates.FalseSonBoss.HeartSpawnState", _ => { if (SceneIs("meridian")) SetBossPhase(1, "FALSE SON PHASE 1 (body)"); });
			// The body's death ends the fight only once phase 3 (rank 30) has been reached, so an
			// earlier occurrence of that state changes nothing.
			On("EntityStates.FalseSonBoss.SkyJumpDeathState", _ => { if (SceneIs("meridian") && phaseRank >= RankForPhase(3)) SetAfterBoss("FALSE SON DONE (body)"); });

			// ---- Solus Wing ----
			On("EntityStates.SolusWing.SpawnState", _ => BossStart("SOLUS WING START"));
			On("EntityStates.SolusWing.DeathState", _ => SetAfterBoss("SOLUS WING DONE"));
			On("EntityStates.SolusWing.FinalDeathState", _ => SetAfterBoss("SOLUS WING DONE"));
			On("EntityStates.SolusWing2.Mission5Death", _ => SetAfterBoss("SOLUS WING DONE"));
			On("EntityStates.Missions.SolutionalHaunt.SolusWingBossEncounter.EncounterFinished", _ => SetAfterBoss("SOLUS WING DONE"));

			// ---- Solus Heart ----
			On("EntityStates.SolusHeart.CutsceneTransformation", _ => BossStart("SOLUS HEART START"));
			On("EntityStates.SolusHeart.Death.SolusHeartFinaleSequence+Offering", _ => SetAfterBoss("SOLUS HEART DONE"));
			On("EntityStates.SolusHeart.Death.MissionCompleted", _ => SetAfterBoss("SOLUS HEART DONE"));

			// ---- Voidling ----
			On("EntityStates.VoidRaidCrab.SpawnState", OnVoidlingSpawn);
			// Acts only in the voidraid scene; PollFathomless then advances phases 2 and 3.
			On("FathomlessVoidling.EntityStates.BetterSpawnState", _ => { if (SceneIs("voidraid")) SetBossPhase(1, "FATHOMLESS VOIDLING PHASE 1"); });
			On("EntityStates.VoidRaidCrab.DeathState", OnVoidlingDeath);

			// ---- Anima Ritual ----
			On("EntityStates.Missions.ChampRush.StartChampRush", _ => SetRitual());
			On("EntityStates.Missions.ChampRush.QuadrantPhase", _ => SetRitual());
			On("EntityStates.Missions.ChampRush.BossWave", _ => SetRitual());
			On("EntityStates.Missions.ChampRush.ReaperSpawn", _ => SetBossPhase(1, "ANIMA HARVESTER PHASE 1"));
			On("EntityStates.Missions.ChampRush.ReaperFight", _ => SetBossPhase(1, "ANIMA HARVESTER PHASE 1"));
			On("EntityStates.ChampRushReaper.SpawnState", _ => { if (SceneIs("champrush")) SetBossPhase(1, "ANIMA HARVESTER PHASE 1 (body)"); });
			On("EntityStates.Missions.ChampRush.ReaperSpawnSecondPhase", _ => SetBossPhase(2, "ANIMA HARVESTER PHASE 2"));
			On("EntityStates.Missions.ChampRush.ReaperFightSecondPhase", _ => SetBossPhase(2, "ANIMA HARVESTER PHASE 2"));
			On("EntityStates.ChampRushReaper.ReaperSecondPhaseSpawnTransition", _ => { if (SceneIs("champrush")) SetBossPhase(2, "ANIMA HARVESTER PHASE 2 (body)"); });
			On("EntityStates.ChampRushReaper.PhaseTransitionSpawnState", _ => { if (SceneIs("champrush")) SetBossPhase(2, "ANIMA HARVESTER PHASE 2 (body)"); });
			On("EntityStates.Missions.ChampRush.Aftermath", _ => SetAfterBoss("SOULBOUND THRESHOLD DONE"));
			On("EntityStates.Missions.ChampRush.Finished", _ => SetAfterBoss("SOULBOUND THRESHOLD DONE"));
			// The Reaper's death ends the fight only after phase 2 began (rank 20 or more).
			On("EntityStates.ChampRushReaper.DeathState", _ => { if (SceneIs("champrush") && phaseRank >= RankForPhase(2)) SetAfterBoss("SOULBOUND THRESHOLD DONE (body)"); });

			// ---- Providence ----
			On("EntityStates.Missions.ProvidenceBossEncounter.Phase1", _ => SetBossPhase(1, "PROVIDENCE PHASE 1"));
			On("EntityStates.Missions.ProvidenceBossEncounter.Phase2", _ => SetBossPhase(2, "PROVIDENCE PHASE 2"));
			On("EntityStates.Missions.ProvidenceBossEncounter.Phase3", _ => SetBossPhase(3, "PROVIDENCE PHASE 3"));
			On("EntityStates.Missions.ProvidenceBossEncounter.Phase4", _ => SetBossPhase(4, "PROVIDENCE PHASE 4"));
			On("EntityStates.Missions.ProvidenceBossEncounter.BossDeath", _ => SetAfterBoss("PROVIDENCE DONE"));
			On("EntityStates.Missions.ProvidenceBossEncounter.EncounterFinished", _ => SetAfterBoss("PROVIDENCE DONE"));
			// The body's final death counts only once phase 4 (rank 40) was reached.
			On("EntityStates.Providence.DeathStateFinal", _ => { if (phaseRank >= RankForPhase(4)) SetAfterBoss("PROVIDENCE DONE (body)"); });

			// ---- Artifact trial (extra tracks) ----
			On("EntityStates.ArtifactShell.StartHurt", _ =>
			{
				if (!extratracksenabled) return;
				Debug.Log("====================== ARTIFACT TRIAL START ======================");
				extratracksfrfr = true; bossActive = false; hasshuffled = false; listtracker = 0; PickOutMusic();
			});
			On("EntityStates.ArtifactShell.Death", _ =>
			{
				if (!extratracksenabled) return;
				Debug.Log("====================== ARTIFACT TRIAL END ======================");
				extratracksfrfr = false; bossActive = false; hasshuffled = false; listtracker = 0; PickOutMusic();
			});

			// ---- Judgement (EnemiesReturns) ----
			On("EnemiesReturns.ModdedEntityStates.Judgement.Arraign.Phase1.Spawn", _ =>
			{
				Debug.Log("====================== JUDGEMENT BOSS FIGHT START ======================");
				extratracksfrfr = false; bossActive = false; afterBossPhase = true;
				hasshuffled = false; listtracker = 0; JudgementWaveCounter = 0; PickOutMusic();
			});

			// The first wave switches to boss tracks. At the fifth wave, with extra tracks
			// enabled, boss extra tracks take over; waves 1 to 4 keep the boss tracks.
			On("EnemiesReturns.ModdedEntityStates.Judgement.WaveInteractable.StartingUp", _ =>
			{
				JudgementWaveCounter++;
				if (!bossActive) { Debug.Log("====================== JUDGEMENT TRIAL START ======================"); bossActive = true; hasshuffled = false; listtracker = 0; PickOutMusic(true); }
				if (JudgementWaveCounter == 5 && extratracksenabled) { Debug.Log("====================== LAST 2 WAVES REMAINING ======================"); extratracksfrfr = true; bossActive = true; hasshuffled = false; listtracker = 0; PickOutMusic(true); }
			});
		}

		/// <summary>
		/// Registrations for the same type name are combined into one multicast delegate, so each
		/// handler runs in registration order.
		/// </summary>
		static void On(string typeName, Action<EntityState> action)
		{
			if (stateHandlers.TryGetValue(typeName, out var existing)) stateHandlers[typeName] = existing + action;
			else stateHandlers[typeName] = action;
		}

		/// <summary>
		/// currentScene is already lower-case; the comparison ignores case anyway.
		/// </summary>
		bool SceneIs(string name) => string.Equals(currentScene, name, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Returns the GameObject name of the machine's body, or of the machine's own object when
		/// it has no body, and an empty string on any error; the Voidling handlers test substrings
		/// of this name.
		/// </summary>
		static string BodyName(EntityState s)
		{
			try
			{
				if (s.outer == null) return string.Empty;
				var body = s.outer.GetComponent<CharacterBody>();
				return body ? body.name : s.outer.gameObject.name;
			}
			catch { return string.Empty; }
		}

		/// <summary>
		/// Example: a body name containing "Phase2" gives phase 2; a name with no marker uses the
		/// running spawn count, so the third unmarked spawn gives 3 and every later one is clamped
		/// to 3.
		/// </summary>
		void OnVoidlingSpawn(EntityState s)
		{
			if (!SceneIs("voidraid") || VoidlingReworkActive()) return; // the rework drives the phases then
			// Joints share this state - only the bodies count.
			var name = BodyName(s);
			if (name.Contains("Joint")) return;
			voidSpawnCount++;
			var phase = name.Contains("Phase1") ? 1 : name.Contains("Phase2") ? 2 : name.Contains("Phase3") ? 3 : Mathf.Clamp(voidSpawnCount, 1, 3);
			SetBossPhase(phase, "VOIDLING PHASE " + phase + " (" + name + ")");
		}

		/// <summary>
		/// Names with "Phase1" or "Phase2" are skipped, so only a body without those markers, such
		/// as the last phase, moves to the after-fight state.
		/// </summary>
		void OnVoidlingDeath(EntityState s)
		{
			if (!SceneIs("voidraid") || VoidlingReworkActive()) return; // the rework drives the phases then
			// Only the last phase's death ends the fight.
			var name = BodyName(s);
			if (name.Contains("Joint") || name.Contains("Phase1") || name.Contains("Phase2")) return;
			SetAfterBoss("VOIDLING DONE (" + name + ")");
		}

		// Whether the VoidlingRework mod is active, and which music phase it reports.
		static PropertyInfo reworkEnabled, reworkPhase, reworkRank;
		static bool reworkLookedUp;

		/// <summary>
		/// Runs the lookup only once per process; a missing plugin leaves all three properties
		/// null.
		/// </summary>
		static void LookUpRework()
		{
			if (reworkLookedUp) return;
			reworkLookedUp = true;
			try
			{
				var t = AccessTools.TypeByName("VoidlingRework.VoidlingReworkPlugin");
				if (t != null)
				{
					reworkEnabled = t.GetProperty("ReworkEnabled", BindingFlags.Static | BindingFlags.Public);
					reworkPhase = t.GetProperty("MusicPhase", BindingFlags.Static | BindingFlags.Public);
					reworkRank = t.GetProperty("MusicRank", BindingFlags.Static | BindingFlags.Public);
				}
			}
			catch { /* not installed */ }
		}

		/// <summary>
		/// All three properties must exist and ReworkEnabled must read true; any reflection error
		/// counts as inactive.
		/// </summary>
		static bool VoidlingReworkActive()
		{
			LookUpRework();
			try { return reworkEnabled != null && reworkPhase != null && reworkRank != null && (bool)reworkEnabled.GetValue(null, null); }
			catch { return false; }
		}

		// Polled from FixedUpdate: while the rework is active, its music phases and ranks become the boss phases.
		float reworkPoll;

		/// <summary>
		/// Polled every 0.05 s of fixed time, and only in voidraid. A reported rank must exceed the
		/// current one to count, so a phase is applied once and never goes back.
		/// </summary>
		void PollVoidlingRework()
		{
			reworkPoll -= Time.fixedDeltaTime;
			if (reworkPoll > 0f) return;
			reworkPoll = 0.05f;
			if (!SceneIs("voidraid") || !VoidlingReworkActive()) return;
			var phase = reworkPhase.GetValue(null, null) as string;
			var rank = (int)reworkRank.GetValue(null, null);
			if (string.IsNullOrEmpty(phase) || rank <= phaseRank) return;
			// "silence" takes the rank and phase but plays nothing: the music fades out and stops.
			if (phase == "silence")
			{
				Debug.Log("====================== VOIDLING REWORK: SILENCE ======================");
				phaseRank = rank; currentPhase = phase; bossActive = true; afterBossPhase = false;
				StartCoroutine(SilenceMusic());
				return;
			}
			// A defeat phase with no tracks of its own: the after-boss music plays.
			if (phase == "defeat" && !HasPhaseSongs(phase)) { SetAfterBoss("VOIDLING REWORK DEFEATED"); return; }
			SetPhase(phase, rank, fallbackBoss: phase != "defeat", "VOIDLING REWORK " + phase.ToUpperInvariant());
		}

		// Fades the music out and stops it.
		IEnumerator<WaitForSeconds> SilenceMusic()
		{
			currentSongFullName = "<silence>";
			currentChainTarget = null;
			if (outputDevice != null && outputDevice.PlaybackState == NAudio.Wave.PlaybackState.Playing && fader != null)
			{
				fader.BeginFadeOut(1500);
				yield return new WaitForSeconds(1.5f);
			}
			// Only if nothing else started meanwhile.
			if (currentSongFullName == "<silence>") { try { outputDevice?.Stop(); } catch { } currentSong = null; }
		}

		// The Anima Ritual: `ritual`-tagged tracks if any, else the boss tracks.
		void SetRitual() => SetPhase("ritual", RankRitual, fallbackBoss: true, "SOULBOUND THRESHOLD RITUAL");

		// ---------- the encounter state ----------

		void BossStart(string log)
		{
			if (phaseRank >= RankBossStart) return;
			Debug.Log("====================== " + log + " ======================");
			phaseRank = RankBossStart; currentPhase = null; bossActive = true; afterBossPhase = false;
			hasshuffled = false; listtracker = 0; PickOutMusic(true);
		}

		/// <summary>
		/// Example: n = 2 sets phase "2" at rank 20.
		/// </summary>
		void SetBossPhase(int n, string log) => SetPhase(n.ToString(CultureInfo.InvariantCulture), RankForPhase(n), fallbackBoss: true, log);

		// Switches to the phase if it outranks the one playing.
		// `fallbackBoss` = whether a phase without tracks of its own falls back to the generic boss tracks;
		// without it, a phase with no tracks keeps the music as it is.
		// A boss phase with no tracks doesn't interrupt boss music that had no phase tracks either.
		void SetPhase(string phase, int rank, bool fallbackBoss, string log)
		{
			// Ties are ignored too, so a repeated signal for the same phase doesn't restart music.
			if (rank <= phaseRank) return;
			Debug.Log("====================== " + log + " ======================");
			// Checked before the fields change: generic boss music is already playing if the fight
			// began and its current phase, if any, had no tracks of its own.
			bool preFight = bossActive && !afterBossPhase && (currentPhase == null || !HasPhaseSongs(currentPhase));
			// Rank and phase are stored even when the method returns early below, so later phases
			// compare against the new rank.
			phaseRank = rank; currentPhase = phase; phaseFallbackBoss = fallbackBoss; afterBossPhase = false;
			extratracksfrfr = false;
			var hasSongs = HasPhaseSongs(phase);
			if (fallbackBoss) bossActive = true;
			else if (!hasSongs) return;
			else bossActive = false;
			// Example: BossStart plays generic boss music, then phase 1 arrives with no "1"
			// tracks; preFight is true and hasSongs false, so the track keeps playing. If phase 2
			// has tracks, they replace it.
			if (fallbackBoss && !hasSongs && preFight) return;
			hasshuffled = false; listtracker = 0; PickOutMusic(fallbackBoss);
		}

		void SetAfterBoss(string log)
		{
			// At most once per stage, since rank 100 can only be cleared by ResetEncounterState.
			if (phaseRank >= RankAfter) return;
			Debug.Log("====================== " + log + " ======================");
			phaseRank = RankAfter; currentPhase = null; bossActive = false; afterBossPhase = true;
			extratracksfrfr = false; hasshuffled = false; listtracker = 0; PickOutMusic();
		}

		bool HasPhaseSongs(string phase)
		{
			if (phase == null) return false;
			// Uses the same scene matching as selection, so a phase counts as having tracks only
			// for this scene.
			return musics.Any(m => m.phase == phase && m.fullName != null && SceneMostlyMatches(m.scenes));
		}

		/// <summary>
		/// Clears the cached trial controller so the next stage searches again.
		/// </summary>
		void ResetEncounterState()
		{
			currentPhase = null; phaseRank = 0; phaseFallbackBoss = true; voidSpawnCount = 0;
			cachedTrialController = null; trialSearchTimer = 0f;
		}

		/// <summary>
		/// Does nothing once boss music or any phase is in effect, so repeated activation messages
		/// don't restart the track.
		/// </summary>
		void OnTeleporterStarted()
		{
			if (bossActive || currentPhase != null) return;
			bossActive = true; hasshuffled = false; listtracker = 0; PickOutMusic(true);
		}

		// When the teleporter finishes charging: silence, the alt (after-boss) tracks or the normal stage tracks,
		// as set by 'aftertptracks' in settings.xml.
		void OnTeleporterFinished(TeleporterInteraction tp)
		{
			switch (postbossmusic)
			{
				case postbossmusicmode.silence:
					Debug.Log("==================== Play Nothing Once This Song Finishes? COMING RIGHT UP!! ====================");
					break;
				case postbossmusicmode.alttrack:
					Debug.Log("==================== Alt Stage Track Post-Tp ENABLED!!!!!!!!!!!! ====================");
					bossActive = false; afterBossPhase = true; hasshuffled = false; listtracker = 0; PickOutMusic();
					break;
				case postbossmusicmode.normaltrack:
					Debug.Log("==================== Normal Stage Track Post-Tp ENABLED!!!!!!!!!!!! ====================");
					bossActive = false; hasshuffled = false; listtracker = 0; PickOutMusic();
					break;
			}
		}

		/// <summary>
		/// A new stage (different or invalid SceneDef index) resets the encounter and reselects;
		/// the same stage reloaded without a boss only reselects; the same stage during a boss
		/// keeps the music. The Judgement outro is handled first.
		/// </summary>
		void OnSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			try
			{
				Debug.Log("====================== CHANGE SCENE, GD REFERENCE ========================");
				Debug.Log(scene.name);
				currentScene = (scene.name ?? string.Empty).ToLowerInvariant();
				loadingActive = IsLoadingScreenUp();

				SceneDef sceneDef = null;
				try { sceneDef = SceneCatalog.mostRecentSceneDef; } catch { }
				var stageIndex = SceneIndex.Invalid;
				// The SceneDef counts only when its name matches the loaded scene, otherwise the
				// index stays Invalid and the load counts as a new stage.
				if (sceneDef != null && string.Equals(sceneDef.cachedName, scene.name, StringComparison.OrdinalIgnoreCase))
					stageIndex = sceneDef.sceneDefIndex;

				// The Judgement outro plays the after-boss music.
				if (currentScene == "enemiesreturns_judgementoutro")
				{
					ResetEncounterState();
					extratracksfrfr = false;
					lastStageIndex = stageIndex;
					afterBossPhase = true;
					bossActive = false;
					hasshuffled = false;
					listtracker = 0;
					JudgementWaveCounter = 0;
					PickOutMusic();
				}
				else if (stageIndex == SceneIndex.Invalid || stageIndex != lastStageIndex)
				{
					// A new stage: the encounter state starts over.
					try
					{
						// Only new stages recompute the loop state, so it holds for the whole
						// stage.
						if (Run.instance != null) playerhaslooped = Run.instance.loopClearCount >= postloopamount;
					}
					catch { }
					ResetEncounterState();
					lastStageIndex = stageIndex;
					afterBossPhase = false;
					extratracksfrfr = false;
					bossActive = false;
					hasshuffled = false;
					listtracker = 0;
					JudgementWaveCounter = 0;
					PickOutMusic();
				}
				else if (!bossActive)
				{
					extratracksfrfr = false;
					hasshuffled = false;
					listtracker = 0;
					JudgementWaveCounter = 0;
					PickOutMusic();
				}
			}
			catch (Exception e) { Debug.LogError("[MoreOSTsModPlus] scene change error: " + e); }
		}

		// ---------- the loading screen ----------

		static bool loadingCompleteCalled = false;
		/// <summary>
		/// A missing property or a non-bool value reads as false.
		/// </summary>
		static bool ReadStaticBool(PropertyInfo prop) { if (prop == null) return false; return prop.GetValue(null, null) is bool v && v; }

		/// <summary>
		/// In loadingbasic, false comes only when loadFinished reads true; every other path, an
		/// exception included, ends in true. Outside that scene it is always false.
		/// </summary>
		bool IsLoadingScreenUp()
		{
			if (currentScene != "loadingbasic") return false;
			try
			{
				if (loadFinishedProp != null && ReadStaticBool(loadFinishedProp)) return false;
				if (loadingCanvasInstanceField != null)
				{
					var instance = loadingCanvasInstanceField.GetValue(null) as Behaviour;
					if (instance != null && instance && instance.isActiveAndEnabled && instance.gameObject.activeInHierarchy && !loadingCompleteCalled) return true;
				}
				if (ReadStaticBool(isLoadingProp)) return true;
			}
			catch { }
			return currentScene == "loadingbasic";
		}

		/// <summary>
		/// Edge-triggered: music is reselected only when the loading state flips, checked every
		/// 0.25 s from Update.
		/// </summary>
		void PollLoading()
		{
			var now = IsLoadingScreenUp();
			if (now == loadingActive) return;
			loadingActive = now;
			Debug.Log("====================== LOADING SCREEN " + (now ? "SHOWN" : "DONE") + " ======================");
			hasshuffled = false; listtracker = 0;
			PickOutMusic(bossActive);
		}

		// ---------- the trial ----------

		void PollTrial()
		{
			if (trialControllerType == null || trialStateField == null || phaseRank >= RankAfter) return;
			if (!cachedTrialController)
			{
				trialSearchTimer -= 1f;
				if (trialSearchTimer > 0f) return;
				trialSearchTimer = 3f;
				cachedTrialController = FindObjectOfType(trialControllerType) as Component;
				if (!cachedTrialController) return;
			}
			var state = Convert.ToInt32(trialStateField.GetValue(cachedTrialController));
			if (state == 2) SetPhase("trialcomplete", RankAfter, fallbackBoss: false, "N'KUHANA TRIAL COMPLETE");
		}

		/// <summary>
		/// Runs only in voidraid between the first phase and the after-fight state, so it can only
		/// advance a fight already started; phases 0 to 2 map to boss phases 1 to 3, and rank
		/// checks ignore a return to an earlier phase.
		/// </summary>
		void PollFathomless()
		{
			if (fathomlessInstanceProp == null || fathomlessGetPhase == null) return;
			if (!SceneIs("voidraid") || phaseRank < RankForPhase(1) || phaseRank >= RankAfter) return;
			var inst = fathomlessInstanceProp.GetValue(null, null);
			var unityObj = inst as UnityEngine.Object;
			if (unityObj == null || !unityObj) return;
			var phase = Convert.ToInt32(fathomlessGetPhase.Invoke(inst, null)); // 0..2
			if (phase >= 0 && phase <= 2) SetBossPhase(phase + 1, "FATHOMLESS VOIDLING PHASE " + (phase + 1));
		}

		/// <summary>
		/// Countdowns for the polls in Update; trialSearchTimer counts poll calls rather than
		/// seconds.
		/// </summary>
		float loadingPollTimer, trialPollTimer, trialSearchTimer;
		Component cachedTrialController;
		float voidPollTimer;

		/// <summary>
		/// Uses unscaled time so the polls keep running on the pause screen and in loading, when
		/// the time scale may be 0; the intervals are 0.25 s for loading, 1 s for the trial and 0.5
		/// s for the extra Voidling phases.
		/// </summary>
		public void Update()
		{
			// Mute the game's own music once the console is up; OnDestroy puts the old volume back.
			if (oldMusicVolume == string.Empty && RoR2.Console.instance != null)
			{
				var vol = RoR2.Console.instance.FindConVar("volume_music");
				// Captured once: after this oldMusicVolume is non-empty, so the game's volume is
				// not read again.
				if (vol != null) { oldMusicVolume = vol.GetString(); vol.SetString("0"); }
			}

			if (outputDevice == null) return;
			var dt = Time.unscaledDeltaTime;
			loadingPollTimer -= dt;
			if (loadingPollTimer <= 0f) { loadingPollTimer = 0.25f; try { PollLoading(); } catch (Exception e) { Debug.LogWarning(e); } }
			trialPollTimer -= dt;
			if (trialPollTimer <= 0f) { trialPollTimer = 1f; try { PollTrial(); } catch (Exception e) { Debug.LogWarning(e); } }
			voidPollTimer -= dt;
			if (voidPollTimer <= 0f) { voidPollTimer = 0.5f; try { PollFathomless(); } catch (Exception e) { Debug.LogWarning(e); } }
		}

		/// <summary>
		/// Example: an entry volume of 0.6 with the slider at 40 gives 0.6 × 40 / 100 = 0.24.
		/// </summary>
		void UpdateVolume()
		{
			if (volumeProvider != null)
				volumeProvider.Volume = currentMusicVolume * globalMusicVolume.Value / 100f;
		}

		/// <summary>
		/// A missing folder returns an empty array instead of throwing. Extensions compare exactly,
		/// so only lower-case .mp3 and .wav count, and loop-part files are left out so they are
		/// never chosen on their own.
		/// </summary>
		FileInfo[] SearchForAudioFiles(string path)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(path);
			if (!directoryInfo.Exists) return new FileInfo[0];
			return directoryInfo.GetFiles().Where(f => (f.Extension == ".mp3" || f.Extension == ".wav") && f.Length > 0 && !IsLoopPart(f.Name)).ToArray();
		}

		// Files that are only the loop part of a two-part track.
		internal static bool IsLoopPart(string fileName)
		{
			var name = Path.GetFileNameWithoutExtension(fileName);
			return name.EndsWith("_loop", StringComparison.OrdinalIgnoreCase) || name.EndsWith(" (loop)", StringComparison.OrdinalIgnoreCase);
		}

		// A "<name>_loop.<ext>" / "<name> (loop).<ext>" file next to a track is its loop part.
		internal static string FindLoopPart(string file)
		{
			try
			{
				var dir = Path.GetDirectoryName(file);
				var name = Path.GetFileNameWithoutExtension(file);
				foreach (var suffix in new[] { "_loop", "_Loop", "_LOOP", " (loop)" })
					foreach (var ext in new[] { ".mp3", ".wav", ".ogg" })
					{
						var candidate = Path.Combine(dir, name + suffix + ext);
						if (File.Exists(candidate) && new FileInfo(candidate).Length > 0) return candidate;
					}
			}
			catch { }
			return null;
		}

		/// <summary>
		/// A missing attribute reads as an empty string, which every caller treats as "not set".
		/// </summary>
		string GetAttribute(XmlNode node, string attribute)
		{
			if (node.Attributes != null)
			{
				var item = node.Attributes.GetNamedItem(attribute);
				if (item != null) return item.Value;
			}
			return string.Empty;
		}

		// "*" matches every scene, "=name" only that exact scene, anything else any scene whose name contains it.
		bool SceneMostlyMatches(string[] scenes)
		{
			var scene = EffectiveScene;
			foreach (var entry in scenes)
			{
				if (entry == "*") return true;
				if (entry.Length > 1 && entry[0] == '=')
				{
					if (scene == entry.Substring(1)) return true;
				}
				else if (entry.Length > 0 && scene.Contains(entry)) return true;
			}
			return false;
		}

		/// <summary>
		/// Tries, in order: the current phase's tracks, Halcyon tracks, the general tracks for the
		/// flags, normal stage tracks when after-boss has none, and finally any file from the
		/// folder.
		/// </summary>
		public void PickOutMusic(bool isForTeleporter = false)
		{
			if (soundFiles == null || soundFiles.Length == 0 || outputDevice == null) return;
			// False whenever the loop-scene setting is absent, since storedloopstages is then
			// null.
			bool postloopmusicuwu = playerhaslooped && storedloopstages != null && storedloopstages.Contains(EffectiveScene);

			// The current boss phase's own tracks first.
			if (!simulacrumactive && !loadingActive && currentPhase != null)
			{
				var phaseSongs = musics.Where(m => m.fullName != null && m.phase == currentPhase && SceneMostlyMatches(m.scenes)).ToArray();
				var loopVariants = phaseSongs.Where(m => m.postloopvariant == postloopmusicuwu).ToArray();
				// Matching post-loop variants are preferred, but the phase's other tracks still
				// play when none match.
				if (loopVariants.Length > 0) phaseSongs = loopVariants;
				if (phaseSongs.Length > 0) { PlayFrom(phaseSongs); return; }
				// A phase without its own tracks falls back to boss tracks only when its SetPhase
				// call allowed fallback.
				isForTeleporter = phaseFallbackBoss;
			}

			// Halcyon tracks never replace boss or teleporter music, Simulacrum music or loading
			// music.
			if (halcyonActive && !isForTeleporter && !bossActive && !simulacrumactive && !loadingActive)
			{
				var halcyonSongs = musics.Where(m => m.fullName != null && m.halcyon && SceneMostlyMatches(m.scenes)).ToArray();
				if (halcyonSongs.Length > 0) { PlayFrom(halcyonSongs); return; }
			}

			bool afterBoss = afterBossPhase && !loadingActive;
			var choices = SelectLegacy(isForTeleporter && !loadingActive, afterBoss, postloopmusicuwu);
			// An after-boss state with no afterboss tracks for this scene plays the normal stage
			// tracks.
			if (choices.Length == 0 && afterBoss) choices = SelectLegacy(false, false, postloopmusicuwu);
			if (choices.Length > 0) { PlayFrom(choices); return; }

			// Nothing configured: any file from the music folder.
			var file = currentSongFullName;
			// Draws up to 10 times to avoid repeating the current file; with a single file the
			// draw stays equal and PlayMusic then ignores it.
			for (int tries = 0; file == currentSongFullName && tries < 10; tries++)
				file = soundFiles[rnd.Next(soundFiles.Length)].FullName;
			StartCoroutine(PlayMusic(file, 1f));
		}

		/// <summary>
		/// Phase and Halcyon entries never appear here. In Simulacrum only the simulacrum flag and
		/// scene count; otherwise an entry must match the boss, post-loop and extra-track flags
		/// exactly and carry no afterboss or simulacrum flag, while after-boss selection needs the
		/// afterboss flag.
		/// </summary>
		Music[] SelectLegacy(bool isForTeleporter, bool afterBoss, bool postloopmusicuwu)
		{
			return musics.Where(music =>
			{
				if (music.fullName == null || music.phase != null || music.halcyon) return false;
				bool sceneMatches = SceneMostlyMatches(music.scenes);
				if (simulacrumactive && !loadingActive) return music.simulacrum && sceneMatches;
				if (!afterBoss)
					return isForTeleporter == music.boss && sceneMatches && music.postloopvariant == postloopmusicuwu && music.isextratrack == extratracksfrfr && !music.afterboss && !music.simulacrum;
				return music.afterboss && sceneMatches && music.postloopvariant == postloopmusicuwu;
			}).ToArray();
		}

		/// <summary>
		/// Draws until the file differs from the one playing or 10 tries pass. Example, off mode:
		/// three choices, listtracker 0, choice 0 playing; the first pass repeats it, the second
		/// gives choice 1.
		/// </summary>
		void PlayFrom(Music[] goodMusicChoices)
		{
			var file = currentSongFullName;
			var choice = goodMusicChoices[0];
			int tries = 0;
			while (file == currentSongFullName && tries < 10)
			{
				switch (randomizationmode)
				{
					case randomizationmodelist.off:
						choice = goodMusicChoices[listtracker % goodMusicChoices.Length];
						file = choice.fullName;
						tries++;
						listtracker++;
						break;
					case randomizationmodelist.shuffle:
						choice = goodMusicChoices[rnd.Next(goodMusicChoices.Length)];
						file = choice.fullName;
						tries++;
						hasshuffled = true;
						break;
					// The first call picks a random start without advancing listtracker; later
					// calls step through the list in order from there.
					case randomizationmodelist.shuffleonce:
						if (!hasshuffled)
						{
							listtracker = rnd.Next(goodMusicChoices.Length);
							choice = goodMusicChoices[listtracker % goodMusicChoices.Length];
							file = choice.fullName;
							tries++;
							hasshuffled = true;
						}
						else
						{
							choice = goodMusicChoices[listtracker % goodMusicChoices.Length];
							file = choice.fullName;
							tries++;
							listtracker++;
						}
						break;
				}
			}
			// The volume comes from the entry finally chosen, so a repeat-skipping pass uses the
			// right entry's volume.
			StartCoroutine(PlayMusic(file, choice.volume));
		}

		/// <summary>
		/// Skips the current file and the running chain's target. A playing track fades out for 1.5
		/// s first; if another request arrived during the fade, this one gives up. Entries are
		/// found by path, so two entries for one file use the first one's settings.
		/// </summary>
		IEnumerator<WaitForSeconds> PlayMusic(string file, float volume = 1f)
		{
			if (file == currentSongFullName || (file != null && file == currentChainTarget)) yield break;
			currentSongFullName = file;
			if (outputDevice.PlaybackState == NAudio.Wave.PlaybackState.Playing && fader != null)
			{
				fader.BeginFadeOut(1500);
				yield return new WaitForSeconds(1.5f);
				if (currentSongFullName != file) yield break;
			}

			var music = musics.FirstOrDefault(m => m.fullName == file);
			bool loop = music?.loop ?? shouldLoop;
			string loopFile = null;
			if (music != null && !string.IsNullOrEmpty(music.loopFileName) && soundFiles != null)
			{
				// The loopfile is looked up by exact name in the same folder as the track itself.
				loopFile = new DirectoryInfo(Path.GetDirectoryName(file)).GetFiles().FirstOrDefault(f => f.Name == music.loopFileName && (f.Extension == ".mp3" || f.Extension == ".wav") && f.Length > 0)?.FullName;
				if (loopFile == null)
					Debug.LogWarning("[MoreOSTsModPlus] " + music.name + " loops into " + music.loopFileName + ", which isn't in the music folder; using its own loop settings.");
			}
			// Without an explicit loopfile, a loop part named after the track is used
			// automatically.
			if (loopFile == null) loopFile = FindLoopPart(file);
			double loopStart = music?.loopStart ?? -1;
			double loopEnd = music?.loopEnd ?? -1;
			double loopFade = music?.loopFade ?? 0;

			string chainFile = null;
			if (music != null && !string.IsNullOrEmpty(music.chain) && soundFiles != null)
			{
				chainFile = soundFiles.FirstOrDefault(f => f.Name == music.chain)?.FullName;
				if (chainFile == null)
					Debug.LogWarning("[MoreOSTsModPlus] " + music.name + " chains into " + music.chain + ", which isn't in the music folder; playing it on its own.");
			}

			if (chainFile != null)
			{
				// The loop comes from this entry's own loop settings, else from the chained file's entry.
				var target = musics.FirstOrDefault(m => m.fullName == chainFile);
				// The entry's own loopstart or loopend wins; otherwise the chained file's entry
				// supplies the loop; with neither, -1 and 0 make ChainTrack loop the whole second
				// file.
				bool ownLoop = music.loopStart >= 0 || music.loopEnd > 0;
				double chainLoopStart = ownLoop ? music.loopStart : target != null ? target.loopStart : -1;
				double chainLoopEnd = ownLoop ? music.loopEnd : target != null ? target.loopEnd : -1;
				double chainLoopFade = ownLoop ? music.loopFade : target != null ? target.loopFade : 0;
				ChainTrack chain = null;
				try { chain = new ChainTrack(file, chainFile, music.chainAt, music.chainStart, music.chainFade, chainLoopStart, chainLoopEnd, chainLoopFade); }
				catch (Exception e) { Debug.LogError("[MoreOSTsModPlus] Could not play " + file + ": " + e.Message); currentSong = null; playbackFailed = true; }
				if (chain == null) yield break;
				try
				{
					// The old track stops before the new chain is built: the track feeds a volume
					// stage, which feeds a fader that starts at full level and is kept only for
					// later fade-outs.
					outputDevice.Stop();
					currentSong = chain;
					currentChainTarget = chainFile;
					currentMusicVolume = volume;
					volumeProvider = new VolumeSampleProvider(chain);
					UpdateVolume();
					fader = new FadeInOutSampleProvider(volumeProvider, false);
					outputDevice.Init(fader, false);
					Debug.Log("====== Now Playing: " + Path.GetFileName(file) + " (then " + Path.GetFileName(chainFile) + " at " + music.chainAt.ToString("0.###", CultureInfo.InvariantCulture) + "s)");
					outputDevice.Play();
					songPaused = false;
				}
				catch (Exception e) { Debug.LogError("[MoreOSTsModPlus] Could not play " + file + ": " + e.Message); currentSong = null; }
				yield break;
			}

			// Cleared here so a plain track doesn't keep blocking the previous chain's target
			// file.
			currentChainTarget = null;
			HybridTrack track = null;
			try { track = new HybridTrack(file, loopFile, loop, loopStart, loopEnd, loopFade, music?.startAt ?? 0, music?.loopFadeOut ?? 0, music?.loopFadeIn ?? 0, music?.loopTail ?? 0); }
			catch (Exception e) { Debug.LogError("[MoreOSTsModPlus] Could not play " + file + ": " + e.Message); currentSong = null; playbackFailed = true; }
			if (track == null) yield break;
			try
			{
				outputDevice.Stop();
				currentSong = track;
				currentMusicVolume = volume;
				volumeProvider = new VolumeSampleProvider(track);
				UpdateVolume();
				fader = new FadeInOutSampleProvider(volumeProvider, false);
				outputDevice.Init(fader, false);
				Debug.Log("====== Now Playing: " + Path.GetFileName(file) + (loopFile == null ? string.Empty : " (+ " + Path.GetFileName(loopFile) + ")") + (track.Loops ? " [seamless loop]" : string.Empty));
				outputDevice.Play();
				songPaused = false;
			}
			catch (Exception e) { Debug.LogError("[MoreOSTsModPlus] Could not play " + file + ": " + e.Message); currentSong = null; }
		}

		/// <summary>
		/// Runs on the fixed step, so these checks pause while the time scale is 0, unlike the
		/// polls in Update.
		/// </summary>
		void FixedUpdate()
		{
			halcyonPoll -= Time.fixedDeltaTime;
			if (halcyonPoll <= 0f)
			{
				halcyonPoll = 0.5f;
				bool active = false;
				try { active = HalcyonFightActive(); } catch { }
				if (active != halcyonActive)
				{
					halcyonActive = active;
					Debug.Log("[MoreOSTsModPlus] Halcyon shrine fight " + (active ? "started" : "ended"));
					// A Halcyon change reselects only outside boss music and phases, and only when
					// some Halcyon entry has a file.
					if (!bossActive && currentPhase == null && musics.Any(m => m.halcyon && m.fullName != null))
					{
						hasshuffled = false; listtracker = 0; PickOutMusic();
					}
				}
			}

			// A track that failed to play: pick another one (once per failing file).
			if (playbackFailed)
			{
				playbackFailed = false;
				var failed = currentSongFullName;
				currentSong = null;
				currentSongFullName = null;
				currentChainTarget = null;
				// Example: if A fails, a new track is picked; if that track fails next, again; but
				// A failing twice in a row without another failure between gets no second retry.
				if (failed != null && failed != lastFailedSong)
				{
					lastFailedSong = failed;
					PickOutMusic(bossActive);
				}
			}

			try { PollVoidlingRework(); } catch (Exception e) { Debug.LogWarning("[MoreOSTsModPlus] VoidlingRework: " + e.Message); }

			// A track that plays once has ended: pick the next one.
			var hybrid = currentSong as HybridTrack;
			// Only a HybridTrack that doesn't loop ever finishes; chains and looping tracks play
			// until replaced.
			if (hybrid != null && outputDevice != null && hybrid.Finished && !hybrid.Loops)
			{
				outputDevice.Stop();
				currentSong = null;
				currentSongFullName = null;
				PickOutMusic(bossActive);
			}
		}

		// A Halcyon shrine is in the stage and a living, non-player Halcyonite carries the Aurelionite elite buff or equipment.
		bool HalcyonFightActive()
		{
			if (FindObjectOfType<HalcyoniteShrineInteractable>() == null) return false;
			var buff = DLC2Content.Buffs.EliteAurelionite;
			var equipment = DLC2Content.Equipment.EliteAurelioniteEquipment;
			foreach (var body in CharacterBody.readOnlyInstancesList)
			{
				// Dead bodies, player-controlled ones and player-team allies are skipped, so only
				// an enemy Halcyonite counts.
				if (!body || !body.healthComponent || !body.healthComponent.alive || body.isPlayerControlled) continue;
				if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player) continue;
				if ((BodyCatalog.GetBodyName(body.bodyIndex) ?? string.Empty).IndexOf("Halcyonite", StringComparison.OrdinalIgnoreCase) < 0) continue;
				if ((buff && body.HasBuff(buff)) || (equipment && body.inventory && body.inventory.currentEquipmentIndex == equipment.equipmentIndex)) return true;
			}
			return false;
		}

		/// <summary>
		/// Restores the game's music volume only if it was captured; errors during shutdown are
		/// ignored.
		/// </summary>
		void OnDestroy()
		{
			try
			{
				if (RoR2.Console.instance != null && oldMusicVolume != string.Empty)
					RoR2.Console.instance.FindConVar("volume_music")?.SetString(oldMusicVolume);
			}
			catch { }
		}

		/// <summary>
		/// One &lt;music&gt; entry from settings.xml or one injected track; numeric fields are
		/// seconds, with -1 or 0 meaning "not set".
		/// </summary>
		public class Music
		{
			public string name;
			public string fullName;
			public string[] scenes = new string[0];
			public bool boss;
			public float volume = 1.0f;
			public bool loop;
			/// <summary>
			/// -1 means no seam loop; HybridTrack uses a seam loop as soon as loopStart is 0 or
			/// more or loopEnd is positive.
			/// </summary>
			public double loopStart = -1;
			public double loopEnd = -1;
			public double loopFade;
			public double startAt;
			/// <summary>
			/// loopTail -1 stands for "to the end of the file", set by looptail="true" or "end".
			/// </summary>
			public double loopFadeOut, loopFadeIn, loopTail;
			public string chain;  // filename of the file this one hands over to (the chain= setting)
			public string loopFileName; // the file that's this one's loop part (the loopfile= setting)
			/// <summary>
			/// chainAt stays -1 unless a chain was configured with a positive chainat.
			/// </summary>
			public double chainAt = -1, chainStart, chainFade;
			public bool afterboss;
			public bool simulacrum;
			public bool postloopvariant;
			public bool isextratrack;
			public bool halcyon;
			public string phase; // the boss phase this track belongs to; null = boss tracks in general
		}

		// Whole-file playback, looping from the start.
		public class StreamFallback : ISampleProvider
		{
			readonly AudioFileReader reader;
			readonly ISampleProvider sp;
			readonly bool loop;
			public WaveFormat WaveFormat => sp.WaveFormat;

			public StreamFallback(string file, bool loop)
			{
				reader = new AudioFileReader(file);
				ISampleProvider s = reader;
				if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
				if (s.WaveFormat.SampleRate != 44100) s = new WdlResamplingSampleProvider(s, 44100);
				sp = s; this.loop = loop;
			}

			/// <summary>
			/// Example: asked for 1000 samples with 300 left, it copies 300, rewinds the reader and
			/// fills the remaining 700 from the start; without loop it returns 300.
			/// </summary>
			public int Read(float[] buffer, int offset, int count)
			{
				var read = 0;
				while (read < count)
				{
					var n = sp.Read(buffer, offset + read, count - read);
					read += n;
					if (n == 0) { if (!loop) break; reader.Position = 0; }
				}
				return read;
			}
		}

		// Streams straight from the file while the looped part decodes on a background thread, then swaps in.
		public class HybridTrack : ISampleProvider
		{
			/// <summary>
			/// All output is 44100 Hz stereo float, whatever the source format, so stream and
			/// decoded body can be swapped mid-buffer.
			/// </summary>
			const int Rate = 44100;
			const int Ch = 2;
			readonly string file, loopFile;
			readonly WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, Ch);

			AudioFileReader reader;
			ISampleProvider stream;
			bool streaming = true;
			/// <summary>
			/// Frames of the file delivered by the stream, counted from the file's start (SeekStart
			/// adjusts it), compared with switchFrame to find the handover.
			/// </summary>
			long framesOut;
			/// <summary>
			/// Body position to continue from after a loop fade-out; -1 means the usual bodyStart.
			/// </summary>
			long enterAt = -1;
			long loopReturn = -1;  // where the decoded body restarts (-1: the body start)

			readonly int mode;     // 0 = whole file once, 1 = seam loop, 2 = whole file looped, 3 = main file then loop-part file
			/// <summary>
			/// The loop settings in seconds: start, end, fade, fade-out, fade-in and tail.
			/// </summary>
			readonly double ls, le, lf, lfo, lfi, ltail;
			float[] body;          // the seam loop, or the (de-clicked) loop file
			long bodyStart, bodyEnd;
			float[] tmp = new float[0];
			/// <summary>
			/// In source-file frames; the stream plays up to here, then the body takes over.
			/// </summary>
			long switchFrame;      // stream -> body once played this far
			/// <summary>
			/// Volatile because Prepare sets it on the background thread after filling the body
			/// fields, and Read checks it on the audio thread.
			/// </summary>
			volatile bool ready;
			long pos;              // sample index (interleaved) in body
			/// <summary>
			/// Volatile because Read sets it on the audio thread and FixedUpdate reads it on the
			/// main thread.
			/// </summary>
			public volatile bool Finished;
			public bool Loops => mode != 0;
			public WaveFormat WaveFormat => format;

			public HybridTrack(string file, string loopFile, bool loop, double loopStart, double loopEnd, double loopFade = 0, double startAt = 0,
				double loopFadeOut = 0, double loopFadeIn = 0, double loopTail = 0)
			{
				this.file = file; this.loopFile = loopFile; ls = loopStart; le = loopEnd; lf = loopFade;
				lfo = loopFadeOut; lfi = loopFadeIn; ltail = loopTail;
				// Example: a loop file gives mode 3 whatever else is set; loopstart="12.5" gives
				// 1; loop="true" alone gives 2; nothing gives 0.
				mode = loopFile != null ? 3 : loopStart >= 0 || loopEnd > 0 ? 1 : loop ? 2 : 0;
				Open();
				SeekStart(startAt);
				// Mode 0 only ever streams, so only looping modes decode in the background; the
				// thread is a background thread, so it never keeps the process alive.
				if (mode != 0) new Thread(Prepare) { IsBackground = true }.Start();
			}

			/// <summary>
			/// Also reused to restart the stream from the top when the file ends before the loop is
			/// ready, and after a failed seek; each call resets framesOut to 0.
			/// </summary>
			void Open()
			{
				if (reader != null) reader.Dispose();
				reader = new AudioFileReader(file);
				ISampleProvider s = reader;
				if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
				if (s.WaveFormat.SampleRate != Rate) s = new WdlResamplingSampleProvider(s, Rate);
				stream = s;
				framesOut = 0;
			}

			// 'start': begin the file part-way in - the loop itself is unchanged.
			void SeekStart(double startAt)
			{
				if (startAt <= 0 || reader == null) return;
				try
				{
					if (startAt >= reader.TotalTime.TotalSeconds - 0.5) return;
					reader.CurrentTime = TimeSpan.FromSeconds(startAt);
					framesOut = (long)Math.Round(reader.CurrentTime.TotalSeconds * Rate);
				}
				catch (Exception e) { Debug.LogWarning("[MoreOSTsModPlus] Could not start " + Path.GetFileName(file) + " at " + startAt.ToString("0.###", CultureInfo.InvariantCulture) + "s: " + e.Message); Open(); }
			}

			// How many leading / trailing near-silent frames to cut off.
			static void TrimCounts(float[] a, out long front, out long back)
			{
				long frames = a.Length / 2, cap = Rate / 10;
				const float silent = 0.0006f; // about -64 dBFS
				long f = 0;
				while (f < frames && f < cap && Math.Abs(a[f * 2]) < silent && Math.Abs(a[f * 2 + 1]) < silent) f++;
				long b = frames;
				while (b > f && frames - b < cap && Math.Abs(a[(b - 1) * 2]) < silent && Math.Abs(a[(b - 1) * 2 + 1]) < silent) b--;
				front = f; back = frames - b;
			}

			/// <summary>
			/// Decodes whole files into memory. On any error ready stays false and Read keeps
			/// streaming: modes 1 and 2 restart the file at its end, mode 3 finishes.
			/// </summary>
			void Prepare()
			{
				try
				{
					if (mode == 3)
					{
						// Two-part: the main file plays in full, then the separate loop part loops
						// with its own padding trimmed off.
						var main = GaplessTrack.DecodeFile(file);
						TrimCounts(main, out _, out long skipB);
						var loopSrc = GaplessTrack.DecodeFile(loopFile);
						TrimCounts(loopSrc, out long f1, out long f2);
						body = loopSrc;
						bodyStart = f1;
						bodyEnd = loopSrc.Length / 2 - f2;
						// The switchover is the moment the main file's content ends.
						switchFrame = main.Length / 2 - skipB;
						MakeDeclickLoop(loopSrc, f1, loopSrc.Length / 2 - f2, enterAtMix:false);
					}
					else
					{
						var all = GaplessTrack.DecodeFile(file);
						long n = all.Length / 2;
						if (mode == 1)
						{
							// Example: loopstart 10 and loopend 70 give frames 441,000 to
							// 3,087,000; a range under 64 frames falls back to the whole file.
							bodyStart = ls >= 0 ? (long)(ls * Rate) : 0;
							bodyEnd = le > 0 ? Math.Min(n, (long)(le * Rate)) : n;
							if (bodyEnd - bodyStart < 64) { bodyStart = 0; bodyEnd = n; }
						}
						else
						{
							TrimCounts(all, out long f1, out long f2);
							bodyStart = f1; bodyEnd = n - f2;
						}
						body = all;
						// Defaults to the loop end; the seam builders below and a fade-out can
						// move it.
						switchFrame = bodyEnd;
						long fadeStart = mode == 1 ? ApplyFadeOut(all, n) : -1; // loopfadeout: the loop's end fades out, then the switch goes early
						long srcStart = bodyStart; // remember where the real loop began: it may move below
						if (mode == 1 && (lf > 0 || lfi > 0)) MakeCrossfadeLoop(all, n);
						else MakeDeclickLoop(all, bodyStart, bodyEnd, enterAtMix:true);
						// The stream hands over where the fade-out starts and the body resumes
						// from the same source moment, so the faded copy is what plays; fadeStart
						// - srcStart converts the source frame into body coordinates, which start
						// at the old loop start.
						if (fadeStart >= 0) { switchFrame = fadeStart; enterAt = fadeStart - srcStart; }
					}
					ready = true;
					Debug.Log("[MoreOSTsModPlus] Loop ready for " + Path.GetFileName(file) + (mode == 3 ? " + " + Path.GetFileName(loopFile) : "") +
						string.Format(": loop length {0:0.000}s", (loopReturn >= 0 ? bodyEnd - loopReturn : bodyEnd - bodyStart) / (float)Rate));
				}
				catch (Exception e) { Debug.LogWarning("[MoreOSTsModPlus] Loop preparation failed for " + file + ": " + e.Message); }
			}

			// The de-click: crossfades the last 220 frames (5 ms) of the loop linearly into its start,
			// and the loop restarts right after those frames.
			void MakeDeclickLoop(float[] a, long s, long e, bool enterAtMix)
			{
				long n = Rate / 200;
				if (a == null || s < 0 || e * 2 > a.Length || e - s < n * 8) return;
				var body = new float[(e - s) * 2];
				Array.Copy(a, s * 2, body, 0, (e - n - s) * 2);
				for (long k = 0; k < n; k++)
				{
					var w = (k + .5f) / n; for (int c = 0; c < 2; c++)
						body[(e - n - s + k) * 2 + c] = a[(e - n + k) * 2 + c] * (1 - w) + a[(s + k) * 2 + c] * w;
				}
				this.body = body;
				bodyEnd = e - s; loopReturn = n;
				// With enterAtMix the stream hands over right at the blend, so the first pass is
				// streamed; otherwise the body plays from its start once the main file ends.
				if (enterAtMix) { bodyStart = e - n - s; switchFrame = e - n; }
				else bodyStart = 0;
			}

			/// <summary>
			/// Returns the source frame where the fade-out starts, or -1 when it is off or doesn't
			/// fit. It also zeroes the n frames after the loop end, so a following crossfade mixes
			/// only the faded loop end with the loop start.
			/// </summary>
			long ApplyFadeOut(float[] a, long frames)
			{
				if (lfo <= 0) return -1;
				long s = bodyStart, e = bodyEnd;
				long f = (long)(lfo * Rate), n = Math.Max(220, (long)(Math.Max(lf, lfi) * Rate));
				// Example: loopfadeout 2 gives 88,200 frames, which must end more than n + 64
				// frames after the loop start; otherwise the loop is left without a fade.
				if (f <= 0 || e - f <= s + n + 64 || e > frames)
				{
					Debug.LogWarning(string.Format("[MoreOSTsModPlus] loopfadeout {0:0.###}s doesn't fit in {1}; no fade-out.", lfo, Path.GetFileName(file)));
					return -1;
				}
				// A raised cosine from 1 at the fade start to near 0 at the loop end.
				for (long k = 0; k < f; k++) { float w = (float)(.5 + .5 * Math.Cos(Math.PI * (k + .5) / f)); a[(e - f + k) * 2] *= w; a[(e - f + k) * 2 + 1] *= w; }
				for (long k = e; k < Math.Min(frames, e + n); k++) { a[k * 2] = 0; a[k * 2 + 1] = 0; }
				Debug.Log(string.Format("[MoreOSTsModPlus] {0} fades out over {1:0.###}s before {2:0.000}s", Path.GetFileName(file), lfo, e / (float)Rate));
				return e - f;
			}

			// Renders the loop with a smooth seam. Fade-in mode: the audio after the loop end (its ending, 'looptail' seconds
			// of it or to the file's end) plays on top of the loop's opening while the loop fades in; crossfade mode:
			// the audio after the loop end crossfades into the loop start over 'loopfade' seconds.
			void MakeCrossfadeLoop(float[] a, long frames)
			{
				bool fadein = lfi > 0;
				double lf2 = fadein ? lfi : lf;
				long s = bodyStart, e = bodyEnd;
				long f = (long)(lf2 * Rate);
				// Needs f frames of audio after the loop end, because the mix reads that far past
				// it; otherwise the plain seam is kept.
				if (f <= 0 || s + f >= e || e + f > frames)
				{
					Debug.LogWarning(string.Format("[MoreOSTsModPlus] {0} {1:0.###}s doesn't fit in {2}; using a plain loop.", fadein ? "loopfadein" : "loopfade", lf2, Path.GetFileName(file)));
					return;
				}
				long n = Math.Min(220, f);
				// 'looptail': how much of the file's ending plays on afterwards; negative = to the file's end.
				long tail = 0;
				// Example: looptail 5 gives 220,500 frames, unless fewer remain after the loop
				// end; a negative value takes all the rest of the file.
				if (fadein && ltail != 0) tail = ltail < 0 ? frames - e : Math.Min(frames - e, (long)(ltail * Rate));
				// z is the longer of the fade and the tail; if that reaches the loop end, the tail
				// is dropped and the mix lasts only the fade.
				long z = Math.Max(f, tail); if (s + z >= e) { Debug.LogWarning("[MoreOSTsModPlus] looptail doesn't fit in " + Path.GetFileName(file) + "; the ending stops when the fade-in is done."); z = f; tail = 0; }
				long crackFrame = tail > 0 ? tail : f; // where the ending has faded out completely
				n = Math.Min(220, crackFrame);
				// Phase similarity of the two crossfade windows: 1.0 = perfectly in phase, 0 = unrelated or antiphase
				double dot = 0, e1 = 0, e2 = 0;
				for (long k = 0; k < f * 2; k++) { double aa = a[e * 2 + k], bb = a[s * 2 + k]; dot += aa * bb; e1 += aa * aa; e2 += bb * bb; }
				// Normalized correlation of the two windows, clamped to 0..1; the 1e-12 keeps
				// silent windows from dividing by zero.
				double cc = Math.Max(0, Math.Min(1, dot / Math.Sqrt(e1 * e2 + 1e-12)));
				if (!fadein) z = f;
				long moveLen = e - (s + z);
				var mix = new float[(z + moveLen) * 2];
				for (long k = 0; k < z; k++)
				{
					double u = Math.Min(1, (k + .5) / f);
					double cu = Math.Cos(Math.PI / 2 * u), cs = Math.Sin(Math.PI / 2 * u);
					// Example: at the crossfade midpoint both gains are 0.707; for fully
					// correlated windows (cc = 1) the sum would be 1.414, and dividing by √2
					// brings it back to 1.
					double cw = Math.Sqrt(1 + cc * Math.Sin(Math.PI * u)); // level-preserving in the middle of the crossfade
					if (fadein)
					{
						long tk = k - (crackFrame - n);
						// In fade-in mode the ending holds full level until n frames before
						// crackFrame, then drops to 0 over those n frames, while the loop start
						// rises over f frames.
						cu = k >= crackFrame ? 0 : tk < 0 ? 1 : .5 + .5 * Math.Cos(Math.PI * (tk + .5) / n);
						cw = 1;
					}
					for (int c = 0; c < 2; c++) mix[k * 2 + c] = (float)((a[(e + k) * 2 + c] * cu + a[(s + k) * 2 + c] * cs) / cw);
				}
				// After the mix the body continues with the untouched loop from s + z to the loop
				// end.
				Array.Copy(a, (s + z) * 2, mix, z * 2, moveLen * 2);
				// The body is rebuilt from 0 and spans the loop's length, so each pass wraps back
				// to the mix where the audio after the loop end blends into the loop start.
				body = mix; switchFrame = e; bodyStart = 0; bodyEnd = z + moveLen;
				Debug.Log(fadein
					? string.Format("[MoreOSTsModPlus] Fade-in loop for {0}: {1:0.000}s fades in over {2:0.###}s on top of {3:0.000}s", Path.GetFileName(file), s / (float)Rate, lfi, e / (float)Rate) +
					  (tail > 0 ? string.Format(", whose ending plays out for {0:0.000}s", tail / (float)Rate) : "")
					: string.Format("[MoreOSTsModPlus] Crossfade loop for {0}: {1:0.000}s fades into {2:0.000}s over {3:0.###}s (similarity {4:0.00})",
						Path.GetFileName(file), e / (float)Rate, s / (float)Rate, lf, cc));
			}

			/// <summary>
			/// The count is rounded down to whole stereo frames, and the 64-pass guard keeps a call
			/// from spinning when no data comes back. Example: with bodyEnd at 441,000 frames the
			/// body wraps after 882,000 samples.
			/// </summary>
			public int Read(float[] buffer, int offset, int count)
			{
				int read = 0; count &= ~1;
				int guard = 0;
				while (read < count && guard++ < 64)
				{
					if (streaming)
					{
						int want = count - read;
						if (ready)
						{
							// Once ready, reads are cut so the stream stops exactly on
							// switchFrame; before that, switchFrame may still be changing on the
							// other thread and is not read.
							long toSwitch = (switchFrame - framesOut) * Ch;
							if (toSwitch <= 0) { streaming = false; pos = (enterAt >= 0 ? enterAt : bodyStart) * Ch; continue; }
							if (want > toSwitch) want = (int)toSwitch;
						}
						if (tmp.Length < want) tmp = new float[want];
						int n = stream.Read(tmp, 0, want);
						for (int i = 0; i < n; i++) buffer[offset + read + i] = tmp[i];
						read += n; framesOut += n / Ch;
						// At the end of the file: mode 0 is finished; a ready loop starts the
						// body; looping modes still decoding reopen the file; mode 3 still
						// decoding is finished.
						if (n == 0)
						{
							if (mode == 0) { Finished = true; break; }
							if (ready) { streaming = false; pos = bodyStart * Ch; continue; }
							if (mode != 3) { Open(); continue; }
							Finished = true; break;
						}
					}
					else
					{
						long limit = bodyEnd * Ch;
						int n = (int)Math.Min(count - read, limit - pos);
						// An empty or past-the-end range jumps back to the restart point instead
						// of stalling the loop.
						if (n <= 0) { pos = (loopReturn >= 0 ? loopReturn : bodyStart) * Ch; continue; } // keep looping even on degenerate ranges
						for (int i = 0; i < n; i++) buffer[offset + read + i] = body[pos + i];
						pos += n; read += n;
						if (pos >= limit) pos = (loopReturn >= 0 ? loopReturn : bodyStart) * Ch;
					}
				}
				return read;
			}
		}

		/// <summary>Two files played back to back with a crossfade at the seam; optionally a crossfaded
		/// loop inside the second file (pre-rendered once).</summary>
		public class ChainTrack : ISampleProvider
		{
			const int Rate = 44100;
			readonly string fileA, fileB;
			/// <summary>
			/// Settings in seconds: chain point, start point in B, seam fade, and the loop start,
			/// end and fade.
			/// </summary>
			readonly double at, bStart, fade, ls, le, lf;
			readonly WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
			AudioFileReader reader;
			ISampleProvider stream;
			long framesOut;
			volatile bool ready;
			bool switched;
			long atF;                      // frame of the switch-over
			float[] mix1;                  // crossfaded around the switch
			float[] b;                     // file B, fully decoded
			long seg2Start, seg2End;       // file B's part after the switch
			float[] mix2;                  // crossfaded end -> loop start (empty if no loop)
			long loopStart, loopEnd;
			long pos; int part;            // 0 = mix1, 1 = B to end, 2 = mix2, 3 = looping B
			float[] tmp = new float[0];

			public WaveFormat WaveFormat => format;

			/// <summary>
			/// Only file A is opened here and can throw to PlayMusic; decoding both files happens
			/// on the background thread.
			/// </summary>
			public ChainTrack(string fileA, string fileB, double at, double bStart, double fade, double loopStart, double loopEnd, double loopFade)
			{
				this.fileA = fileA; this.fileB = fileB; this.at = at; this.bStart = bStart; this.fade = fade;
				ls = loopStart; le = loopEnd; lf = loopFade;
				reader = new AudioFileReader(fileA);
				ISampleProvider s = reader;
				if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
				if (s.WaveFormat.SampleRate != Rate) s = new WdlResamplingSampleProvider(s, Rate);
				stream = s;
				new Thread(Prepare) { IsBackground = true }.Start();
			}

			// Sine/cosine crossfade, scaled by the phase similarity of the two parts so the level stays even in the middle.
			static float[] Crossfade(float[] outA, long outStart, float[] inB, long inStart, long frames)
			{
				double dot = 0, e1 = 0, e2 = 0;
				for (long k = 0; k < frames * 2; k++) { double aa = outA[outStart * 2 + k], bb = inB[inStart * 2 + k]; dot += aa * bb; e1 += aa * aa; e2 += bb * bb; }
				double c = Math.Max(0, Math.Min(1, dot / Math.Sqrt(e1 * e2 + 1e-12)));
				var m = new float[frames * 2];
				for (long k = 0; k < frames; k++)
				{
					double u = Math.Min(1, (k + .5) / frames);
					double cu = Math.Cos(Math.PI / 2 * u), cs = Math.Sin(Math.PI / 2 * u), cw = Math.Sqrt(1 + c * Math.Sin(Math.PI * u));
					for (int ci = 0; ci < 2; ci++) m[k * 2 + ci] = (float)((outA[(outStart + k) * 2 + ci] * cu + inB[(inStart + k) * 2 + ci] * cs) / cw);
				}
				return m;
			}

			/// <summary>
			/// An error only logs: ready stays false and Read pads silence after A ends.
			/// </summary>
			void Prepare()
			{
				try
				{
					var a = GaplessTrack.DecodeFile(fileA);
					var bb = GaplessTrack.DecodeFile(fileB);
					long na = a.Length / 2, nb = bb.Length / 2;
					long atF = Math.Max(0, Math.Min(na, (long)(at * Rate)));
					long bStartF = Math.Max(0, Math.Min(nb - 1, (long)(bStart * Rate)));
					// Example: at 60, chainstart 2 and chainfade 1.5 give the switch at frame
					// 2,646,000 and a 66,150-frame fade starting at B's frame 88,200; the fade is
					// shortened to what remains in A or B.
					long fadeF = Math.Max(0, Math.Min((long)(fade * Rate), Math.Min(na - atF, nb - bStartF)));
					long lsF = ls >= 0 ? Math.Max(0, (long)(ls * Rate)) : 0;
					long leF = le > 0 ? Math.Min(nb, (long)(le * Rate)) : nb;
					// A loop shorter than 0.1s is no loop: the whole file loops instead.
					if (leF - lsF < Rate / 10) { lsF = 0; leF = nb; }
					long lfF = (long)(lf * Rate);
					this.atF = atF;
					mix1 = fadeF > 0 ? Crossfade(a, atF, bb, bStartF, fadeF) : new float[0];
					seg2Start = bStartF + fadeF;
					// B resumes after the part already heard in the fade; the end is kept at or
					// after the start so that range is never negative.
					seg2End = Math.Max(seg2Start, leF);
					// The loop crossfade needs its fade length both inside the loop and after its
					// end; the loop then restarts after the lfF frames mix2 already played.
					if (lfF > 0 && lsF + lfF < leF && leF + lfF <= nb) { mix2 = Crossfade(bb, leF, bb, lsF, lfF); loopStart = lsF + lfF; }
					else { mix2 = new float[0]; loopStart = lsF; }
					loopEnd = leF;
					b = bb;
					ready = true;
					Debug.Log(string.Format("[MoreOSTsModPlus] Chain ready: {0} -> {1} at {2:0.000}s (into {3:0.000}s, fade {4:0.000}s), loop {5:0.000}s -> {6:0.000}s (fade {7:0.000}s)",
						Path.GetFileName(fileA), Path.GetFileName(fileB), atF / (float)Rate, bStartF / (float)Rate, fadeF / (float)Rate, lsF / (float)Rate, leF / (float)Rate, lfF / (float)Rate));
				}
				catch (Exception e) { Debug.LogWarning("[MoreOSTsModPlus] Chain preparation failed for " + fileA + ": " + e.Message); }
			}

			/// <summary>
			/// pos counts samples, srcEnd counts frames, hence the doubling; returns 0 once the
			/// source range is used up.
			/// </summary>
			int Copy(float[] src, long srcEnd, float[] buffer, int offset, int count)
			{
				int n = (int)Math.Min(count, srcEnd * 2 - pos);
				if (n <= 0) return 0;
				for (int i = 0; i < n; i++) buffer[offset + i] = src[pos + i];
				pos += n; return n;
			}

			/// <summary>
			/// Count is rounded to whole stereo frames and the 64-pass guard caps each call. Parts
			/// cycle mix1, B to the loop end, mix2, then B from the loop start, forever; an empty
			/// mix moves straight to the next part.
			/// </summary>
			public int Read(float[] buffer, int offset, int count)
			{
				int read = 0; count &= ~1;
				int guard = 0;
				while (read < count && guard++ < 64)
				{
					if (!switched)
					{
						int want = count - read;
						if (ready)
						{
							long toSwitch = (atF - framesOut) * 2;
							// A's reader is disposed at the switch, since everything after it
							// comes from the decoded arrays.
							if (toSwitch <= 0) { switched = true; part = 0; pos = 0; try { reader.Dispose(); } catch { } continue; }
							if (want > toSwitch) want = (int)toSwitch;
						}
						if (tmp.Length < want) tmp = new float[want];
						int n = stream.Read(tmp, 0, want);
						for (int i = 0; i < n; i++) buffer[offset + read + i] = tmp[i];
						read += n; framesOut += n / 2;
						if (n == 0)
						{
							// If A ends before decoding is done, the rest of the buffer is silence
							// and the full count is returned, so the device keeps running until
							// the parts are ready.
							if (ready) { switched = true; part = 0; pos = 0; }
							else { for (int i = read; i < count; i++) buffer[offset + i] = 0; return count; }
						}
					}
					else
					{
						int n = 0;
						switch (part)
						{
							case 0: n = Copy(mix1, mix1.Length / 2, buffer, offset + read, count - read); if (n == 0) { part = 1; pos = seg2Start * 2; } break;
							case 1: case 3: n = Copy(b, loopEnd, buffer, offset + read, count - read); if (n == 0) { part = 2; pos = 0; } break;
							case 2: n = Copy(mix2, mix2.Length / 2, buffer, offset + read, count - read); if (n == 0) { part = 3; pos = loopStart * 2; } break;
						}
						read += n;
					}
				}
				return read;
			}
		}

		// A fully decoded track: an optional intro, then a loop body (or the whole file once).
		public class GaplessTrack : ISampleProvider
		{
			public const int Rate = 44100, Channels = 2;
			float[] intro, body;           // decoded interleaved stereo frames
			int pos;
			bool inIntro;
			public float Peak;             // diagnostics: the track's own level
			public volatile bool Finished;
			readonly WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels);

			public bool Loops { get; private set; }
			public string DebugInfo => string.Format("intro {0:0.00}s, loop {1:0.00}s, peak {2:0.000}",
				(intro != null ? intro.Length : 0) / (float)(Rate * 2), (body != null ? body.Length : 0) / (float)(Rate * 2), Peak);
			public WaveFormat WaveFormat => format;

			/// <summary>
			/// Example: a 3-minute stereo file becomes 180 × 44,100 × 2 = 15,876,000 floats, about
			/// 63.5 MB. It reads one second at a time until a short chunk, rejects more than two
			/// channels, and rounds the sample count down to whole frames.
			/// </summary>
			public static float[] DecodeFile(string path)
			{
				using (var reader = new AudioFileReader(path))
				{
					ISampleProvider sp = reader;
					if (sp.WaveFormat.Channels == 1) sp = new MonoToStereoSampleProvider(sp);
					else if (sp.WaveFormat.Channels > 2) throw new Exception("only mono/stereo audio is supported");
					if (sp.WaveFormat.SampleRate != Rate) sp = new WdlResamplingSampleProvider(sp, Rate);
					var chunks = new List<float[]>();
					int frames = 0, read;
					do
					{
						var chunk = new float[Rate * Channels];
						read = 0;
						while (read < chunk.Length)
						{
							int n = sp.Read(chunk, read, chunk.Length - read);
							if (n <= 0) break;
							read += n;
						}
						if (read == 0) break;
						if (read < chunk.Length) Array.Resize(ref chunk, read);
						chunks.Add(chunk);
						frames += read;
					} while (read >= Rate * Channels);
					frames &= ~1;
					var all = new float[frames];
					int c = 0;
					foreach (var chunk in chunks)
					{
						int len = Math.Min(chunk.Length, frames - c);
						Array.Copy(chunk, 0, all, c, len);
						c += len;
					}
					return all;
				}
			}

			// Strips near-silence (~ -64 dBFS) from both ends, at most 0.1 s at each end.
			static float[] Trim(float[] a, bool front, bool back)
			{
				if (a == null || a.Length == 0) return a;
				int cap = Rate / 10;
				const float silent = 0.0006f; // about -64 dBFS
				int s = 0, e = a.Length / 2;
				if (front)
					while (s < e && s < cap && Math.Abs(a[s * 2]) < silent && Math.Abs(a[s * 2 + 1]) < silent) s++;
				if (back)
					while (e > s && (a.Length / 2) - e < cap && Math.Abs(a[(e - 1) * 2]) < silent && Math.Abs(a[(e - 1) * 2 + 1]) < silent) e--;
				if (s == 0 && e == a.Length / 2) return a;
				var r = new float[(e - s) * 2];
				Array.Copy(a, s * 2, r, 0, r.Length);
				return r;
			}

			/// <summary>
			/// Frame bounds are clamped to the array and the end is kept at or after the start, so
			/// a loop end beyond the file or before the start gives a shorter or empty slice.
			/// </summary>
			static float[] Slice(float[] a, int startFrame, int endFrame)
			{
				int frames = a.Length / 2;
				startFrame = Math.Max(0, Math.Min(frames, startFrame));
				endFrame = Math.Max(startFrame, Math.Min(frames, endFrame));
				var r = new float[(endFrame - startFrame) * 2];
				Array.Copy(a, startFrame * 2, r, 0, r.Length);
				return r;
			}

			//   With loopFile   : main = intro, loopFile = loop body.
			//   With loopStart/End: the file's own intro (0..loopStart) + loop (loopStart..loopEnd).
			//   Otherwise       : the file loops whole if loop, else plays once.
			public static GaplessTrack Load(string main, string loopFile, bool loop, double loopStart, double loopEnd)
			{
				var t = new GaplessTrack();
				if (loopFile != null)
				{
					t.intro = Trim(DecodeFile(main), true, true);
					t.body = Trim(DecodeFile(loopFile), true, true);
					t.Loops = true;
				}
				else
				{
					var all = Trim(DecodeFile(main), true, true);
					int frames = all.Length / 2;
					if (loopStart >= 0 || loopEnd > 0)
					{
						int ls = loopStart >= 0 ? (int)(loopStart * Rate) : 0;
						int le = loopEnd > 0 ? (int)(loopEnd * Rate) : frames;
						t.intro = Slice(all, 0, ls);
						t.body = Slice(all, ls, le);
						t.Loops = true;
					}
					else if (loop)
					{
						t.intro = new float[0];
						t.body = all;
						t.Loops = true;
					}
					else { t.intro = all; t.body = null; t.Loops = false; }
				}
				// A loop body too short to loop
				if (t.body != null && t.body.Length < 128) { t.body = null; t.Loops = false; }
				t.inIntro = t.intro != null && t.intro.Length > 0;
				float peak = 0;
				// Only every seventh sample is checked, enough for the diagnostic level.
				foreach (var arr in new[] { t.intro, t.body }) if (arr != null)
					for (int i = 0; i < arr.Length; i += 7) { float v = Math.Abs(arr[i]); if (v > peak) peak = v; }
				t.Peak = peak;
				return t;
			}

			/// <summary>
			/// When the intro runs out, playback moves to the body or finishes; when a non-looping
			/// body ends, Finished is set and the short count is returned.
			/// </summary>
			public int Read(float[] buffer, int offset, int count)
			{
				int read = 0;
				while (read < count)
				{
					var local = inIntro ? intro : body;
					if (local == null) { Finished = true; break; }
					int n = Math.Min(count - read, local.Length - pos);
					if (n > 0)
					{
						int o = offset + read;
						for (int i = 0; i < n; i++) buffer[o + i] = local[pos + i];
						pos += n;
						read += n;
					}
					if (pos >= local.Length)
					{
						pos = 0;
						if (inIntro)
						{
							inIntro = false;
							if (body != null) continue;
							Finished = true; break;
						}
						if (!Loops) { Finished = true; break; }
					}
				}
				return read;
			}
		}

		/// <summary>
		/// Values of &lt;aftertptracks&gt;, parsed ignoring case; silence is the default.
		/// </summary>
		enum postbossmusicmode
		{
			silence,
			alttrack,
			normaltrack
		}

		/// <summary>
		/// Values of &lt;randomization&gt;, parsed ignoring case; off plays candidates in list
		/// order and is the default.
		/// </summary>
		enum randomizationmodelist
		{
			off,
			shuffle,
			shuffleonce
		}
	}
}
