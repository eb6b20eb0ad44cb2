using System.Linq;
using Microsoft.Win32;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Symbols;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;

namespace RennoLix.RtBaseDm
{
    /// <summary>
    /// Work item descriptions - using to vary processing for different types
    /// </summary>
    public enum WorkItemType
    {
        /// <summary>
        /// The module symbols are loaded
        /// </summary>
        ModuleSymbolsLoaded = 1,
        /// <summary>
        /// Continuing execution of the process after it has been stopped (e.g., at a
        /// breakpoint or after an unhandled exception)
        /// </summary>
        ContinueExecution,

        /// <summary>
        /// Break process execution immediately
        /// </summary>
        AsyncBreakImmediate,

        /// <summary>
        /// Break process execution but leave it frozen (DkmProcess.StopSuspended will be true)
        /// </summary>
        AsyncBreakFrozen,

        /// <summary>
        /// Evaluating a method with no corresponding breakpoint (e.g., evaluating a property)
        /// </summary>
        FuncEval,

        /// <summary>
        /// Terminate process execution
        /// </summary>
        Terminate,

        /// <summary>
        /// Detach process execution from the debugger
        /// </summary>
        Detach,

        /// <summary>
        /// Terminate process execution after detaching.  (This sequence of operations avoids an
        /// annoying dialog saying something like "the debuggee is no longer present").
        /// </summary>
        TerminateAndDetach
    }
}
