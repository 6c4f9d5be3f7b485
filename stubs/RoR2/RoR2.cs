// Stand-in for the game (assembly RoR2), which can't run here: the types and members the plug-in names, and the
// few that the example uses to make things happen as they would in a run. The methods that the plug-in patches
// are kept from inlining and keep their parameter names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace RoR2
{
	public class EntityStateMachine : MonoBehaviour
	{
		public EntityState state;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetState(EntityState newState)
		{
			newState.outer = this;
			state = newState;
		}
	}

	public class Interactor : MonoBehaviour
	{
	}

	public class TeleporterInteraction : MonoBehaviour
	{
		public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnInteractionBegin(Interactor activator) { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RpcClientOnActivated(GameObject activator) { }

		// The charge has reached 100%.
		public void FinishCharging() { onTeleporterChargedGlobal?.Invoke(this); }
	}

	public enum TeamIndex
	{
		None = -1,
		Neutral,
		Player,
		Monster
	}

	public class TeamComponent : MonoBehaviour
	{
		public TeamIndex teamIndex = TeamIndex.None;
	}

	public class HealthComponent : MonoBehaviour
	{
		public float health = 100f;

		public bool alive => health > 0f;
	}

	public enum EquipmentIndex
	{
		None = -1
	}

	public class Inventory : MonoBehaviour
	{
		public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
	}

	public class BuffDef : UnityEngine.Object
	{
	}

	public class EquipmentDef : UnityEngine.Object
	{
		public EquipmentIndex equipmentIndex;
	}

	public static class DLC2Content
	{
		public static class Buffs
		{
			public static BuffDef EliteAurelionite = new BuffDef { name = "bdEliteAurelionite" };
		}

		public static class Equipment
		{
			public static EquipmentDef EliteAurelioniteEquipment = new EquipmentDef { name = "EliteAurelioniteEquipment", equipmentIndex = 0 };
		}
	}

	public enum BodyIndex
	{
		None = -1
	}

	// A body's index stands for the name of its object.
	public static class BodyCatalog
	{
		static readonly List<string> bodyNames = new List<string>();

		/// <summary>
		/// An unknown name is appended and given the next index, where the game returns
		/// BodyIndex.None.
		/// </summary>
		public static BodyIndex FindBodyIndex(string bodyName)
		{
			var index = bodyNames.IndexOf(bodyName);
			if (index < 0) { index = bodyNames.Count; bodyNames.Add(bodyName); }
			return (BodyIndex)index;
		}

		public static string GetBodyName(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < bodyNames.Count ? bodyNames[(int)bodyIndex] : null;
	}

	public class CharacterBody : MonoBehaviour
	{
		static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
		public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
		public static event Action<CharacterBody> onBodyStartGlobal;
		public static event Action<CharacterBody> onBodyDestroyGlobal;

		readonly List<BuffDef> buffs = new List<BuffDef>();
		public BodyIndex bodyIndex = BodyIndex.None;
		public bool isPlayerControlled;
		public HealthComponent healthComponent { get; private set; }
		public TeamComponent teamComponent { get; private set; }
		public Inventory inventory { get; private set; }

		void Awake()
		{
			bodyIndex = BodyCatalog.FindBodyIndex(name);
			healthComponent = GetComponent<HealthComponent>();
			teamComponent = GetComponent<TeamComponent>();
			inventory = GetComponent<Inventory>();
		}

		void OnEnable() { instancesList.Add(this); }
		void OnDisable() { instancesList.Remove(this); }
		void Start() { onBodyStartGlobal?.Invoke(this); }
		void OnDestroy() { onBodyDestroyGlobal?.Invoke(this); }

		public void AddBuff(BuffDef buffDef) { buffs.Add(buffDef); }

		public bool HasBuff(BuffDef buffDef) => buffs.Contains(buffDef);
	}

	public enum SceneIndex
	{
		Invalid = -1
	}

	public class SceneDef
	{
		public string cachedName;
		public SceneIndex sceneDefIndex;
	}

	public static class SceneCatalog
	{
		static readonly List<SceneDef> sceneDefs = new List<SceneDef>();

		public static SceneDef mostRecentSceneDef { get; set; }

		// One stable index per scene name.
		public static SceneDef GetSceneDefFromSceneName(string name)
		{
			// An unknown name gets a new definition with the next index, where the game returns
			// null.
			var sceneDef = sceneDefs.Find(d => d.cachedName == name);
			if (sceneDef == null) sceneDefs.Add(sceneDef = new SceneDef { cachedName = name, sceneDefIndex = (SceneIndex)sceneDefs.Count });
			return sceneDef;
		}
	}

	public class Run : MonoBehaviour
	{
		public static Run instance { get; private set; }

		public int loopClearCount;

		// A run goes on from stage to stage.
		void Awake()
		{
			instance = this;
			DontDestroyOnLoad(gameObject);
		}
	}

	public class InfiniteTowerRun : Run
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		void Start() { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnDestroy() { }
	}

	public class RoR2Application : MonoBehaviour
	{
		public static bool isLoading { get; set; }
		public static bool loadFinished { get; set; }

		void Awake() { loadFinished = true; }
	}

	public class Console : MonoBehaviour
	{
		public static Console instance { get; private set; }

		readonly Dictionary<string, BaseConVar> conVars = new Dictionary<string, BaseConVar>();

		void Awake()
		{
			instance = this;
			// Only this one variable exists here, unlike the game's console, which registers many.
			conVars["volume_music"] = new BaseConVar("100");
		}

		public BaseConVar FindConVar(string name) => conVars.TryGetValue(name, out var conVar) ? conVar : null;
	}

	public class BaseConVar
	{
		string value;

		public BaseConVar(string defaultValue) { value = defaultValue; }

		public string GetString() => value;

		public void SetString(string newValue) { value = newValue; }
	}

	public class HalcyoniteShrineInteractable : MonoBehaviour
	{
	}

	// 2 = the trial is complete.
	public class TrialController : MonoBehaviour
	{
		public int _trialControllerState;
	}
}

namespace RoR2.UI
{
	public class PauseScreenController : MonoBehaviour
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnEnable() { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnDisable() { }
	}
}

public class LoadingScreenCanvas : MonoBehaviour
{
	public static LoadingScreenCanvas Instance;

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Awake() { Instance = this; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnLoadComplete() { }
}

namespace EntityStates
{
	public class EntityState
	{
		public RoR2.EntityStateMachine outer;
	}
}

namespace EntityStates.Missions.BrotherEncounter
{
	public class Phase1 : EntityState { }
	public class Phase2 : EntityState { }
	public class Phase3 : EntityState { }
	public class Phase4 : EntityState { }
	public class EncounterFinished : EntityState { }
}

namespace EntityStates.MeridianEvent
{
	public class Phase1 : EntityState { }
	public class Phase2 : EntityState { }
	public class Phase3 : EntityState { }
	public class MeridianEventCleared : EntityState { }
}

namespace EntityStates.FalseSonBoss
{
	public class HeartSpawnState : EntityState { }
	public class SkyJumpDeathState : EntityState { }
}

namespace EntityStates.SolusWing
{
	public class SpawnState : EntityState { }
	public class DeathState : EntityState { }
	public class FinalDeathState : EntityState { }
}

namespace EntityStates.SolusWing2
{
	public class Mission5Death : EntityState { }
}

namespace EntityStates.Missions.SolutionalHaunt.SolusWingBossEncounter
{
	public class EncounterFinished : EntityState { }
}

namespace EntityStates.SolusHeart
{
	public class CutsceneTransformation : EntityState { }
}

namespace EntityStates.SolusHeart.Death
{
	public class SolusHeartFinaleSequence : EntityState
	{
		public class Offering : EntityState { }
	}
	public class MissionCompleted : EntityState { }
}

namespace EntityStates.VoidRaidCrab
{
	public class SpawnState : EntityState { }
	public class DeathState : EntityState { }
}

namespace EntityStates.Missions.ChampRush
{
	public class StartChampRush : EntityState { }
	public class QuadrantPhase : EntityState { }
	public class BossWave : EntityState { }
	public class ReaperSpawn : EntityState { }
	public class ReaperFight : EntityState { }
	public class ReaperSpawnSecondPhase : EntityState { }
	public class ReaperFightSecondPhase : EntityState { }
	public class Aftermath : EntityState { }
	public class Finished : EntityState { }
}

namespace EntityStates.ChampRushReaper
{
	public class SpawnState : EntityState { }
	public class ReaperSecondPhaseSpawnTransition : EntityState { }
	public class PhaseTransitionSpawnState : EntityState { }
	public class DeathState : EntityState { }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
	public class Phase1 : EntityState { }
	public class Phase2 : EntityState { }
	public class Phase3 : EntityState { }
	public class Phase4 : EntityState { }
	public class BossDeath : EntityState { }
	public class EncounterFinished : EntityState { }
}

namespace EntityStates.Providence
{
	public class DeathStateFinal : EntityState { }
}

namespace EntityStates.ArtifactShell
{
	public class StartHurt : EntityState { }
	public class Death : EntityState { }
}
