/*
 * Declares a sealed LabSupplierNpc subclass that adds no members of its own.
 */
using DP_VapeLab.DordeTia;

namespace VapeLabMod
{
    public sealed class SkyeVance : LabSupplierNpc { }
}
