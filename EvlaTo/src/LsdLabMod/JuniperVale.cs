using DP_LsdLab.DordeTia;

namespace LsdLabMod
{
    /// <summary>Juniper Vale, the lab's supplier; her behaviour comes from LabSupplierNpc.</summary>
    public sealed class JuniperVale : LabSupplierNpc
    {
    }
}
