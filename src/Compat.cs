/*
 * Small helpers for clamping integers and doubles to an inclusive range, and for getting the
 * running executable's path and process id.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal static class Compat
    {
        /// <summary>
        /// Checks the lower bound first, then the upper one; for example Clamp(15, 0, 10) returns
        /// 10 and Clamp(-3, 0, 10) returns 0.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        public static string ExePath()
        {
            try
            {
                return Application.ExecutablePath;
            }
            catch
            {
                // Used only when Application.ExecutablePath throws; returns an empty string when
                // no main module file name is available.
                return Process.GetCurrentProcess().MainModule?.FileName ?? "";
            }
        }

        public static int ProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }
    }
}
