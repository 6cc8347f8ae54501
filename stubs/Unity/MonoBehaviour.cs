// Stand-in for Unity's UnityEngine.MonoBehaviour (the engine can't be had here): magic methods found by name, coroutines and Invoke on the player loop's virtual clock.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        private static readonly ConcurrentDictionary<(Type, string, string), MethodInfo> methodCache =
            new ConcurrentDictionary<(Type, string, string), MethodInfo>();

        internal bool awakeCalled;
        internal bool startCalled;
        internal bool pendingInScope;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (gameObject == null || !gameObject.activeInHierarchy || isDestroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.runner?.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            EngineHost.StopCoroutines(this, routine);
        }

        public void StopAllCoroutines()
        {
            EngineHost.StopCoroutines(this, null);
        }

        public void Invoke(string methodName, float time)
        {
            EngineHost.AddInvoke(this, methodName, time);
        }

        public void CancelInvoke()
        {
            EngineHost.CancelInvokes(this, null);
        }

        public void CancelInvoke(string methodName)
        {
            EngineHost.CancelInvokes(this, methodName);
        }

        public bool IsInvoking()
        {
            return EngineHost.IsInvoking(this, null);
        }

        public bool IsInvoking(string methodName)
        {
            return EngineHost.IsInvoking(this, methodName);
        }

        /// <summary>
        /// The most-derived declaration of a method by name and parameter types, any visibility, as Unity finds
        /// its messages.
        /// </summary>
        internal static MethodInfo FindMethod(Type type, string methodName, Type[] parameterTypes)
        {
            return methodCache.GetOrAdd((type, methodName, string.Join(",", (object[])parameterTypes)), _ =>
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var method = t.GetMethod(methodName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, parameterTypes, null);
                    if (method != null)
                    {
                        return method;
                    }
                }
                return null;
            });
        }

        /// <summary>Calls a message if the script declares it; exceptions are logged as Unity does.</summary>
        internal bool SendMessageIfDeclared(string methodName, params object[] args)
        {
            var types = new Type[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                types[i] = args[i].GetType();
            }
            var method = FindMethod(GetType(), methodName, types);
            if (method == null)
            {
                return false;
            }
            try
            {
                var result = method.Invoke(this, args);
                if (result is IEnumerator routine && methodName == "Start" && !isDestroyed && gameObject.activeInHierarchy)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            return true;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal CoroutineRunner runner;

        internal Coroutine()
        {
        }
    }

    /// <summary>Runs one coroutine: a stack of nested enumerators and the condition it waits for.</summary>
    internal sealed class CoroutineRunner
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Func<bool> waitCondition;

        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        internal readonly Coroutine Handle;
        internal bool Finished { get; private set; }

        internal CoroutineRunner(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            stack.Push(routine);
            Handle = new Coroutine { runner = this };
        }

        internal void Stop()
        {
            Finished = true;
            stack.Clear();
            waitCondition = null;
        }

        internal void Step()
        {
            if (Finished)
            {
                return;
            }
            if (Owner.isDestroyed)
            {
                Stop();
                return;
            }
            if (waitCondition != null && !waitCondition())
            {
                return;
            }
            waitCondition = null;
            while (!Finished)
            {
                if (stack.Count == 0)
                {
                    Stop();
                    return;
                }
                var top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, Owner);
                    Stop();
                    return;
                }
                if (Finished)
                {
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                long frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        double due = EngineHost.Clock + wait.Seconds;
                        waitCondition = () => Time.frameCount > frame && EngineHost.Clock >= due - 1e-6;
                        return;
                    case Coroutine other:
                        waitCondition = () => other.runner == null || other.runner.Finished;
                        return;
                    case AsyncOperation operation:
                        waitCondition = () => operation.isDone;
                        return;
                    default:
                        waitCondition = () => Time.frameCount > frame;
                        return;
                }
            }
        }
    }
}
