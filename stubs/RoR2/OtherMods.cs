// Stand-in for the three other mods that the plug-in looks for by name (Fathomless Voidling, VoidlingRework,
// EnemiesReturns): their types live in the game's stand-in so that they are loaded before the plug-in starts, as the
// loader would have loaded those mods.
using UnityEngine;

namespace FathomlessVoidling.Controllers
{
	public class FathomlessMissionController : MonoBehaviour
	{
		public static FathomlessMissionController instance { get; private set; }

		// 0..2
		public int currentPhase;

		void Awake() { instance = this; }

		public int GetCurrentPhase() => currentPhase;
	}
}

namespace VoidlingRework
{
	public static class VoidlingReworkPlugin
	{
		public static bool ReworkEnabled { get; set; }
		public static string MusicPhase { get; set; }
		public static int MusicRank { get; set; }
	}
}

namespace FathomlessVoidling.EntityStates
{
	public class BetterSpawnState : global::EntityStates.EntityState { }
}

namespace EnemiesReturns.ModdedEntityStates.Judgement.Arraign.Phase1
{
	public class Spawn : global::EntityStates.EntityState { }
}

namespace EnemiesReturns.ModdedEntityStates.Judgement.WaveInteractable
{
	public class StartingUp : global::EntityStates.EntityState { }
}
