/*
 * A thin wrapper that forwards every call to MonitorsController. The create, enable and query
 * methods for scheduled monitoring tasks all go through one controller created with the service.
 * The waiting and UI checks call static controller members and need no instance. No logic or state
 * of its own sits between caller and controller.
 */
using SureCheck.Controllers;

namespace WelroLia {

    /// <summary>
    /// monitors singleton class
    /// </summary>
    public class MonitorsService {
        /// <summary>
        /// Created once per service instance and reused by the three instance methods.
        /// </summary>
        private MonitorsController monitorsController = new MonitorsController();

        /// <summary>
        /// Recreates tasks according to configuration
        /// </summary>
        public void CreateTasks() {
            monitorsController.CreateTasks();
        }

        /// <summary>
        /// Enables tasks according to configuration
        /// </summary>
        public void EnableTasks(bool enabled) {
            monitorsController.EnableTasks(enabled);
        }

        /// <summary>
        /// Gets whether monitoring tasks are enabled or not
        /// </summary>
        /// <returns>true if the tasks are enabled and false otherwise</returns>
        public bool TasksAreEnabled() {
            return monitorsController.TasksAreEnabled();
        }

        /// <summary>Blocks the call while tests are running.</summary>
        public static void WaitWhileTestsAreRunning() {
            MonitorsController.WaitWhileTestsAreRunning();
        }

        /// <summary>Indicates whether user interface is running</summary>
        /// <returns>true if the user interface is running, otherwise false</returns>
        public static bool UIisRunning() {
            return MonitorsController.UIisRunning();
        }

    }
}
