/*
 * Builds and animates a batter figure for the cage, either from primitive meshes or from a clone
 * of the local player's avatar. Build parents everything under one root placed in the box for the
 * chosen hand, then calls Pose once for the idle stance. Pose takes the seconds since the swing
 * began, with negative meaning idle, and interpolates five keyframes into torso yaw, grip position
 * and bat direction. It then stretches the simple arms onto the bat. When an avatar clone exists,
 * DriveAvatar bends its bones with two-bone IK toward the hand spheres on the bat. All state is
 * static and shared, so Build must run before Pose does anything, and Destroy resets it.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppScheduleOne.PlayerScripts;
using ZenroLix;

namespace BattingCage
{
    // The cage batter: a simple figure posed in the batter's box with a keyframed swing. When possible
    // it wears a clone of the player's own avatar, driven to follow the bat.
    internal static class Batter
    {
        /// <summary>
        /// Owns every part of the figure, so destroying it removes the whole batter, avatar clone
        /// included.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The shoulder points are empty children of the torso. The hand spheres are children of
        /// the bat, so they follow every bat move and serve as the arm and IK targets.
        /// </summary>
        private static Transform _torso, _head, _bat, _armF, _armB, _handF, _handB, _shF, _shB;
        public static Vector3 DevCam;
        public static bool DevCamOn;
        public static bool Right { get; private set; } = true;

        public static bool Built => _root != null;
        /// <summary>
        /// Local offset from the frame: for example right=true and field=false gives (-0.8, 0.05,
        /// 0.05), and left mirrors x to +0.8.
        /// </summary>
        public static Vector3 BoxLocal(bool right, bool field) =>
            new Vector3((right ? -1f : 1f) * (field ? 0.95f : 0.8f), 0.05f, 0.05f);

        public static void Build(Transform frame, bool right, string skin, bool field)
        {
            // Removes any earlier figure first, so rebuilding with new handedness or skin never
            // leaves two batters.
            Destroy();
            if (frame == null) return;
            // _p is -1 for a right-handed batter and +1 for a left-handed one. Every mirrored x
            // offset in the parts, keys and pose is multiplied by it.
            Right = right; _p = right ? -1f : 1f;
            _root = new GameObject("bc_Batter");
            _root.transform.SetParent(frame, false);
            _root.transform.localPosition = BoxLocal(right, field);
            _root.transform.localRotation = Quaternion.Euler(0f, right ? 90f : -90f, 0f);

            var jersey = Models.Mat("bc_b_jersey", new Color(0.07f, 0.11f, 0.24f), 0f, 0.25f);
            var pants = Models.Mat("bc_b_pants", new Color(0.70f, 0.70f, 0.68f), 0f, 0.2f);
            var skinM = Models.Mat("bc_b_skin", new Color(0.72f, 0.52f, 0.40f), 0f, 0.3f);
            var helmet = Models.Mat("bc_b_helmet", new Color(0.06f, 0.09f, 0.20f), 0.2f, 0.85f);
            var black = Models.Mat("bc_b_black", new Color(0.04f, 0.04f, 0.05f), 0f, 0.35f);
            var orange = Models.Mat("bc_b_orange", new Color(0.95f, 0.45f, 0.08f), 0f, 0.3f);
            var r = _root.transform; float p = _p;
            // legs
            Leg(r, new Vector3(p * 0.42f, 0.06f, 0f), new Vector3(p * 0.30f, 0.50f, 0.10f), new Vector3(p * 0.12f, 0.93f, 0f), pants, black);
            Leg(r, new Vector3(-p * 0.38f, 0.06f, 0f), new Vector3(-p * 0.28f, 0.50f, 0.10f), new Vector3(-p * 0.12f, 0.93f, 0f), pants, black);
            Part(r, PrimitiveType.Cube, new Vector3(0f, 0.95f, 0f), new Vector3(0.36f, 0.16f, 0.24f), Quaternion.identity, pants);
            Part(r, PrimitiveType.Cube, new Vector3(0f, 1.035f, 0f), new Vector3(0.37f, 0.04f, 0.25f), Quaternion.identity, black);
            // The torso pivot sits at hip height, so yawing it swings the chest, shoulders and
            // head together.
            _torso = new GameObject("Torso").transform; _torso.SetParent(r, false); _torso.localPosition = new Vector3(0f, 1.00f, 0f);
            Part(_torso, PrimitiveType.Capsule, new Vector3(0f, 0.28f, 0f), new Vector3(0.47f, 0.32f, 0.30f), Quaternion.identity, jersey);
            Part(_torso, PrimitiveType.Capsule, new Vector3(0f, 0.46f, 0f), new Vector3(0.50f, 0.10f, 0.24f), Quaternion.Euler(0, 0, 90f), jersey);
            Part(_torso, PrimitiveType.Cube, new Vector3(0f, 0.25f, -0.125f), new Vector3(0.20f, 0.18f, 0.01f), Quaternion.identity, orange); // chest plate
            // Shoulder points ride on the torso, so Arm reads world shoulder positions that
            // already include the torso yaw.
            _shF = Point(_torso, new Vector3(p * 0.24f, 0.46f, 0f)); _shB = Point(_torso, new Vector3(-p * 0.24f, 0.46f, 0f));
            Part(_torso, PrimitiveType.Cylinder, new Vector3(0f, 0.58f, 0f), new Vector3(0.11f, 0.05f, 0.11f), Quaternion.identity, skinM);
            // The head is a child of the torso, so Pose must counter-rotate it to keep the gaze
            // fixed.
            _head = new GameObject("Head").transform; _head.SetParent(_torso, false); _head.localPosition = new Vector3(0f, 0.72f, 0f);
            // The skin sphere must stay the head's first child: BuildAvatar hides sibling index 0
            // under the head and keeps the later helmet pieces.
            Part(_head, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.20f, 0.23f, 0.21f), Quaternion.identity, skinM);
            Part(_head, PrimitiveType.Sphere, new Vector3(0f, 0.04f, -0.01f), new Vector3(0.25f, 0.24f, 0.26f), Quaternion.identity, helmet);
            Part(_head, PrimitiveType.Cube, new Vector3(0f, 0.035f, 0.15f), new Vector3(0.20f, 0.02f, 0.09f), Quaternion.Euler(-8f, 0f, 0f), helmet); // brim
            // ear flap
            Part(_head, PrimitiveType.Sphere, new Vector3(p * 0.11f, -0.04f, 0f), new Vector3(0.07f, 0.12f, 0.10f), Quaternion.identity, helmet);

            // Arm capsules start as placeholders; Arm rescales and places them on every Pose.
            _armF = Part(r, PrimitiveType.Capsule, Vector3.zero, Vector3.one * 0.1f, Quaternion.identity, jersey).transform; // front arm
            _armB = Part(r, PrimitiveType.Capsule, Vector3.zero, Vector3.one * 0.1f, Quaternion.identity, jersey).transform; // rear arm
            // The bat pivot is the knob end, and its local up axis is the bat direction set in
            // Pose.
            _bat = new GameObject("Bat").transform; _bat.SetParent(r, false);
            GameObject sk = null;
            // A failing or missing skin model is swallowed, and the plain cylinder below is used
            // instead. An empty skin name asks for "Classic".
            try { sk = CageModels.Bat(string.IsNullOrEmpty(skin) ? "Classic" : skin); } catch { }
            if (sk != null) { sk.transform.SetParent(_bat, false); sk.transform.localPosition = new Vector3(0f, -0.04f, 0f); }
            else Part(_bat, PrimitiveType.Cylinder, new Vector3(0f, 0.43f, 0f), new Vector3(0.06f, 0.43f, 0.06f), Quaternion.identity, Models.Mat("bc_bat_wood", new Color(0.72f, 0.55f, 0.36f), 0f, 0.35f)); // plain wooden bat
            // The hands sit 0.05 and 0.14 up the bat from the pivot, so their world positions
            // follow the swing without extra math.
            _handF = Part(_bat, PrimitiveType.Sphere, new Vector3(0f, 0.05f, 0f), new Vector3(0.115f, 0.12f, 0.115f), Quaternion.identity, black).transform; // front hand (hands meet the knob)
            _handB = Part(_bat, PrimitiveType.Sphere, new Vector3(0f, 0.14f, 0f), new Vector3(0.115f, 0.12f, 0.115f), Quaternion.identity, black).transform; // rear hand (both gloves on the knob)
            // On failure the clone reference is cleared, so Pose never tries to drive it.
            try { BuildAvatar(); } catch (Exception ex) { MelonLoader.MelonLogger.Warning("Batter: game character not used (" + ex.Message + ")"); _av = null; }
            // Places the idle load pose at once instead of leaving the T-shaped placeholders
            // visible.
            Pose(-1f);
        }

        /// <summary>
        /// Clearing every reference makes Built false and turns Pose into a no-op until the next
        /// Build.
        /// </summary>
        public static void Destroy() { if (_root != null) UnityEngine.Object.Destroy(_root); _root = null; _av = null; _shB = _shF = _handB = _handF = _armB = _armF = _bat = _head = _torso = null; }
        /// <summary>
        /// Changes the active state only when it differs from the request.
        /// </summary>
        public static void Hide(bool hide) { if (_root != null && _root.activeSelf == hide) _root.SetActive(!hide); }

        // ------------------------------ pose ------------------------------
        private static float _p = -1f;
        /// <summary>
        /// Any value of zero or more replaces the time passed to Pose, holding the swing at that
        /// instant.
        /// </summary>
        public static float DevFreeze = -1f;
        /// <summary>
        /// T is seconds since the swing began and Open is torso yaw in degrees. Hands is the grip
        /// position in root space, and Bat is an unnormalized bat direction that is normalized
        /// wherever it is used.
        /// </summary>
        private struct Key { public float T, Open; public Vector3 Hands, Bat; }
        /// <summary>
        /// Rebuilt on each call from the current _p, so the keys always match the handedness of the
        /// last Build.
        /// </summary>
        private static Key[] Keys()
        {
            float p = _p;
            return new[]
            {
                new Key{ T=0f,     Open=-5f,   Hands=new Vector3(-p*0.16f, 1.45f, 0.14f), Bat=new Vector3(-p*0.3f, 0.88f, -0.36f) }, // load
                new Key{ T=0.035f, Open=-15f,  Hands=new Vector3(-p*0.24f, 1.40f, 0.06f), Bat=new Vector3(-p*0.55f, 0.72f, -0.42f) }, // small lift
                new Key{ T=0.09f,  Open=50f,   Hands=new Vector3(p*0.04f,  1.02f, 0.42f), Bat=new Vector3(p*0.22f, -0.06f, 1f) },
                new Key{ T=0.15f,  Open=92f,   Hands=new Vector3(p*0.34f,  1.12f, 0.30f), Bat=new Vector3(p*0.95f,  0.18f, 0.25f) },
                new Key{ T=0.32f,  Open=112f,  Hands=new Vector3(p*0.20f,  1.48f, -0.04f),Bat=new Vector3(-p*0.30f, 0.50f, -0.82f) }
            };
        }

        /// <summary>
        /// Phases by time: idle below 0 or above 1.1, keyframed from 0 to 0.32, finish held until
        /// 0.62, then a blend back to the load pose that completes at 1.07.
        /// </summary>
        public static void Pose(float since)
        {
            if (_root == null) return;
            if (DevFreeze >= 0f) since = DevFreeze;
            var k = Keys();
            // Idle bob of ±0.035 at 2.1 rad/s, so idle hands and bat keep breathing while the
            // batter waits.
            float b = Mathf.Sin(Time.time * 2.1f) * 0.035f;
            float open; Vector3 hands, bat;
            if (since < 0f || since > 1.1f)
            {
                open = k[0].Open; hands = k[0].Hands + new Vector3(0f, b * 0.4f, 0f); bat = (k[0].Bat + new Vector3(-_p * b, 0f, b)).normalized;
            }
            else if (since <= k[4].T)
            {
                // Finds the segment containing since. For example, since=0.1 passes keys 1 (0.035)
                // and 2 (0.09) and stops before key 3 (0.15), giving i=2 and
                // t=(0.1-0.09)/0.06≈0.17.
                int i = 0; while (i < 3 && since > k[i + 1].T) i++;
                float t = Mathf.Clamp01((since - k[i].T) / (k[i + 1].T - k[i].T));
                // Segment 1 (lift to contact) uses smoothstep. Segment 3 (follow-through)
                // decelerates, and the other segments stay linear.
                if (i == 1) t = t * t * (3f - 2f * t);
                if (i == 3) t = 1f - (1f - t) * (1f - t); // ease out
                open = Mathf.Lerp(k[i].Open, k[i + 1].Open, t); hands = Vector3.Lerp(k[i].Hands, k[i + 1].Hands, t);
                // Slerping unit directions keeps the bat at unit length through the arc.
                bat = Vector3.Slerp(k[i].Bat.normalized, k[i + 1].Bat.normalized, t);
            }
            else if (since < 0.62f)
            {
                open = k[4].Open; hands = k[4].Hands; bat = k[4].Bat.normalized; // hold the finish a beat
            }
            else
            {
                // For example, since=0.845 gives raw t=0.5, which smoothstep leaves at 0.5,
                // halfway back to the load.
                float t = Mathf.Clamp01((since - 0.62f) / 0.45f); t = t * t * (3f - 2f * t); // blend back to the load
                open = Mathf.Lerp(k[4].Open, k[0].Open, t); hands = Vector3.Lerp(k[4].Hands, k[0].Hands, t); bat = Vector3.Slerp(k[4].Bat.normalized, k[0].Bat.normalized, t);
            }
            // The head yaw below is p·(85−open), which added to this torso yaw gives a constant
            // p·85, so the face stays on the pitcher at any open.
            _torso.localRotation = Quaternion.Euler(0f, _p * open, 0f);
            _head.localRotation = Quaternion.Euler(0f, _p * (85f - open), 0f);   // eyes stay on the pitcher
            // The pivot sits 0.1 behind the grip point, which puts the front hand at 0.05 and the
            // rear hand at 0.04 either side of it.
            _bat.localPosition = hands - bat * 0.1f;                            // knob at the hands
            _bat.localRotation = Quaternion.FromToRotation(Vector3.up, bat);
            // Must run after the torso and bat are set, because both shoulder and hand positions
            // are read back from those transforms.
            Arm(_armF, _shF.position, _handF.position);
            Arm(_armB, _shB.position, _handB.position);
            // Avatar errors are swallowed each frame; the simple figure's pose is already applied.
            if (_av != null) { try { DriveAvatar(open); } catch { } }
        }

        // ------------------------------ parts ------------------------------
        private static void Arm(Transform arm, Vector3 shoulder, Vector3 hand)
        {
            // Skips coincident points to avoid dividing by a near-zero length.
            var d = hand - shoulder; float len = d.magnitude; if (len < 0.01f) return;
            arm.position = (shoulder + hand) * 0.5f; arm.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
            // A Unity capsule is 2 units tall at scale 1, so y = len·0.5 spans shoulder to hand,
            // and the 0.03 adds overlap at both ends.
            arm.localScale = new Vector3(0.12f, len * 0.5f + 0.03f, 0.12f);
        }
        private static void Leg(Transform t, Vector3 foot, Vector3 knee, Vector3 hip, Material pants, Material shoe)
        {
            // Thigh runs from hip to knee, and the shin runs from knee to a point 0.05 above the
            // foot, so it meets the shoe.
            Seg(t, hip, knee, 0.15f, pants); Seg(t, knee, foot + new Vector3(0f, 0.05f, 0f), 0.12f, pants);
            Part(t, PrimitiveType.Cube, foot + new Vector3(0f, -0.02f, 0.06f), new Vector3(0.11f, 0.08f, 0.28f), Quaternion.identity, shoe);
        }
        private static void Seg(Transform t, Vector3 a, Vector3 b, float w, Material m)
        {
            var d = b - a; float len = d.magnitude;
            // Y scale of half the length plus 0.3·width lets neighbouring segments overlap at the
            // joints.
            Part(t, PrimitiveType.Capsule, (a + b) * 0.5f, new Vector3(w, len * 0.5f + w * 0.3f, w), Quaternion.FromToRotation(Vector3.up, d / len), m);
        }
        private static Transform Point(Transform parent, Vector3 local) { var t = new GameObject("pt").transform; t.SetParent(parent, false); t.localPosition = local; return t; }
        private static GameObject Part(Transform parent, PrimitiveType type, Vector3 local, Vector3 scale, Quaternion rot, Material m)
        {
            // The collider is removed immediately, so the figure has no physics shape.
            var g = GameObject.CreatePrimitive(type); var c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.DestroyImmediate(c);
            g.transform.SetParent(parent, false); g.transform.localPosition = local; g.transform.localRotation = rot; g.transform.localScale = scale;
            // Assigning sharedMaterial keeps one material shared by all parts instead of a copy
            // per renderer.
            var rd = g.GetComponent<Renderer>(); if (rd != null) { rd.sharedMaterial = m; rd.shadowCastingMode = ShadowCastingMode.On; }
            return g;
        }

        // ------------------------------ real game character ------------------------------
        // The batter wears the player's own avatar: a clone with its scripts stripped (so no controller/net code runs);
        // two-bone IK bends its arms toward _handF/_handB on the bat and plants its feet.
        private static GameObject _av;
        /// <summary>
        /// Humanoid bones from the clone's Animator. Only some are required by BuildAvatar; the
        /// others may be null and are checked where used.
        /// </summary>
        private static Transform _hips, _spine, _chest, _upper, _neck, _headB, _lUp, _lLow, _lHand, _rUp, _rLow, _rHand,
                                 _lThigh, _lShin, _lFoot, _rThigh, _rShin, _rFoot;
        /// <summary>
        /// _drive and _rest are parallel arrays: _rest[i] is the rest local rotation of _drive[i].
        /// </summary>
        private static Transform[] _drive;
        private static Quaternion[] _rest;
        /// <summary>
        /// Rest hip position lets DriveAvatar reapply the crouch offset from scratch each frame.
        /// </summary>
        private static Vector3 _hipsRest;

        private static void BuildAvatar()
        {
            var lp = Il2CppScheduleOne.PlayerScripts.Player.Local;
            var src = lp != null ? lp.Avatar : null;
            if (src == null) return;
            var av = UnityEngine.Object.Instantiate(src.gameObject);
            // Kept inactive while its components are stripped, and activated only when finished.
            av.name = "bc_BatterBody"; av.SetActive(false);
            av.transform.SetParent(_root.transform, false); av.transform.localPosition = Vector3.zero; av.transform.localRotation = Quaternion.identity; av.transform.localScale = Vector3.one;
            var anim = av.GetComponentInChildren<Animator>(true);
            // Captures anim, but is only called after the null and humanoid check below.
            Transform BB(HumanBodyBones b) { return anim.GetBoneTransform(b); }
            if (anim == null || !anim.isHuman) { UnityEngine.Object.Destroy(av); return; }
            _hips = BB(HumanBodyBones.Hips); _spine = BB(HumanBodyBones.Spine); _chest = BB(HumanBodyBones.Chest); _upper = BB(HumanBodyBones.UpperChest);
            _neck = BB(HumanBodyBones.Neck); _headB = BB(HumanBodyBones.Head);
            _lUp = BB(HumanBodyBones.LeftUpperArm); _lLow = BB(HumanBodyBones.LeftLowerArm); _lHand = BB(HumanBodyBones.LeftHand);
            _rUp = BB(HumanBodyBones.RightUpperArm); _rLow = BB(HumanBodyBones.RightLowerArm); _rHand = BB(HumanBodyBones.RightHand);
            _lThigh = BB(HumanBodyBones.LeftUpperLeg); _lShin = BB(HumanBodyBones.LeftLowerLeg); _lFoot = BB(HumanBodyBones.LeftFoot);
            _rThigh = BB(HumanBodyBones.RightUpperLeg); _rShin = BB(HumanBodyBones.RightLowerLeg); _rFoot = BB(HumanBodyBones.RightFoot);
            // These bones are required; a clone missing any of them is destroyed and the simple
            // figure stays visible.
            if (_hips == null || _spine == null || _headB == null || _lUp == null || _rUp == null || _lThigh == null || _rThigh == null) { UnityEngine.Object.Destroy(av); return; }

            anim.enabled = false;                                      // IK drives it, not the locomotion controller
            foreach (var mb in av.GetComponentsInChildren<MonoBehaviour>(true)) { try { UnityEngine.Object.DestroyImmediate(mb); } catch { } } // no game scripts, no RPC/net code
            foreach (var l in av.GetComponentsInChildren<Light>(true)) { try { UnityEngine.Object.DestroyImmediate(l); } catch { } }
            foreach (var su in av.GetComponentsInChildren<AudioSource>(true)) { try { UnityEngine.Object.DestroyImmediate(su); } catch { } }
            foreach (var col in av.GetComponentsInChildren<Collider>(true)) { try { UnityEngine.Object.DestroyImmediate(col); } catch { } }
            foreach (var cv in av.GetComponentsInChildren<Canvas>(true)) { try { UnityEngine.Object.Destroy(cv.gameObject); } catch { } } // 3D name tags etc.
            foreach (var rb in av.GetComponentsInChildren<Rigidbody>(true)) { try { UnityEngine.Object.DestroyImmediate(rb); } catch { } }
            foreach (var t in av.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0; // Default, so the cage camera renders the avatar
            foreach (var rd in av.GetComponentsInChildren<Renderer>(true))
            {
                rd.enabled = true; rd.shadowCastingMode = ShadowCastingMode.On;
                var smr = rd.TryCast<SkinnedMeshRenderer>();
                if (smr != null) smr.updateWhenOffscreen = true; // Unity skips offscreen skinning otherwise; the cage camera would tpose
            }
            // Order here fixes the indices used by _rest and by the reset loop in DriveAvatar.
            _drive = new[] { _hips, _spine, _chest, _upper, _neck, _headB, _lUp, _lLow, _lHand, _rUp, _rLow, _rHand, _lThigh, _lShin, _lFoot, _rThigh, _rShin, _rFoot };
            _rest = new Quaternion[_drive.Length];
            for (int i = 0; i < _drive.Length; i++) if (_drive[i] != null) _rest[i] = _drive[i].localRotation;
            // Without this saved position the crouch offset in DriveAvatar would accumulate every
            // frame.
            _hipsRest = _hips.localPosition;
            // The batter holds OUR bat, so shrink the avatar's hands (and anything held in them) to a point.
            if (_lHand != null) _lHand.localScale = Vector3.one * 0.02f;
            if (_rHand != null) _rHand.localScale = Vector3.one * 0.02f;
            av.SetActive(true);
            _av = av;
            // Hide the simple figure, except the bat and the helmet parts.
            foreach (var rd in _root.GetComponentsInChildren<Renderer>(true))
                if (!rd.transform.IsChildOf(av.transform) && !rd.transform.IsChildOf(_bat))
                    if (!rd.transform.IsChildOf(_head) || rd.transform.GetSiblingIndex() == 0) rd.enabled = false; // keep the helmet
        }

        // Two-bone IK: shoulder/hip (A), elbow/knee (B), hand/foot (C); pole is a world point the mid joint bends toward.
        private static void Solve(Transform a, Transform b, Transform c, Vector3 target, Vector3 pole)
        {
            // Chain order is parent A, middle B, end C; any missing bone skips the solve.
            if (a == null || b == null || c == null) return;
            float l1 = Vector3.Distance(a.position, b.position), l2 = Vector3.Distance(b.position, c.position);
            // Clamped just short of full reach so the chain never locks straight, and above 0.02
            // so the angle stays defined.
            var v = target - a.position; float dist = Mathf.Clamp(v.magnitude, 0.02f, l1 + l2 - 0.002f);
            var dir = v.normalized;
            // Law of cosines for the angle at A. For example, l1=l2=dist=0.3 gives
            // (0.09+0.09−0.09)/0.18=0.5, which is 60°.
            float cosA = Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f);
            // Bend direction is the pole projected off the reach line. If the pole lies on that
            // line, the downward direction is used instead.
            var pd = Vector3.ProjectOnPlane(pole - a.position, dir); if (pd.sqrMagnitude < 1e-6f) pd = Vector3.ProjectOnPlane(Vector3.down, dir); pd.Normalize();
            // Desired middle-joint position: cosA·l1 along the reach line plus sinA·l1 toward the
            // pole, which is (0.15, 0.26) in the 60° example.
            var nb = a.position + dir * (cosA * l1) + pd * (Mathf.Sqrt(1f - cosA * cosA) * l1);
            // Rotating A first moves B and C, so the second rotation is measured from B's new
            // position.
            a.rotation = Quaternion.FromToRotation(b.position - a.position, nb - a.position) * a.rotation;
            b.rotation = Quaternion.FromToRotation(c.position - b.position, target - b.position) * b.rotation;
        }

        private static void DriveAvatar(float open)
        {
            // The rotations below are pre-multiplied onto the current ones, so every bone is reset
            // to rest first or the pose would compound frame after frame.
            for (int i = 0; i < _drive.Length; i++) if (_drive[i] != null) _drive[i].localRotation = _rest[i];
            var t = _root.transform; var U = t.up; var R = t.right; var F = t.forward;
            float p = _p;
            // trunk yaw + spine tilt toward the bat
            _hips.localPosition = _hipsRest;                              // reset the hips before the crouch
            // crouch
            _hips.position += -U * 0.13f - F * 0.05f;
            // Hips take half the torso open, floored at −10°; the load key's −5 gives −2.5° and
            // the lift key's −15 gives −5°.
            _hips.rotation = Quaternion.AngleAxis(p * Mathf.Max(open, -10f) * 0.5f, U/*yaw*/) * _hips.rotation;
            foreach (var b in new[] { _spine, _chest, _upper })
                if (b != null) b.rotation = Quaternion.AngleAxis(p * open * 0.5f / 3f, U) * Quaternion.AngleAxis(5f, R) * b.rotation;
            float headYaw = p * (85f - open) - p * open * 0f;
            // The neck takes 35% of the head yaw and the head bone the remaining 65%.
            if (_neck != null) _neck.rotation = Quaternion.AngleAxis(headYaw * 0.35f, U) * _neck.rotation;
            _headB.rotation = Quaternion.AngleAxis(headYaw * 0.65f, U) * Quaternion.AngleAxis(-6f, R) * _headB.rotation;
            // arms
            bool leadIsLeft = p < 0f;
            var luA = leadIsLeft ? _lUp : _rUp; var llA = leadIsLeft ? _lLow : _rLow; var lhA = leadIsLeft ? _lHand : _rHand;
            var ruA = leadIsLeft ? _rUp : _lUp; var rlA = leadIsLeft ? _rLow : _lLow; var rhA = leadIsLeft ? _rHand : _lHand;
            // The targets are the hand spheres that Pose has just placed on the bat.
            var tgtF = _handF.position; var tgtB = _handB.position;
            // Poles sit below and to the side of each elbow, so the elbows bend down and out.
            Solve(luA, llA, lhA, tgtF, llA.position - U * 0.35f + R * (p * 0.15f) - F * 0.1f); // elbows out
            Solve(ruA, rlA, rhA, tgtB, rlA.position - U * 0.35f - R * (p * 0.25f) - F * 0.15f);
            // legs: feet planted in the box
            var frontHip = t.TransformPoint(new Vector3(p * 0.40f, 0.09f, 0.02f)); var backHip = t.TransformPoint(new Vector3(-p * 0.36f, 0.09f, 0.00f));
            var lT = leadIsLeft ? _lThigh : _rThigh; var lS = leadIsLeft ? _lShin : _rShin; var lF = leadIsLeft ? _lFoot : _rFoot;
            var aT = leadIsLeft ? _rThigh : _lThigh; var aS = leadIsLeft ? _rShin : _lShin; var aF = leadIsLeft ? _rFoot : _lFoot;
            // Knee poles lie forward of the shins, so both knees bend toward the plate side.
            Solve(lT, lS, lF, frontHip, lS.position + F * 0.6f + R * (p * 0.15f));
            Solve(aT, aS, aF, backHip, aS.position + F * 0.6f - R * (p * 0.15f));
            // back foot pivots once the hips open
            if (aF != null && open > 20f) { float e = Mathf.Clamp01((open - 20f) / 70f); aF.rotation = Quaternion.AngleAxis(-25f * e, R) * Quaternion.AngleAxis(p * e * 60f, U) * aF.rotation; }
            // Moves the kept helmet onto the avatar's head bone. Its yaw works out to p·85
            // relative to the root, matching the simple head.
            if (_head != null) { _head.position = _headB.position + U * 0.1f + F * 0.01f; _head.rotation = Quaternion.AngleAxis(p * open * 1f + headYaw, U) * t.rotation; }
        }
    }
}
