using DP_PillPress.DordeTia;

namespace PillPressMod
{
    // The pill press supplier. All the flow is in LabSupplierNpc.
    public sealed class FelixHale : LabSupplierNpc
    {
    }
}
