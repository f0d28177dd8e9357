using UnityEngine;
using S1API.Products;
using S1API.Properties.Interfaces;
using Il2CppScheduleOne;

namespace DP_PoppyLab.DordeTia;

/// <summary>
/// One packaging option for a lab. Template names an existing profile whose setup is reused, and
/// Tint defaults to near-black.
/// </summary>
internal sealed class PackSpec
{
    public string Id;                 // bare key, e.g. "og-kush"
    public string Name;
    public string Description;
    public string Template = "jar";   // top-level profile key to reuse: jar, baggie, syringe, mdmapillsbottle, phtipsbox
    public float Price = 3.00f;
    public string Model;
    public Color Tint = new Color(0.10f, 0.10f, 0.12f);
}
