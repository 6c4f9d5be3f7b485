// Stand-in for the Unity engine (assembly UnityEngine), which can't run here: objects and components with their
// messages, coroutines, time, logging, textures and scenes. Engine.Run plays the frames in place of the engine's
// player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public class Object
	{
		// Every object that is alive, in the order it was made.
		internal static readonly List<Object> live = new List<Object>();
		internal bool destroyed;
		string objectName;

		public Object() { live.Add(this); }

		public virtual string name { get => objectName; set => objectName = value; }

		// A destroyed object counts as missing: it is false and equals null.
		public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
		public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
		public override int GetHashCode() => base.GetHashCode();

		public static void Destroy(Object obj)
		{
			if (!obj) return;
			if (obj is GameObject go)
			{
				// The last component added goes first.
				for (int i = go.components.Count - 1; i >= 0; i--) Destroy(go.components[i]);
			}
			else if (obj is Component component)
			{
				if (component is Behaviour behaviour && behaviour.enabled) Engine.Send(component, "OnDisable");
				Engine.Send(component, "OnDestroy");
				component.gameObject.components.Remove(component);
			}
			obj.destroyed = true;
			live.Remove(obj);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target as Component)?.gameObject;
			if (go) go.kept = true;
		}

		public static Object FindObjectOfType(Type type) => live.FirstOrDefault(o => type.IsInstanceOfType(o) && o);

		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool kept;

		public GameObject(string name) { this.name = name; }

		public bool activeInHierarchy => this;

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		// Awake and OnEnable run at once, Start before the component's first frame.
		public Component AddComponent(Type componentType)
		{
			var component = (Component)Activator.CreateInstance(componentType, true);
			component.gameObject = this;
			components.Add(component);
			Engine.Send(component, "Awake");
			if (component is Behaviour behaviour && behaviour.enabled) Engine.Send(component, "OnEnable");
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;

		public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal bool started;

		// Runs to the first yield at once; the rest runs in later frames.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(routine);
			if (coroutine.Step()) coroutines.Add(coroutine);
			return coroutine;
		}
	}

	public class Coroutine
	{
		readonly IEnumerator routine;
		internal float resumeAt;

		internal Coroutine(IEnumerator routine) { this.routine = routine; }

		// False once the routine has ended.
		internal bool Step()
		{
			try
			{
				if (!routine.MoveNext()) return false;
			}
			catch (Exception e) { Debug.LogError(e); return false; }
			resumeAt = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
			return true;
		}
	}

	public class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static float fixedDeltaTime { get; set; } = 0.02f;
	}

	public static class Mathf
	{
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	}

	// To standard output; Console.Out is safe from any thread.
	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
		public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
	}

	public class Texture2D : Object
	{
		public int width { get; private set; }
		public int height { get; private set; }

		public Texture2D(int width, int height) { Reinitialize(width, height); }

		public bool Reinitialize(int width, int height)
		{
			this.width = width;
			this.height = height;
			return true;
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	// The engine's player loop: Start, FixedUpdate every fixedDeltaTime, Update, then the coroutines, frame by frame.
	public static class Engine
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double lastFrame, fixedTime;
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

		// Runs the frames for that many seconds of real time.
		public static void Run(double seconds)
		{
			var end = clock.Elapsed.TotalSeconds + seconds;
			lastFrame = clock.Elapsed.TotalSeconds;
			while (clock.Elapsed.TotalSeconds < end)
			{
				Thread.Sleep(10);
				Frame();
			}
		}

		static void Frame()
		{
			var now = clock.Elapsed.TotalSeconds;
			// As in the engine, one frame's time step is never more than a third of a second.
			var dt = (float)Math.Min(now - lastFrame, 1 / 3.0);
			lastFrame = now;
			Time.deltaTime = Time.unscaledDeltaTime = dt;
			Time.time += dt;
			foreach (var b in Behaviours()) if (!b.started) { b.started = true; Send(b, "Start"); }
			while (fixedTime + Time.fixedDeltaTime <= Time.time)
			{
				fixedTime += Time.fixedDeltaTime;
				foreach (var b in Behaviours()) Send(b, "FixedUpdate");
			}
			foreach (var b in Behaviours()) Send(b, "Update");
			foreach (var b in Behaviours())
				foreach (var c in b.coroutines.ToArray())
					if (b && c.resumeAt <= Time.time && !c.Step()) b.coroutines.Remove(c);
		}

		static IEnumerable<MonoBehaviour> Behaviours() => Object.live.OfType<MonoBehaviour>().ToArray().Where(b => b && b.enabled);

		// Calls a message that the component's class declares, public or not.
		internal static void Send(Component component, string message)
		{
			if (!(component is MonoBehaviour) || !component) return;
			var type = component.GetType();
			if (!messages.TryGetValue((type, message), out var method))
			{
				for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				messages[(type, message)] = method;
			}
			try { method?.Invoke(component, null); }
			catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
		}

		// Destroys every object that isn't kept by DontDestroyOnLoad (or all of them), the newest first.
		public static void DestroyObjects(bool kept)
		{
			foreach (var go in Object.live.OfType<GameObject>().Reverse().ToArray())
				if (kept || !go.kept) Object.Destroy(go);
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single,
		Additive
	}

	public struct Scene
	{
		public string name { get; internal set; }

		public bool IsValid() => name != null;
	}

	public static class SceneManager
	{
		static Scene activeScene;

		public static event Action<Scene, LoadSceneMode> sceneLoaded;

		public static Scene GetActiveScene() => activeScene;

		public static void LoadScene(string sceneName)
		{
			Engine.DestroyObjects(false);
			activeScene = new Scene { name = sceneName };
			sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
		}
	}
}
