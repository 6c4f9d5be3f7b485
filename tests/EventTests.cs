// Jobs 3 to 16: each game event, raised from the example as the game would, changes the music.
// A change takes the 1.5 s fade-out; one that the plug-in polls for can take a poll's interval more, so those steps wait 3 s.
using System.IO;
using System.Linq;
using Xunit;
using static Game;

public class EventTests
{
	/// <summary>
	/// Prefix joined to each state name in the boss-phase test, so that every state command carries
	/// the full dotted type name.
	/// </summary>
	const string Brother = "EntityStates.Missions.BrotherEncounter.";

	/// <summary>
	/// Builds settings.xml from the options and track attributes and makes a 20 s, 440 Hz tone for
	/// each track. The tone's file name is the text between the first two double quotes, so each
	/// track string must start with its name attribute: name="st.wav" scenes=... splits to [name=,
	/// st.wav, ...] and gives st.wav:20. Because every tone has the same pitch, callers compare
	/// only the printed order of files.
	/// </summary>
	static string[] Run(string options, string[] tracks, string commands) =>
		Played(Play(ModFolder(Settings(options, tracks), tracks.Select(t => (t.Split('"')[1] + ":20", 440.0)).ToArray()), commands));

	/// <summary>
	/// Stage, boss and after-boss tracks for one scene; tests take its first two entries to leave
	/// out the after-boss track.
	/// </summary>
	static readonly string[] StageBossAfter = { "name=\"st.wav\" scenes=\"golemplains\"", "name=\"boss.wav\" scenes=\"golemplains\" boss=\"true\"", "name=\"after.wav\" scenes=\"golemplains\" afterboss=\"true\"" };

	[Fact]
	public void TheTeleporterPlaysTheBossTracks()
	{
		// The folder holds no after.wav, which is never needed here because the teleporter is
		// never charged.
		var output = Play(ModFolder(Settings("", StageBossAfter), ("st.wav:20", 440), ("boss.wav:20", 550)), "scene golemplains; wait 2; body spawn; wait; teleporter start; wait 2");
		Assert.Equal(new[] { "st.wav", "boss.wav" }, Played(output));
		// Splitting on the text yields one more piece than it has occurrences, so subtracting 1
		// counts the usage errors. Two are expected, one for each command given without arguments
		// (body spawn, wait), and boss.wav still plays after them.
		Assert.Equal(2, output.Split("error: usage").Length - 1);
	}

	[Theory]
	[InlineData("silence", true, "st.wav,boss.wav")]
	[InlineData("alttrack", true, "st.wav,boss.wav,after.wav")]
	[InlineData("alttrack", false, "st.wav,boss.wav,st.wav")]
	[InlineData("normaltrack", true, "st.wav,boss.wav,st.wav")]
	public void AfterTheTeleporterTheSettingChoosesTheMusic(string mode, bool afterTracks, string expected)
	{
		// Without after.wav, alttrack falls back to the stage track, as the third case expects.
		var tracks = afterTracks ? StageBossAfter : StageBossAfter.Take(2).ToArray();
		// With silence the list stops at boss.wav; normaltrack returns to st.wav even when an
		// after-boss track exists.
		Assert.Equal(expected.Split(','), Run("<aftertptracks>" + mode + "</aftertptracks>", tracks, "scene golemplains; wait 2; teleporter start; wait 2; teleporter charged; wait 2"));
	}

