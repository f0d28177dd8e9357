using DP_PreRollShop.DordeTia;

namespace PreRollShopMod
{
    // The pre-roll supplier. All the flow is in LabSupplierNpc.
    public sealed class RoloMendes : LabSupplierNpc
    {
    }
}
