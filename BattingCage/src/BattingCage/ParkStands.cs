/*
 * Replaces the park model's old bleacher renderers and colliders with generated grandstands along
 * both foul lines, after first turning and lowering the two 320 signs. Build finds home plate and
 * the two foul poles, takes materials from the model by name, and sets up a frame for each line:
 * along it, off it and up, scaled so the pole sits 97.6 units down the line. A front-edge profile
 * is sampled every Step, pushed outward near the batting cage and lightly smoothed, and every
 * wall, tread, aisle and seat is then placed relative to that front array. Quads and boxes collect
 * in MeshBuilder instances, which become one mesh object per material under bc_FoulStands, and a
 * summary lands in Last.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace BattingCage;

/// <summary>
/// Grandstands along both foul lines of Floodlight Park, built as meshes
/// from the park's own materials.  The front of each stand follows a
/// profile off the line and bends back around the batting cage when the
/// cage sits in its way.
/// </summary>
internal static class ParkStands
{
    /// <summary>
    /// Row r's tread sits at Wall + r*Riser and runs from r*Tread to (r+1)*Tread off the front
    /// line. With 16 rows the top tread is at 1.1 + 15*0.42 = 7.4, which is backTop, and the stand
    /// is 16*0.9 = 14.4 deep, which is where the back wall goes.
    /// </summary>
    private const float Tread = 0.9f;
    private const float Riser = 0.42f;
    private const float Wall = 1.1f;
    private const float Rail = 1f;
    private const int Rows = 16;
    /// <summary>
    /// With these values, count = ceil(88.5 / 1.5) + 1 = 60 samples, running 7, 8.5, … up to 7 +
    /// 59*1.5 = 95.5.
    /// </summary>
    private const float AStart = 7f;
    private const float AEnd = 95.5f;
    private const float Step = 1.5f;
    /// <summary>
    /// Half an aisle's width in line units; it is multiplied by scale wherever it is used.
    /// </summary>
    private const float AisleHalf = 0.7f;

    /// <summary>
    /// Must stay ascending: the seat loop counts the aisles passed to get a seat's colour block,
    /// and it stops at the first aisle it is near.
    /// </summary>
    private static readonly float[] AisleAt = { 16f, 31f, 47f, 63f, 79f };

    /// <summary>
    /// Holds the summary of the last finished Build; an early return for missing plate or poles
    /// leaves it as it was.
    /// </summary>
    internal static string Last = "";

    // The two 320 signs are turned 4 degrees about the plate, away from the
    // 365 sign, and dropped to the height of the 350 sign.
    private static void Move320s(Transform model, Vector3 home)
    {
        // NaN stands for "no 350 sign", and the height drop below is then skipped.
        float signFloor = float.NaN;
        Transform sign350 = CageModels.Find(model, "PK_Dist350_22.5");
        if (sign350 != null)
        {
            Renderer[] renderers = sign350.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length != 0) signFloor = renderers[0].bounds.min.y;
        }

        // Without a 365 sign the distance test below measures from home plate instead.
        Vector3 centreField = home;
        Transform sign365 = CageModels.Find(model, "PK_Dist365_0");
        if (sign365 != null)
        {
            Renderer[] renderers = sign365.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length != 0) centreField = renderers[0].bounds.center;
        }

        foreach (string signName in new[] { "PK_Dist320_45", "PK_Dist320_-45" })
        {
            Transform sign = CageModels.Find(model, signName);
            if (sign == null) continue;
            Renderer[] renderers = sign.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) continue;

            Vector3 pivot = new Vector3(home.x, 0f, home.z);
            Vector3 centre = renderers[0].bounds.center;
            // A trial +4 degree turn of the first renderer's centre about the pivot. Comparing the
            // turned and unturned ground-plane distances to centreField sets the sign of the real
            // turn.
            Vector3 turned = Quaternion.AngleAxis(4f, Vector3.up) * (centre - pivot) + pivot;
            float angle = new Vector2(turned.x - centreField.x, turned.z - centreField.z).sqrMagnitude
                          < new Vector2(centre.x - centreField.x, centre.z - centreField.z).sqrMagnitude ? 4f : -4f;
            sign.RotateAround(pivot, Vector3.up, angle);
            // The bounds are read after RotateAround, so the drop lines up the turned sign's
            // lowest point with the 350 sign's lowest point.
            if (!float.IsNaN(signFloor))
                sign.position += new Vector3(0f, signFloor - renderers[0].bounds.min.y, 0f);
        }
    }

    /// <summary>
    /// cage may be null, and then no bend is made. root receives the new stands, and model is
    /// searched and changed in place.
    /// </summary>
    public static void Build(GameObject root, GameObject model, Transform cage)
    {
        Transform plate = CageModels.Find(model.transform, "PK_HomePlate");
        Transform poleRight = CageModels.Find(model.transform, "PK_FoulPole1");
        Transform poleLeft = CageModels.Find(model.transform, "PK_FoulPole-1");
        // All three objects are needed. Without them nothing is built, no bleachers are hidden and
        // Last is not updated.
        if (plate == null || poleRight == null || poleLeft == null)
        {
            MelonLogger.Warning("Floodlight Park stands: home plate or foul poles not found.");
            return;
        }

        Vector3 home = Centre(plate);
        Vector3 rightPole = Centre(poleRight);
        Vector3 leftPole = Centre(poleLeft);
        // Heights passed to W start at the plate's lowest point, not at its centre.
        home.y = Low(plate);

        // A failure while moving the signs is only logged, so the stands are still built.
        try
        {
            Move320s(model.transform, home);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Floodlight Park 320 signs: " + e.Message);
        }

        // ---- the park's materials
        Material seatNavy = null, seatRed = null, concrete = null, navy = null, railing = null;
        // Names are matched as substrings, and the first material found for each slot keeps it.
        // Because of the else-if chain, a material fills at most one slot.
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material == null) continue;
                string materialName = material.name ?? "";
                if (seatNavy == null && materialName.Contains("PK_SeatNavy")) seatNavy = material;
                else if (seatRed == null && materialName.Contains("PK_SeatRed")) seatRed = material;
                else if (concrete == null && materialName.Contains("PK_Concrete")) concrete = material;
                else if (navy == null && materialName.Contains("PK_Navy")) navy = material;
                else if (railing == null && materialName.Contains("PK_Rail")) railing = material;
            }
        }

        // ---- the old bleachers go
        int removed = 0;
        // Only components on the matching object itself are disabled, not those on its children,
        // and the objects stay in the scene. removed counts renderers, not objects.
        foreach (Transform part in model.GetComponentsInChildren<Transform>(true))
        {
            if (part == null || !part.name.StartsWith("COL_Bleachers")) continue;
            foreach (Renderer renderer in part.GetComponents<Renderer>())
            {
                renderer.enabled = false;
                removed++;
            }
            foreach (Collider collider in part.GetComponents<Collider>())
                collider.enabled = false;
        }

        Transform stands = new GameObject("bc_FoulStands").transform;
        stands.SetParent(root.transform, false);

        var cageCorners = new List<Vector3>();
        if (cage != null)
        {
            // The cage footprint in cage space, ±3.6 across and -15 to 2.6 deep, at y 0, is taken
            // into world space.
            foreach (Vector3 corner in new[]
                     {
                         new Vector3(-3.6f, 0f, -15f), new Vector3(3.6f, 0f, -15f),
                         new Vector3(-3.6f, 0f, 2.6f), new Vector3(3.6f, 0f, 2.6f),
                     })
                cageCorners.Add(cage.TransformPoint(corner));
        }

        int seats = 0;
        var notes = new List<string>();

        // ---- where the batting cage sits, in park metres along and off a line
        (float from, float to, float off) cageSpan = (0f, 0f, 0f);
        // Both lines feed the same min and max, so the single span found here is applied to both
        // stands. Corners behind the plate (a < 0) or on the other pole's side (o < 0) are
        // skipped.
        float minAlong = 1e+09f, maxAlong = -1e+09f, maxOff = -1e+09f;
        foreach ((Vector3 pole, Vector3 otherPole, string side) in new[] { (rightPole, leftPole, "R"), (leftPole, rightPole, "L") })
        {
            Vector3 along = pole - home;
            along.y = 0f;
            float length = along.magnitude;
            along /= length;
            Vector3 outward = Vector3.Cross(Vector3.up, along);
            // Cross(up, along) lies flat in the ground plane. It is flipped when it points toward
            // the other pole, so positive "off" always leads away from the field side.
            if (Vector3.Dot(outward, otherPole - home) > 0f) outward = -outward;
            // World units per line unit. Along 97.6 lands on the pole.
            float metre = length / 97.6f;

            foreach (Vector3 corner in cageCorners)
            {
                Vector3 flat = new Vector3(corner.x - home.x, 0f, corner.z - home.z);
                float a = Vector3.Dot(flat, along) / metre;
                float o = Vector3.Dot(flat, outward) / metre;
                if (o < 0f || a < 0f) continue;
                minAlong = Mathf.Min(minAlong, a);
                maxAlong = Mathf.Max(maxAlong, a);
                maxOff = Mathf.Max(maxOff, o);
            }
        }
        // Only true when some corner lies strictly off the line on the outward side. The span gets
        // 1 unit of margin at each end and 1.6 off. Example: corners from 20 to 30 along and up to
        // 5 off give (19, 31, 6.6).
        if (maxOff > 0f)
        {
            cageSpan = (minAlong - 1f, maxAlong + 1f, maxOff + 1.6f);
            notes.Add($"batting cage {minAlong:0}-{maxAlong:0} m down the line, {maxOff:0.0} m off it");
        }

        // ---- one stand per line
        foreach ((Vector3 pole, Vector3 otherPole, string side) in new[] { (rightPole, leftPole, "R"), (leftPole, rightPole, "L") })
        {
            // The same frame as the cage pass above, rebuilt for drawing.
            Vector3 u = pole - home;
            u.y = 0f;
            float length = u.magnitude;
            u = u / length;
            Vector3 i = Vector3.Cross(Vector3.up, u);
            if (Vector3.Dot(i, otherPole - home) > 0f) i = -i;
            float scale = length / 97.6f;

            // a metres down the line, off metres off it, height up
            Vector3 W(float a, float off, float height)
            {
                return home + u * (a * scale) + i * (off * scale) + Vector3.up * height;
            }

            // Pairs of (along, front distance). The front is 16.5 at the dugout end, narrows to
            // 14.5 by 38 and 14 by 64, and is 4 at 95.5.
            var profile = new List<(float, float)>
            {
                (AStart, 16.5f), (26f, 16.5f), (38f, 14.5f), (64f, 14f), (AEnd, 4f),
            };
            int count = Mathf.CeilToInt((AEnd - AStart) / Step) + 1;
            float[] alongAt = new float[count];
            float[] front = new float[count];
            for (int k = 0; k < count; k++)
            {
                // Min keeps the last sample at exactly AEnd even if float steps overshoot.
                alongAt[k] = Mathf.Min(AEnd, AStart + k * Step);
                front[k] = Lerp(profile, alongAt[k]);
            }

            // bend back around the batting cage
            if (cageSpan.off > 0f)
            {
                for (int k = 0; k < count; k++)
                {
                    float a = alongAt[k];
                    // distance is 0 inside the span and grows on either side. The cosine weight is
                    // 1 at distance 0, 0.5 at 7 and 0 at 14.
                    float distance = a < cageSpan.from ? cageSpan.from - a : a > cageSpan.to ? a - cageSpan.to : 0f;
                    if (distance >= 14f) continue;
                    float weight = 0.5f + 0.5f * Mathf.Cos(3.1415927f * distance / 14f);
                    // Max means the bend can only push the front outward. Example: front 14, cage
                    // off 20 and distance 7 give Lerp(14, 20, 0.5) = 17. A cage at 6.6 under a
                    // 16.5 front changes nothing.
                    front[k] = Mathf.Max(front[k], Mathf.Lerp(front[k], cageSpan.off, weight));
                }
            }

            // Reads from the unsmoothed copy so one sample's change doesn't feed the next. Max
            // means smoothing never pulls a sample inward, and the two end samples are left as
            // they are.
            float[] smoothed = (float[])front.Clone();
            for (int k = 1; k < count - 1; k++)
                smoothed[k] = Mathf.Max(front[k], (front[k - 1] + front[k] * 2f + front[k + 1]) / 4f);
            front = smoothed;

            // One builder per material. Each takes world points and stores them relative to
            // stands.
            var concreteMesh = new MeshBuilder { Space = stands };
            var wallMesh = new MeshBuilder { Space = stands };
            var railMesh = new MeshBuilder { Space = stands };
            var seatMesh = new MeshBuilder { Space = stands };
            var boxMesh = new MeshBuilder { Space = stands };
            // The height of the top tread, Wall + 15*Riser.
            float backTop = 7.3999996f;

            for (int k = 0; k < count - 1; k++)
            {
                float a0 = alongAt[k];
                float a1 = alongAt[k + 1];
                float f0 = front[k];
                float f1 = front[k + 1];

                // front wall and its cap
                wallMesh.Quad(W(a0, f0 - 0.2f, 0f), W(a1, f1 - 0.2f, 0f), W(a1, f1 - 0.2f, 1.15f), W(a0, f0 - 0.2f, 1.15f), -i);
                wallMesh.Quad(W(a0, f0 - 0.2f, 1.15f), W(a1, f1 - 0.2f, 1.15f), W(a1, f1, 1.15f), W(a0, f0, 1.15f), Vector3.up);

                // treads and risers
                for (int row = 0; row < Rows; row++)
                {
                    // Example for row 3: the tread is at 1.1 + 3*0.42 = 2.36 and spans 2.7 to 3.6
                    // off the front. Row 0 has no riser because the front wall covers it.
                    float height = Wall + row * Riser;
                    float near = row * Tread;
                    float far = (row + 1) * Tread;
                    concreteMesh.Quad(W(a0, f0 + near, height), W(a1, f1 + near, height), W(a1, f1 + far, height), W(a0, f0 + far, height), Vector3.up);
                    if (row > 0)
                        concreteMesh.Quad(W(a0, f0 + near, height - Riser), W(a1, f1 + near, height - Riser), W(a1, f1 + near, height), W(a0, f0 + near, height), -i);
                }

                // back wall
                float back0 = f0 + 14.4f;
                float back1 = f1 + 14.4f;
                concreteMesh.Quad(W(a0, back0, 0f), W(a1, back1, 0f), W(a1, back1, backTop + Wall), W(a0, back0, backTop + Wall), i);
                concreteMesh.Quad(W(a0, back0, backTop), W(a1, back1, backTop), W(a1, back1, backTop + Wall), W(a0, back0, backTop + Wall), -i);
                concreteMesh.Quad(W(a0, back0, backTop + Wall), W(a1, back1, backTop + Wall), W(a1, back1 + 0.25f, backTop + Wall), W(a0, back0 + 0.25f, backTop + Wall), Vector3.up);
                concreteMesh.Quad(W(a0, back0 + 0.25f, 0f), W(a1, back1 + 0.25f, 0f), W(a1, back1 + 0.25f, backTop + Wall), W(a0, back0 + 0.25f, backTop + Wall), i);
                // The navy panels sit 0.27 out, just clear of the 0.25 outer concrete face.
                wallMesh.Quad(W(a0, back0 + 0.27f, backTop + 0.4f), W(a1, back1 + 0.27f, backTop + 0.4f), W(a1, back1 + 0.27f, backTop + 1.15f), W(a0, back0 + 0.27f, backTop + 1.15f), i);
                wallMesh.Quad(W(a0, back0 + 0.27f, 0f), W(a1, back1 + 0.27f, 0f), W(a1, back1 + 0.27f, Tread), W(a0, back0 + 0.27f, Tread), i);

                // buttresses behind the back wall
                if (k % 5 == 2)
                {
                    Vector3 centre = W(a0, back0 + 0.25f + 0.2f, (backTop + 0.4f) * 0.5f);
                    concreteMesh.Box(centre, u * 0.35f, Vector3.up * ((backTop + 0.4f) * 0.5f), i * 0.2f, false);
                }

                // rail along the front
                railMesh.Box((W(a0, f0 - 0.1f, 2.1f) + W(a1, f1 - 0.1f, 2.1f)) * 0.5f, (W(a1, 0f, 0f) - W(a0, 0f, 0f)) * 0.5f, Vector3.up * 0.03f, i * 0.03f, false);
            }

            // end walls
            foreach (int end in new[] { 0, count - 1 })
            {
                // Caps at the first and last sample, facing outward along the line. A
                // ground-to-tread quad per row gives the stepped side profile, and the back pieces
                // close the wall and the part above the top tread.
                float a = alongAt[end];
                float f = front[end];
                Vector3 facing = end == 0 ? -u : u;
                concreteMesh.Quad(W(a, f - 0.2f, 0f), W(a, f, 0f), W(a, f, Wall), W(a, f - 0.2f, Wall), facing);
                for (int row = 0; row < Rows; row++)
                {
                    float height = Wall + row * Riser;
                    concreteMesh.Quad(W(a, f + row * Tread, 0f), W(a, f + (row + 1) * Tread, 0f), W(a, f + (row + 1) * Tread, height), W(a, f + row * Tread, height), facing);
                }
                concreteMesh.Quad(W(a, f + 14.4f, 0f), W(a, f + 14.4f + 0.25f, 0f), W(a, f + 14.4f + 0.25f, backTop + Wall), W(a, f + 14.4f, backTop + Wall), facing);
                concreteMesh.Quad(W(a, f + 13.5f, backTop), W(a, f + 14.4f, backTop), W(a, f + 14.4f, backTop + Wall), W(a, f + 13.5f, backTop + Wall), facing);
            }

            // aisles: half steps up the stand, steps up the front wall, hand rails
            foreach (float aisle in AisleAt)
            {
                // Aisles close to either end of the stand are skipped. All five current entries
                // pass.
                if (aisle < 9f || aisle > 93.5f) continue;
                // The front at the aisle is read from the bent and smoothed samples, so aisles
                // follow the same edge as the treads.
                float f = Lerp(alongAt, front, aisle);
                Vector3 halfWidth = u * (AisleHalf * scale);
                // Each half step covers the back half of tread row-1 (row*Tread - 0.45 to
                // row*Tread) and rises 0.21, half a riser.
                for (int row = 1; row < Rows; row++)
                {
                    float height = Wall + (row - 1) * Riser;
                    Vector3 centre = W(aisle, f + row * Tread - 0.225f, height + 0.105f);
                    concreteMesh.Box(centre, halfWidth, Vector3.up * 0.105f, i * (0.225f * scale), false);
                }
                // Three steps up the outside of the front wall, at 1/3, 2/3 and the full Wall
                // height. Each is 0.35 deep. Step 0 spans f-1.25 to f-0.9, and step 2 spans f-0.55
                // to f-0.2, against the wall face.
                for (int stair = 0; stair < 3; stair++)
                {
                    float height = Wall * (stair + 1) / 3f;
                    Vector3 centre = W(aisle, f - 0.2f - 0.35f * (3 - stair) + 0.175f, height * 0.5f);
                    concreteMesh.Box(centre, halfWidth, Vector3.up * (height * 0.5f), i * (0.175f * scale), false);
                }
                // One post 1 unit tall per row, 0.45 into each tread, on the aisle's centre line.
                for (int row = 0; row < Rows; row++)
                {
                    float height = Wall + row * Riser;
                    railMesh.Box(W(aisle, f + row * Tread + 0.45f, height + 0.5f), u * 0.025f, Vector3.up * 0.5f, i * 0.025f, false);
                }
            }

            // seats, in blocks of alternating colour between the aisles
            for (int row = 0; row < Rows; row++)
            {
                float height = Wall + row * Riser;
                // Seats are spaced 0.56 apart, skipping any position within 1 of an aisle.
                for (float a = 7.6f; a < 95.1f; a += 0.56f)
                {
                    bool inAisle = false;
                    int block = 0;
                    foreach (float aisle in AisleAt)
                    {
                        if (Mathf.Abs(a - aisle) < 1f)
                        {
                            inAisle = true;
                            break;
                        }
                        // block counts the aisles already passed. For example, a = 40 passes 16
                        // and 31 and gets block 2.
                        if (a > aisle) block++;
                    }
                    if (inAisle) continue;

                    // The colour flips at each aisle and every 4 rows. Block 2 on row 5 gives 2 +
                    // 1 = 3, which is odd, so the seat goes to boxMesh.
                    MeshBuilder mesh = ((block + row / 4) & 1) == 0 ? seatMesh : boxMesh;
                    float f = Lerp(alongAt, front, a);
                    Vector3 halfWidth = u * (0.23f * scale);
                    // Each seat is three boxes: the pan, the back and a post down to the tread.
                    mesh.Box(W(a, f + row * Tread + Riser, height + 0.44f), halfWidth, Vector3.up * 0.035f, i * (0.22f * scale), false);
                    mesh.Box(W(a, f + row * Tread + 0.66f, height + 0.72f), halfWidth, Vector3.up * 0.26f, i * (0.03f * scale), false);
                    mesh.Box(W(a, f + row * Tread + 0.5f, height + 0.2f), u * 0.04f, Vector3.up * 0.2f, i * 0.04f, false);
                    seats++;
                }
            }

            // Make builds nothing when its builder is empty or its material is null, so a missing
            // material drops that part without an error. Only the concrete and the wall get
            // colliders.
            concreteMesh.Make("bc_Stand" + side + "_Concrete", concrete, true);
            wallMesh.Make("bc_Stand" + side + "_Wall", navy ?? seatNavy, true);
            railMesh.Make("bc_Stand" + side + "_Rail", railing ?? navy, false);
            seatMesh.Make("bc_Stand" + side + "_Seats", seatNavy, false);
            boxMesh.Make("bc_Stand" + side + "_Boxes", seatRed ?? seatNavy, false);
            // These values are read after bending and smoothing.
            notes.Add($"{side}: front {front[0]:0.0} m off the line at the dugouts to {front[count - 1]:0.0} m at the pole");
        }

        // seats is the total for both stands.
        Last = $"{seats} seats, {removed} old bleacher part(s) taken away; " + string.Join("; ", notes);
        MelonLogger.Msg("Floodlight Park stands: " + Last + ".");
    }

    /// <summary>
    /// Piecewise-linear in the key list, held flat beyond either end. Example: 32 lies between (26,
    /// 16.5) and (38, 14.5), so t = 0.5 gives 15.5.
    /// </summary>
    private static float Lerp(List<(float, float)> keys, float a)
    {
        if (a <= keys[0].Item1) return keys[0].Item2;
        for (int k = 1; k < keys.Count; k++)
        {
            if (a <= keys[k].Item1)
                return Mathf.Lerp(keys[k - 1].Item2, keys[k].Item2, (a - keys[k - 1].Item1) / (keys[k].Item1 - keys[k - 1].Item1));
        }
        return keys[keys.Count - 1].Item2;
    }

    /// <summary>
    /// xs must be ascending. Adjacent equal xs return ys[k] instead of dividing by zero.
    /// </summary>
    private static float Lerp(float[] xs, float[] ys, float x)
    {
        if (x <= xs[0]) return ys[0];
        for (int k = 1; k < xs.Length; k++)
        {
            if (x <= xs[k])
            {
                if (xs[k] - xs[k - 1] < 0.0001f) return ys[k];
                return Mathf.Lerp(ys[k - 1], ys[k], (x - xs[k - 1]) / (xs[k] - xs[k - 1]));
            }
        }
        return ys[ys.Length - 1];
    }

    /// <summary>
    /// Uses the object's own renderer, then any child renderer including inactive ones, and falls
    /// back to the transform position.
    /// </summary>
    private static Vector3 Centre(Transform t)
    {
        Renderer renderer = t.GetComponent<Renderer>();
        if (renderer == null) renderer = t.GetComponentInChildren<Renderer>(true);
        if (renderer == null) return t.position;
        return renderer.bounds.center;
    }

    private static float Low(Transform t)
    {
        Renderer renderer = t.GetComponent<Renderer>();
        if (renderer == null) renderer = t.GetComponentInChildren<Renderer>(true);
        if (renderer == null) return t.position.y;
        return renderer.bounds.min.y;
    }

    /// <summary>Collects quads in world space and turns them into one mesh under <see cref="Space"/>.</summary>
    private sealed class MeshBuilder
    {
        /// <summary>
        /// Must be set before Quad is called. Every stored vertex is relative to this transform.
        /// </summary>
        public Transform Space;
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<int> T = new List<int>();
        /// <summary>
        /// The UVs are the quad's world edge lengths, so a texture tiles by size rather than
        /// stretching over each quad.
        /// </summary>
        public readonly List<Vector2> U = new List<Vector2>();

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 want)
        {
            // Every quad gets its own four vertices. Since no vertices are shared,
            // RecalculateNormals gives flat faces with hard edges.
            int first = V.Count;
            V.Add(Space.InverseTransformPoint(a));
            V.Add(Space.InverseTransformPoint(b));
            V.Add(Space.InverseTransformPoint(c));
            V.Add(Space.InverseTransformPoint(d));
            float width = (b - a).magnitude;
            float height = (d - a).magnitude;
            U.Add(new Vector2(0f, 0f));
            U.Add(new Vector2(width, 0f));
            U.Add(new Vector2(width, height));
            U.Add(new Vector2(0f, height));

            // wind the triangles so the face looks along 'want'
            if (Vector3.Dot(Vector3.Cross(b - a, d - a), want) >= 0f)
            {
                T.Add(first);
                T.Add(first + 3);
                T.Add(first + 1);
                T.Add(first + 1);
                T.Add(first + 3);
                T.Add(first + 2);
                return;
            }
            T.Add(first);
            T.Add(first + 1);
            T.Add(first + 3);
            T.Add(first + 1);
            T.Add(first + 2);
            T.Add(first + 3);
        }

        public void Box(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, bool bottom = false)
        {
            Vector3[] corners = new Vector3[8];
            for (int k = 0; k < 8; k++)
                corners[k] = c + ((k & 1) == 0 ? -ax : ax) + ((k & 2) == 0 ? -ay : ay) + ((k & 4) == 0 ? -az : az);

            Quad(corners[2], corners[3], corners[7], corners[6], ay);
            Quad(corners[0], corners[1], corners[3], corners[2], -az);
            Quad(corners[4], corners[5], corners[7], corners[6], az);
            Quad(corners[0], corners[4], corners[6], corners[2], -ax);
            Quad(corners[1], corners[5], corners[7], corners[3], ax);
            // The bottom face is added only on request, and every call here passes false.
            if (bottom)
                Quad(corners[0], corners[1], corners[5], corners[4], -ay);
        }

        public GameObject Make(string name, Material m, bool collide)
        {
            if (V.Count == 0 || m == null) return null;

            GameObject go = new GameObject(name);
            go.transform.SetParent(Space, false);
            Mesh mesh = new Mesh();
            // 32-bit indices let one mesh go past 65,535 vertices, as the seat meshes with their
            // many boxes can.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = V.ToArray();
            mesh.uv = U.ToArray();
            mesh.triangles = T.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Tangents are worked out from the normals and UVs set just above, so this call comes
            // last.
            mesh.RecalculateTangents();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = m;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            // Any exception from this setting is swallowed so that building the object goes on.
            try
            {
                renderer.allowOcclusionWhenDynamic = false;
            }
            catch
            {
            }
            if (collide)
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
