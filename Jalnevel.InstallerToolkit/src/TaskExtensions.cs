using System;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Marks a fire-and-forget call so it reads as deliberate at the call site.
    /// </summary>
    public static class TaskExtensions
    {
        public static void IgnoreResult (this Task t)
        {
            // Explicit human intention to not `await` this task
            // Do nothing
        }
    }
}
