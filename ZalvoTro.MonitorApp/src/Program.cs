/*
 * Lets the main form start only when this process wins two named mutexes: one scoped to the
 * current session and one machine-wide, both tested without waiting. A second launch in the same
 * session does not start the form; it briefly takes the switch-app mutex instead, and any failure
 * ends in a message box.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ZalvoTro.MonitorApp
{
    static class Program
    {
        private const string APP_GUID = "62E38215-3787-447D-932E-DDDE655B83DB";
        public const string SWITCH_APP_GUID = "E873C073-5431-4A2E-A592-1859232DECB6";
        public const string EXIT_GUID = "A7EE2128-E61F-4564-8C37-00C5265330AB";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // The same name with the Local prefix and, further down, the Global prefix gives
                // one lock per session and one lock shared across sessions.
                using (Mutex myMutex = new Mutex(false, @"Local\" + APP_GUID))
                {
                    // A zero timeout tests ownership without blocking; true means this process now
                    // owns the mutex until the using block ends.
                    if (myMutex.WaitOne(0, false))
                    {
                        try
                        {
                            using (Mutex myGlobalMutex = new Mutex(false, @"Global\" + APP_GUID))
                            {
                                if (myGlobalMutex.WaitOne(0, false))
                                {
                                    Application.EnableVisualStyles();
                                    Application.SetCompatibleTextRenderingDefault(false);
                                    // Run blocks until the main form closes, so both mutexes stay
                                    // owned while the application runs.
                                    Application.Run(new RenveLorMainForm());
                                }
                                else
                                {
                                    MessageBox.Show("Can’t connect to RalvoVex, another user is connected.", "Another user is connected",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            MessageBox.Show("Can’t connect to RalvoVex, another user is connected.", "Failed to connect",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else
                    {
                        // If we can not acquire the mutex- that means that the application is already running
                        // Therefore we just need to sent a message to it to give a notification to user
                        using(Mutex mySwitchAppMutex = new Mutex(false, @"Local\" + SWITCH_APP_GUID))
                        {
                            // Waits up to one second to get the switch-app mutex, then holds it
                            // 200 ms before the using block disposes it.
                            if (mySwitchAppMutex.WaitOne(1000))
                            {
                                Thread.Sleep(200);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches any exception not handled above, including ones raised while the form
                // runs.
                MessageBox.Show("Monitor failed. " + ex.Message);
            }
        }
    }
}
