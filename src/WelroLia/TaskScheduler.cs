/*
 * Static wrapper over the Task Scheduler library that both controllers call. Every task lives in
 * the folder named by path, directly under the root folder.
 */
using Microsoft.Win32.TaskScheduler;
using System.Collections.Generic;
using System.Linq;
using Action = Microsoft.Win32.TaskScheduler.Action;

namespace WelroLia
{
    public static class TaskScheduler
    {
        /// <summary>The name of the task folder.</summary>
        public static string path = "SureCheck";

        private static readonly TaskService service = new TaskService();

        private static TaskFolder Folder => service.GetFolder("\\" + path) ?? service.RootFolder.CreateFolder(path);

        /// <summary>
        /// Registers the task, replacing one of the same name; null when registration fails. A
        /// null user runs the task as the interactive user, any other as that service account.
        /// </summary>
        public static Task CreateTask(string name, string description, IEnumerable<Action> actions, IEnumerable<Trigger> triggers, bool enabled, string user)
        {
            try
            {
                var definition = service.NewTask();
                definition.RegistrationInfo.Description = description;
                definition.Settings.Enabled = enabled;
                foreach (var action in actions)
                {
                    definition.Actions.Add(action);
                }
                foreach (var trigger in triggers)
                {
                    definition.Triggers.Add(trigger);
                }
                var logonType = user == null ? TaskLogonType.InteractiveToken : TaskLogonType.ServiceAccount;
                return Folder.RegisterTaskDefinition(name, definition, TaskCreation.CreateOrUpdate, user, null, logonType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Replaces an existing task's definition; false when it is absent or fails.</summary>
        public static bool ChangeTask(string name, string description, IEnumerable<Action> actions, IEnumerable<Trigger> triggers, bool enabled, string user)
        {
            return GetTask(name) != null && CreateTask(name, description, actions, triggers, enabled, user) != null;
        }

        public static Task GetTask(string name)
        {
            return Folder.Tasks.FirstOrDefault(t => t.Name == name);
        }

        public static IEnumerable<Task> GetTasks(string prefix)
        {
            return Folder.Tasks.Where(t => t.Name.StartsWith(prefix)).ToList();
        }

        public static bool DeleteTask(string name)
        {
            if (GetTask(name) == null)
            {
                return false;
            }
            Folder.DeleteTask(name);
            return true;
        }
    }
}
