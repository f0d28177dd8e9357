using DP_PoppyLab.DordeTia;

namespace PoppyLabMod
{
    // The docks supplier. All the flow is in LabSupplierNpc.
    public sealed class SilasRourke : LabSupplierNpc
    {
    }
}
