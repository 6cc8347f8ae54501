// Stand-in for Unity's UnityEngine.MonoBehaviour, its yield instructions and AsyncOperation (the engine can't be had here): magic methods found by name, coroutines and Invoke on the player loop's virtual clock.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        private static readonly ConcurrentDictionary<(Type, string, string), MethodInfo> methodCache = new();

        internal bool awakeCalled;
        internal bool startCalled;
        internal bool pendingInScope;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (isDestroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void Invoke(string methodName, float time) => EngineHost.AddInvoke(this, methodName, time);

        public void CancelInvoke(string methodName) => EngineHost.CancelInvokes(this, methodName);

        /// <summary>The most-derived declaration of a method, any visibility, as Unity finds its messages.</summary>
        internal static MethodInfo FindMethod(Type type, string methodName, Type[] parameterTypes) =>
            methodCache.GetOrAdd((type, methodName, string.Join(",", (object[])parameterTypes)), _ =>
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

        /// <summary>Calls a message if the script declares it (false if not); exceptions are logged as Unity does.</summary>
        internal bool SendMessageIfDeclared(string methodName, params object[] args)
        {
            var method = FindMethod(GetType(), methodName, Array.ConvertAll(args, arg => arg.GetType()));
            try
            {
                var result = method?.Invoke(this, args);
                if (result is IEnumerator routine && methodName == "Start" && !isDestroyed && gameObject.activeInHierarchy)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return method != null;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds(float seconds) : YieldInstruction
    {
        internal readonly float Seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine()
        {
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedCallback;

        public bool isDone { get; private set; }

        /// <summary>A handler added when already done is called at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value(this);
                }
                else
                {
                    completedCallback += value;
                }
            }
            remove => completedCallback -= value;
        }

        internal void Complete()
        {
            if (!isDone)
            {
                isDone = true;
                var handlers = completedCallback;
                completedCallback = null;
                EngineHost.RaiseEach(handlers, handler => handler(this));
            }
        }
    }

    /// <summary>One coroutine: a stack of nested enumerators and what it waits for.</summary>
    internal sealed class CoroutineRunner(MonoBehaviour owner, IEnumerator routine)
    {
        private readonly Stack<IEnumerator> stack = new(new[] { routine });
        private Func<bool> waitCondition;

        internal readonly MonoBehaviour Owner = owner;

        internal bool Finished { get; private set; }

        internal void Stop()
        {
            Finished = true;
            stack.Clear();
        }

        internal void Step()
        {
            if (Finished || (waitCondition != null && !waitCondition()))
            {
                return;
            }
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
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
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                // null and anything else wait a frame; WaitForSeconds also waits for the virtual clock.
                int frame = Time.frameCount;
                double due = top.Current is WaitForSeconds wait ? EngineHost.Clock + wait.Seconds - 1e-6 : 0;
                // A yielded Coroutine falls into the one-frame case here, because it holds no link
                // to its runner. In Unity, the caller resumes only after that coroutine has
                // finished.
                waitCondition = top.Current is AsyncOperation operation
                    ? () => operation.isDone
                    : () => Time.frameCount > frame && EngineHost.Clock >= due;
                return;
            }
            Stop();
        }
    }
}
