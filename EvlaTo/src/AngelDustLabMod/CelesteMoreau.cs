using DP_AngelDustLab.DordeTia;

namespace AngelDustLabMod
{
    // Cloud Mill supplier.
    public sealed class CelesteMoreau : LabSupplierNpc { }
}