	[Fact]
	public void BossPhasesPlayTheirTracksRanksOnlyRiseAndTheEndPlaysTheAfterBossTracks()
	{
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"boss.wav\" scenes=\"moon2,voidraid\" boss=\"true\"", "name=\"p2.wav\" scenes=\"moon2\" phase=\"2\"", "name=\"after.wav\" scenes=\"moon2\" afterboss=\"true\"", "name=\"v2.wav\" scenes=\"voidraid\" phase=\"2\"" };
		// The list has one entry per file started. Between p2.wav and after.wav only one boss.wav
		// appears, although both Phase1 (waited on for just 1 s) and Phase3 are raised there. In
		// voidraid, st.wav is followed directly by v2.wav, so the joint body's spawn adds no entry
		// even though boss.wav lists voidraid.
		Assert.Equal(new[] { "st.wav", "boss.wav", "p2.wav", "boss.wav", "after.wav", "st.wav", "v2.wav" }, Run("", tracks,
			"scene moon2; wait 2; state " + Brother + "Phase1; wait 2; state " + Brother + "Phase2; wait 2; state " + Brother + "Phase1; wait 1; state " + Brother + "Phase3; wait 2; state " + Brother + "EncounterFinished; wait 2; " +
			"scene voidraid; wait 2; state EntityStates.VoidRaidCrab.SpawnState VoidRaidCrabJointBody; wait 2; state EntityStates.VoidRaidCrab.SpawnState MiniVoidRaidCrabBodyPhase2; wait 2"));
	}

	[Fact]
	public void AurelionitePlaysHerTracksInFalseSonsPhase3AndHerGildedCoastFight()
	{
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"p3.wav\" scenes=\"meridian\" phase=\"3\"", "name=\"au.wav\" scenes=\"meridian\" phase=\"3-aurelionite\"", "name=\"after.wav\" scenes=\"goldshores\" afterboss=\"true\"", "name=\"gs.wav\" scenes=\"nowhere\"" };
		// The TitanGoldBody spawn raised before Phase3 adds no entry. gs.wav's only scene is
		// nowhere, so it plays in goldshores solely because the option names it. The kill then
		// brings the goldshores after-boss track.
		Assert.Equal(new[] { "st.wav", "p3.wav", "au.wav", "st.wav", "gs.wav", "after.wav" }, Run("", tracks,
			"scene meridian; wait 2; body spawn TitanGoldBody; wait 1; state EntityStates.MeridianEvent.Phase3; wait 2; body spawn TitanGoldBody; wait 2; " +
			"scene goldshores; wait 2; option \"Gilded Coast\" AurelioniteTrack gs.wav; body spawn TitanGoldBody; wait 2; body kill TitanGoldBody; wait 2"));
	}

	[Fact]
	public void TheHalcyonShrineFightPlaysItsTracksUntilItEnds()
	{
		// halcyon="true" on a wildcard track makes it play in blackbeach only while the fight
		// lasts.
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"hal.wav\" scenes=\"*\" halcyon=\"true\"" };
		// Neither a player nor a Halcyonite without the buff starts the fight.
		Assert.Equal(new[] { "st.wav", "hal.wav", "st.wav" }, Run("", tracks,
			"scene blackbeach; wait 2; shrine; body spawn HalcyonitePlayer aurelionite player; body spawn HalcyoniteWithoutBuff; wait 1; body spawn HalcyoniteBody aurelionite; wait 3; body kill HalcyoniteBody; wait 3"));
	}

	[Fact]
	public void TheSimulacrumPlaysItsTracks()
	{
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"sim.wav\" scenes=\"*\" simulacrum=\"true\"" };
		// Ending the Simulacrum returns to the stage track.
		Assert.Equal(new[] { "st.wav", "sim.wav", "st.wav" }, Run("", tracks, "scene golemplains; wait 2; simulacrum start; wait 2; simulacrum end; wait 2"));
	}

	[Theory]
	[InlineData("true", "st.wav,ex.wav,st.wav")]
	[InlineData("false", "st.wav")]
	public void TheArtifactTrialPlaysTheExtraTracksWhenEnabled(string enabled, string expected)
	{
		// ex.wav matches every scene, so only the trial's states and the setting decide whether it
		// plays.
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"ex.wav\" scenes=\"*\" isextratrack=\"true\"" };
		// With the setting false, st.wav keeps playing through both trial states.
		Assert.Equal(expected.Split(','), Run("<playextratracks>" + enabled + "</playextratracks>", tracks,
			"scene artifactworld; wait 2; state EntityStates.ArtifactShell.StartHurt; wait 2; state EntityStates.ArtifactShell.Death; wait 2"));
	}

	[Fact]
	public void JudgementWavesPlayTheBossThenTheExtraTracksAndArraignTheAfterBossTracks()
	{
		const string Judgement = "EnemiesReturns.ModdedEntityStates.Judgement.";
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"boss.wav\" scenes=\"*\" boss=\"true\"", "name=\"ex.wav\" scenes=\"*\" boss=\"true\" isextratrack=\"true\"", "name=\"after.wav\" scenes=\"*\" afterboss=\"true\"" };
		// The trailing "; " lets waves be chained directly; Play turns each "; " into a line
		// break.
		var wave = "state " + Judgement + "WaveInteractable.StartingUp; ";
		// The first wave brings boss.wav. Four more waves bring a single ex.wav, the first three
		// raised with no wait between them. Arraign's spawn and the outro scene each play
		// after.wav, with golemplains' st.wav in between.
		Assert.Equal(new[] { "st.wav", "boss.wav", "ex.wav", "after.wav", "st.wav", "after.wav" }, Run("<playextratracks>true</playextratracks>", tracks,
			"scene enemiesreturns_judgement; wait 2; " + wave + "wait 2; " + wave + wave + wave + "wait 1; " + wave + "wait 2; state " + Judgement + "Arraign.Phase1.Spawn; wait 2; " +
			"scene golemplains; wait 2; scene enemiesreturns_judgementoutro; wait 2"));
	}

	[Fact]
	public void TheLoadingScreenPlaysTheLoadingTracksUntilTheLoadIsDone()
	{
		// The leading = makes load.wav match only the scene named exactly loadingbasic, while
		// st.wav is limited to the Simulacrum.
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\" simulacrum=\"true\"", "name=\"load.wav\" scenes=\"=loadingbasic\"" };
		// In the Simulacrum the loading screen still plays its own tracks; once loaded, the Simulacrum's return.
		var output = Play(ModFolder(Settings("", tracks), ("st.wav:20", 440), ("load.wav:20", 550)), "simulacrum start; loading show; scene loadingbasic; wait 2; loading done; wait 3");
		Assert.Equal(new[] { "load.wav", "st.wav" }, Played(output));
		Assert.Contains("LOADING SCREEN DONE", output);
	}

	[Fact]
	public void ACompletedTrialPlaysTheTrialCompleteTracks()
	{
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"tc.wav\" scenes=\"*\" phase=\"trialcomplete\"" };
		Assert.Equal(new[] { "st.wav", "tc.wav" }, Run("", tracks, "scene wispgraveyard; wait 2; trial complete; wait 3"));
	}

	[Fact]
	public void FathomlessVoidlingPhasesPlayTheirTracksOnceTheBossHasStarted()
	{
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"boss.wav\" scenes=\"*\" boss=\"true\"", "name=\"v2.wav\" scenes=\"voidraid\" phase=\"2\"", "name=\"v3.wav\" scenes=\"voidraid\" phase=\"3\"" };
		// The "fathomless 1" raised before the boss has started adds nothing. After
		// BetterSpawnState, 1 and 2 bring v2.wav and v3.wav in turn.
		Assert.Equal(new[] { "st.wav", "boss.wav", "v2.wav", "v3.wav" }, Run("", tracks,
			"scene voidraid; fathomless 1; wait 2; fathomless 0; state FathomlessVoidling.EntityStates.BetterSpawnState; wait 2; fathomless 1; wait 3; fathomless 2; wait 3"));
	}

	[Fact]
	public void VoidlingReworkPhasesPlayTheirTracksSilenceStopsAndDefeatPlaysTheAfterBossMusic()
	{
		var speaker = Path.GetTempFileName();
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"sp.wav\" scenes=\"voidraid\" phase=\"spiral\"", "name=\"after.wav\" scenes=\"*\" afterboss=\"true\"" };
		// Each track has its own pitch, so the speaker recording can tell the tracks apart.
		var output = Play(ModFolder(Settings("", tracks), ("st.wav:20", 440), ("sp.wav:20", 550), ("after.wav:20", 660)),
			"scene voidraid; wait 2; rework spiral 20; wait 2; rework silence 30; wait 3; rework defeat 100; wait 2", speaker);
		// Silence starts no file, so it shows up only in the speaker sequence, as the 0 between
		// 550 and 660.
		Assert.Equal(new[] { "st.wav", "sp.wav", "after.wav" }, Played(output));
		// Sequence merges runs of equal quarter-second readings, so each stretch of sound counts
		// once.
		Assert.Equal(new double[] { 440, 550, 0, 660 }, Sequence(Game.Heard(speaker, 440, 550, 660)));
	}

	[Fact]
	public void PostLoopTracksPlayOnTheLoopScenesOnceTheRunHasLooped()
	{
		var tracks = new[] { "name=\"st.wav\" scenes=\"*\"", "name=\"pl.wav\" scenes=\"golemplains\" postloopvariant=\"true\"" };
		// With loops at 1, golemplains plays st.wav; at 2, foggyswamp is not a loop scene and adds
		// no entry; golemplains then switches to pl.wav.
		Assert.Equal(new[] { "st.wav", "pl.wav" }, Run("<postloopstagetracksettings loopscenes=\"blackbeach, golemplains\" enableatloop=\"2\" />", tracks,
			"run loops 1; scene golemplains; wait 2; run loops 2; scene foggyswamp; wait 2; scene golemplains; wait 2"));
	}

	[Fact]
	public void PauseSilencesTheMusicAndUnpauseResumesIt()
	{
		var speaker = Path.GetTempFileName();
		var output = Play(ModFolder(Settings("", "name=\"st.wav\" scenes=\"*\""), ("st.wav:20", 440)), "scene golemplains; wait 1; pause; wait 1; unpause; wait 1", speaker);
		// Unpausing prints no new Now Playing line; the resumed track is detected only by the
		// speaker.
		Assert.Equal(new[] { "st.wav" }, Played(output));
		Assert.Equal(new double[] { 440, 0, 440 }, Sequence(Game.Heard(speaker, 440)));
	}
}
