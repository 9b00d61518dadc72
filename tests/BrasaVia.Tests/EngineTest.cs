using System;
using System.Collections.Generic;
using System.Reflection;
using BrasaVia.Boot;
using BrasaVia.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVia.Tests
{
    /// <summary>Base of every test: a fresh engine, the log collected, and the host's hand (inspector fields, boot).</summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly List<string> Log = new List<string>();

        protected EngineTest()
        {
            EngineLoop.Reset();
            Application.printLog = false;
            Application.logMessageReceived += OnLog;
        }

        public virtual void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.Reset();
        }

        private void OnLog(string text, string stack, LogType type) => Log.Add(type == LogType.Log ? text : $"{type}: {text}");

        /// <summary>Sets a serialized field, as the inspector would.</summary>
        protected static void Set(object target, string field, object value) => FieldOf(target.GetType(), field).SetValue(target, value);

        protected static T Get<T>(object target, string field) => (T)FieldOf(target.GetType(), field).GetValue(target);

        private static FieldInfo FieldOf(Type type, string field)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(type.Name, field);
        }

        protected static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

        /// <summary>Starts the game as the Boot scene does: a fresh process, the Boot object with its GameSession prefab.</summary>
        protected static BootController StartBoot()
        {
            typeof(BootController).GetField("_hasBooted", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            SceneManager.LoadScene("Boot");
            EngineLoop.Step();
            var sessionPrefab = EngineLoop.CreatePrefab("GameSession");
            sessionPrefab.AddComponent<GameSession>();
            var boot = Make<BootController>("Boot");
            Set(boot, "gameSessionPrefab", sessionPrefab);
            return boot;
        }
    }
}
