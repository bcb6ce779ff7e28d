/*
 * Keeps one instance per task type, created in the static constructor, and starts or stops every
 * registered instance that derives from BaseTask. Types are the dictionary keys, so repeat
 * registrations are ignored.
 */
using System;
using System.Collections.Generic;

namespace Garvifen.Terminal.Watchdog.Tasks.Installers
{
    public static class TasksInstaller
    {
        private static readonly Dictionary<Type, object> Tasks;

        static TasksInstaller()
        {
            Tasks = new Dictionary<Type, object>();

            AddTask<CheckClickOnceWindowsTask>();
            AddTask<CheckingSystemErrorWindows>();
            AddTask<RemoteControllerTask>();
        }

        public static void AddTask<T>() where T : class, new()
        {
            if (Tasks.ContainsKey(typeof(T)))
                return;

            Tasks.Add(typeof(T), new T());
        }

        public static T GetTask<T>() where T : class, new()
        {
            // Returns null for an unregistered type.
            return Tasks.TryGetValue(typeof(T), out var task) ? task as T : null;
        }

        public static void RunAllTasks()
        {
            // Entries that are not BaseTask are skipped by the as cast.
            foreach (var task in Tasks.Values)
            {
                (task as BaseTask)?.Run();
            }
        }

        public static void StopAllTasks()
        {
            foreach (var task in Tasks.Values)
            {
                (task as BaseTask)?.Stop();
            }
        }
    }
}
