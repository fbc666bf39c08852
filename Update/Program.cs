/*
 * Starts the plugin executable from this program's base directory unless a process with that name
 * is already running, and logs any launch failure.
 */
using System;
using System.Diagnostics;

namespace Update
{
    class Program
    {
        /// <summary>
        /// The same value is both the process name searched for and the executable's file name, so
        /// renaming one means renaming the other.
        /// </summary>
        static string EXECUTE_APP = "NORVOVAN-CA Plugin";
        private static bool FindProcess()
        {
            try
            {
                Process[] processlist = Process.GetProcessesByName(EXECUTE_APP);
                if (processlist.Length > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A failed lookup counts as not running, so Main still tries to launch.
                return false;
            }
        }

        static void Main(string[] args)
        {
            //Tiến trình name = EXECUTE_APP không chạy, thực hiện start file exe
            if (!FindProcess())
            {
                //Bắt đầu start 
                try
                {

                    Process.Start(AppDomain.CurrentDomain.BaseDirectory + "\\" + EXECUTE_APP + ".exe");
                }
                catch (Exception e)
                {
                    // Only the message is logged, and Main then exits normally.
                    PrivoRio.Common.Utils.LOG("Program.Auto", e.Message);
                }
            }
        }
    }
}
