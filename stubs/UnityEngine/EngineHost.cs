// Stand-in for the game engine's frame loop and small services (UnityEngine): Debug, Time,
// Input, AnimationCurve and the inspector attributes. EngineHost is the stand-in's own: it runs
// frames and sends the engine's messages, and lets a host use the mouse. Not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; internal set; }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        /// <summary>Straight lines between keys, flat past the ends, 0 with no keys.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    /// <summary>Runs the scene's frames and sends the engine's messages.</summary>
    public static class EngineHost
    {
        private class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float NextTime;
            public float Interval;
        }

        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly List<Invocation> s_invocations = new List<Invocation>();
        private static float s_physicsTime;
        private static Collider s_pressed;

        /// <summary>Calls the component's method of that name, private and inherited ones included.</summary>
        internal static void Send(Component target, string message, params object[] args)
        {
            Type type = target.GetType();
            Dictionary<string, MethodInfo> methods;
            if (!s_methods.TryGetValue(type, out methods)) s_methods[type] = methods = new Dictionary<string, MethodInfo>();
            MethodInfo method;
            if (!methods.TryGetValue(message, out method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    // A method is found only if its parameter count matches the arguments. Unity
                    // also accepts a collision message such as OnCollisionStay declared with no
                    // parameter, which this stub never calls.
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                }
                methods[message] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // As the engine does: the exception is logged and the frame goes on.
                Console.WriteLine(e.InnerException);
            }
        }

        /// <summary>Runs one frame: Start where due, each physics step due (FixedUpdate, then contacts), Update, mouse drag, invokes.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Broadcast(null);
            s_physicsTime += deltaTime;
            while (s_physicsTime >= Time.fixedDeltaTime * 0.999f)
            {
                s_physicsTime -= Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                SendContacts();
            }
            Broadcast("Update");
            if (s_pressed != null) SendToObject(s_pressed.gameObject, "OnMouseDrag");
            foreach (Invocation call in s_invocations.ToArray())
            {
                if (call.Target == null)
                {
                    s_invocations.Remove(call);
                }
                else if (Time.time >= call.NextTime)
                {
                    call.NextTime += call.Interval;
                    Send(call.Target, call.Method);
                }
            }
        }

        public static void PressMouse(Collider collider, Vector3 position)
        {
            Input.mousePosition = position;
            s_pressed = collider;
            SendToObject(collider.gameObject, "OnMouseDown");
        }

        public static void MoveMouse(Vector3 position)
        {
            Input.mousePosition = position;
        }

        public static void ReleaseMouse()
        {
            if (s_pressed != null) SendToObject(s_pressed.gameObject, "OnMouseUp");
            s_pressed = null;
        }

        /// <summary>Destroys every scene object, so a host can lay out a new scene.</summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.s_scene.ToArray()) Object.Destroy(go);
            s_invocations.Clear();
            s_pressed = null;
            s_physicsTime = 0f;
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float interval)
        {
            s_invocations.Add(new Invocation { Target = target, Method = method, NextTime = Time.time + delay, Interval = interval });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            s_invocations.RemoveAll(call => call.Target == target && call.Method == method);
        }

        // Sends the message to each enabled behaviour on an active scene object, after its Start.
        private static void Broadcast(string message)
        {
            foreach (Behaviour b in GameObject.s_scene.Where(go => go.IsLive).SelectMany(go => go.m_components.OfType<Behaviour>()).ToArray())
            {
                if (b.m_destroyed || !b.enabled || !b.gameObject.IsLive) continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    Send(b, "Start");
                }
                if (message != null) Send(b, message);
            }
        }

        private static void SendToObject(GameObject go, string message, params object[] args)
        {
            foreach (Component c in go.m_components.ToArray()) Send(c, message, args);
        }

        // Each pair of overlapping colliders on different objects: a trigger if either one is.
        private static void SendContacts()
        {
            // Every overlapping pair gets only a Stay message on each step. Unity also sends Enter
            // and Exit messages, and it sends none at all unless at least one of the two colliders
            // has a Rigidbody.
            Collider[] colliders = Collider.Live().ToArray();
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if (a.gameObject == b.gameObject || !a.Overlaps(b)) continue;
                    if (a.isTrigger || b.isTrigger)
                    {
                        SendToObject(a.gameObject, "OnTriggerStay", b);
                        SendToObject(b.gameObject, "OnTriggerStay", a);
                    }
                    else
                    {
                        SendToObject(a.gameObject, "OnCollisionStay", Contact(b));
                        SendToObject(b.gameObject, "OnCollisionStay", Contact(a));
                    }
                }
            }
        }

        private static Collision Contact(Collider other)
        {
            return new Collision { contacts = new[] { new ContactPoint { otherCollider = other } } };
        }
    }
}
