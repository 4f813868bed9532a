// Stand-in for Everest, the mod loader (Celeste.Mod): module registration, the events LakeSide Code
// hooks, custom entities by name, StateMachine.AddState and Logger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleSession _Session;

        public virtual Type SessionType => null;

        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSession { }

    public static class Everest
    {
        private static readonly Dictionary<string, ConstructorInfo> customEntities = new Dictionary<string, ConstructorInfo>();

        // Loads the module, gives it a fresh session and registers its [CustomEntity] classes by name.
        public static void Register(EverestModule module)
        {
            module.Load();
            module._Session = module.SessionType == null ? null : (EverestModuleSession)Activator.CreateInstance(module.SessionType);
            foreach (Type type in module.GetType().Assembly.GetTypes())
                foreach (string id in type.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? new string[0])
                    customEntities[id] = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
        }

        internal static Entity CreateEntity(EntityData data, Vector2 offset) =>
            customEntities.TryGetValue(data.Name, out ConstructorInfo constructor)
                ? (Entity)constructor.Invoke(new object[] { data, offset })
                : throw new InvalidDataException($"unknown entity {data.Name}");

        public static class Events
        {
            public static class LevelLoader
            {
                /// <summary>
                /// This is a plain field here, where Everest has an event, so code outside this
                /// class, such as the tests, can read it and see it become null on unload.
                /// </summary>
                public static Action<Level> OnLoadingThread;
            }

            public static class Player
            {
                /// <summary>
                /// This is also a plain field instead of Everest's event.
                /// </summary>
                public static Action<Celeste.Player> OnRegisterStates;
            }
        }
    }

    public static class StateMachineExt
    {
        // Adds a state for the Player that owns the machine and returns its number.
        public static int AddState(this StateMachine machine, string name, Func<Celeste.Player, int> onUpdate = null,
            Func<Celeste.Player, IEnumerator> coroutine = null, Action<Celeste.Player> begin = null)
        {
            var player = (Celeste.Player)machine.Entity;
            int state = machine.StateCount;
            machine.SetCallbacks(state, onUpdate == null ? null : () => onUpdate(player),
                coroutine == null ? null : () => coroutine(player), begin == null ? null : () => begin(player));
            return state;
        }
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string message) => Console.WriteLine($"({level}) [{tag}] {message}");
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;

        public CustomEntityAttribute(params string[] ids) => IDs = ids;
    }
}
