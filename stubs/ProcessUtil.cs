// Stand-in for the Windows Restart Manager lookup of the processes that hold a file open; here it reads
// /proc/<pid>/fd and /proc/<pid>/maps.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PluginConfig
{
    public static class ProcessUtil
    {
        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        public static List<Process> WhoIsLocking(string path)
        {
            string target = Path.GetFullPath(path.Replace('\\', '/'));
            List<Process> holders = new List<Process>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(folder), out pid))
                {
                    continue;
                }
                try
                {
                    if (File.ReadLines(folder + "/maps").Any(line => line.EndsWith(" " + target))
                        || Directory.GetFiles(folder + "/fd").Any(fd => LinkTarget(fd) == target))
                    {
                        holders.Add(Process.GetProcessById(pid));
                    }
                }
                catch (Exception)
                {
                    // The process has ended, or is not ours to read.
                }
            }
            return holders;
        }

        private static string LinkTarget(string link)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(link, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }
    }
}
