/*
 * Attaches a BdmProcessContext to a native module instance so that module-level code can reach its
 * process context. SetInstance stores this item on the module with CreateNew, which fails if one
 * is already attached, and GetInstance reads it back by type.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Native;

namespace RennoLix.RtBaseDm
{
    public class RtxNativeModuleDataItem : DkmDataItem
    {
        public RtxNativeModuleDataItem(
            BdmProcessContext bdmProcess)
        {
            BdmProcess = bdmProcess;
        }

        public BdmProcessContext BdmProcess
        {
            get;
            private set;
        }

        public void SetInstance(DkmNativeModuleInstance nativeModule)
        {
            nativeModule.SetDataItem(DkmDataCreationDisposition.CreateNew, this);
        }

        public static RtxNativeModuleDataItem GetInstance(DkmNativeModuleInstance nativeModule)
        {
            return nativeModule.GetDataItem<RtxNativeModuleDataItem>();
        }
    }
}
