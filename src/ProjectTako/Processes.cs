using System;
using System.Linq;
using System.Diagnostics;

namespace ProjectTako
{
    public class Processes
    {
        public Process[] GetPols()
        {
            //Gets all pol processes
            Process[] processes = Process.GetProcessesByName("pol");
            //If there are no processes above, it will search for an alternative name
            if (processes.Length == 0)
                processes = Process.GetProcessesByName("pol.exe");

            return processes;
        }

        public string MainWindowTitle(Process proc)
        {
            return proc.MainWindowTitle;
        }

        /// <summary>
        /// Determines if a Final Fantasy XI process is logged into the game or idling at the login screen.
        /// </summary>
        /// <returns>bool</returns>
        public bool ProcessIsLoggedIn(Process proc)
        {
            String fullProcessTitle = MainWindowTitle(proc);
            // Any title that is blank or contains "playonline" or "pol", in any case, counts as
            // still at the login screen.
            if (String.IsNullOrWhiteSpace(fullProcessTitle) || fullProcessTitle.ToLower().Contains("playonline")
                || fullProcessTitle.ToLower().Contains("pol"))
            {
                return false;
            }

            return true;
        }
    }
}
