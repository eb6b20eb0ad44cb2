/*
 * Data item attached to a runtime breakpoint. It remembers the breakpoint and, when the debugger
 * closes the item, disables the instruction breakpoint through BdmInterfaces unless bDisabled is
 * true.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;

namespace RennoLix.RtBaseDm
{
    public class RtxRuntimeBreakpointDataItem : DkmDataItem
    {
        public RtxRuntimeBreakpointDataItem(DkmRuntimeBreakpoint runtimeBreakpoint)
        {
            RuntimeBreakpointObject = runtimeBreakpoint;
            bDisabled = false;
        }

        public DkmRuntimeBreakpoint RuntimeBreakpointObject
        {
            get;
            private set;
        }

        public bool bDisabled
        {
            set;
            get;
        }

        public void SetInstance(DkmRuntimeBreakpoint runtimeBreakpointObject)
        {
            runtimeBreakpointObject.SetDataItem(DkmDataCreationDisposition.CreateNew, this);
        }

        public static RtxRuntimeBreakpointDataItem GetInstance(DkmRuntimeBreakpoint runtimeBreakpointObject)
        {
            return runtimeBreakpointObject.GetDataItem<RtxRuntimeBreakpointDataItem>();
        }

        /// <summary>
        /// Any exception from the disable call is swallowed, so base.OnClose always runs. The cast
        /// gives null when the breakpoint is not an instruction breakpoint, and that value is
        /// passed on as it is.
        /// </summary>
        protected override void OnClose()
        {
            try
            {
                DkmRuntimeBreakpoint runtimeBreakpoint = this.RuntimeBreakpointObject;

                if (bDisabled)
                    return;

                DkmRuntimeInstructionBreakpoint runtimeInstrBreakpoint = runtimeBreakpoint as DkmRuntimeInstructionBreakpoint;

                BdmInterfaces.disableInstructionBreakpoint(runtimeBreakpoint.Process, runtimeInstrBreakpoint);
            }
            catch
            {
            }
            finally
            {
                base.OnClose();
            }
        }
    }
}
