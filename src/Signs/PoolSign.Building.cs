using System;
using System.Reflection;
using DrainTarPit.Building;
using DrainTarPit.TextLocal;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Signs
{
    /// <summary>The cloned game sign, lifted onto its own post: one piece, one menu entry.</summary>
    internal static class PoolSignPiece
    {
        internal const string PrefabName = "DTP_PoolSign";

        // The sign's post: a piece of the vanilla wood_pole fitted to this height and width;
        // the board is lifted by the post's height plus its own half height.
        private const float PostHeight = 1.4f;
        private const float PostWidth = 0.11f;

        internal static void Register()
        {
            try
            {
                // Cloning the game's own sign keeps its board mesh, materials and Piece settings;
                // when the clone fails, nothing is registered and the game runs without a pool
                // sign.
                GameObject root = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "sign");
                if (root == null) { ModLog.Error("PoolSignPiece: the game's 'sign' prefab was not found - no pool sign"); return; }

                // The cloned Sign is replaced by the pool sign component.
                Sign cloned = root.GetComponent<Sign>();
                // DestroyImmediate is used because this is a prefab that is never instantiated, so
                // a deferred Destroy would not take effect before the piece is registered.
                if (cloned != null) UnityEngine.Object.DestroyImmediate(cloned);
                root.AddComponent<PoolSign>();

                // This is measured before the children are moved, so it reflects the board about
                // its own pivot.
                float half = BoardHalfHeight(root);
                float lift = PostHeight + half;
                // Only the existing children are moved up, and the post is added afterwards, so
                // the post stays at the root's pivot on the ground. With the post at 1.4 m and a
                // half height of 0.275 m, the board's pivot rises 1.675 m and its bottom edge sits
                // on the post's top.
                foreach (Transform t in root.transform) t.localPosition += Vector3.up * lift;
                // The post is as tall as the lift, so it reaches the board's centre line, not just
                // its lower edge.
                AddPost(root, lift);

                // Placeable anywhere; the placement check decides by the nearest pool.
                var piece = root.GetComponent<Piece>();
                // A clone without a Piece keeps whatever placement rules it has; the PieceConfig
                // below is registered either way.
                if (piece != null)
                {
                    piece.m_groundOnly = false;
                    piece.m_notOnFloor = false;
                    piece.m_onlyInTeleportArea = false;
                    piece.m_noInWater = false;
                    // Rotatable: a sign is worth turning to face the pool.
                    piece.m_canRotate = true;
                }

                var conf = new PieceConfig
                {
                    Name = Loc.Token("dtp_piece_sign"),
                    Description = Loc.Token("dtp_piece_sign_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = KyCategory.For(PrefabName),
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 3, 0, true),
                        new RequirementConfig("Coal", 1, 0, true)
                    }
                };
                // fixReference lets Jotunn resolve mock references in the clone against the game's
                // real assets.
                PieceManager.Instance.AddPiece(new CustomPiece(root, fixReference: true, conf));
                ModLog.Info("Registered piece " + PrefabName + " (board half height " + half.ToString("0.00") +
                            " m, lifted " + lift.ToString("0.00") + " m, post " + PostHeight + " m)");
            }
            catch (Exception ex) { ModLog.Error("PoolSignPiece: registering the pool sign failed: " + ex); }
        }

        /// <summary>How far the cloned board's centre is from its pivot, measured from the board's own
        /// mesh; 0.275 m when the measured size is not usable.</summary>
        private static float BoardHalfHeight(GameObject prefab)
        {
            int n = MeshBounds(prefab.transform, prefab.transform, out Bounds b);
            // Accepted half heights run from 0.05 to 0.6 m. Anything outside that, or no mesh at
            // all, counts as a failed measurement, and the fallback of 0.275 m (a 0.55 m board) is
            // used.
            if (n == 0 || b.extents.y < 0.05f || b.extents.y > 0.6f)
            {
                ModLog.VerboseWarn("PoolSignPiece: board size not usable (" + n + " mesh(es), " + b.size.ToString("0.00") + " m), 0.55 m assumed");
                return 0.275f;
            }
            ModLog.Verbose("PoolSignPiece: board " + b.size.ToString("0.00") + " m from " + n + " mesh(es), centre " + b.center.ToString("0.00"));
            return b.extents.y;
        }

        /// <summary>Bounds of the meshes under <paramref name="under"/>, corners taken through their
        /// transforms and expressed in <paramref name="space"/>. Returns how many meshes were measured.</summary>
        private static int MeshBounds(Transform under, Transform space, out Bounds b)
        {
            // A default Bounds would wrongly include the origin, so the first mesh's box replaces
            // it instead of being encapsulated into it.
            b = new Bounds();
            int n = 0;
            var worldToSpace = space.worldToLocalMatrix;
            foreach (var mf in under.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // The mesh's local box is carried through each child's full transform into the
                // prefab's space. Rotated or scaled children therefore count at their real extent,
                // not their local size.
                Bounds box = Corners(mf.sharedMesh.bounds, worldToSpace * mf.transform.localToWorldMatrix);
                if (n == 0) b = box; else b.Encapsulate(box);
                n++;
            }
            return n;
        }

        /// <summary>
        /// All eight corners are transformed, because a rotated box's extremes can be any corner;
        /// transforming only min and max would undersize it.
        /// </summary>
        private static Bounds Corners(Bounds mb, Matrix4x4 m)
        {
            // This seeds the result with a real point so that the origin does not get swept into
            // the box.
            var r = new Bounds(m.MultiplyPoint3x4(mb.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var c = new Vector3(((i & 1) == 0 ? mb.min.x : mb.max.x), ((i & 2) == 0 ? mb.min.y : mb.max.y), ((i & 4) == 0 ? mb.min.z : mb.max.z));
                r.Encapsulate(m.MultiplyPoint3x4(c));
            }
            return r;
        }

        /// <summary>The post: a child of the root with the vanilla wood_pole's tallest mesh scaled to
        /// <see cref="PostWidth"/> wide and <paramref name="top"/> tall, standing under the board, with a
        /// box collider of that size. Falls back to a box reusing the board's material when the pole's
        /// mesh is not found.</summary>
        private static void AddPost(GameObject prefab, float top)
        {
            var post = new GameObject("post");
            post.transform.SetParent(prefab.transform, false);
            post.layer = prefab.layer;

            // post_fit carries the scale and offset that bring the mesh to the wanted size, while
            // post stays unscaled and holds the collider in true metres.
            var fit = new GameObject("post_fit");
            fit.transform.SetParent(post.transform, false);
            fit.layer = prefab.layer;

            GameObject pole = PrefabManager.Instance.GetPrefab("wood_pole");
            MeshFilter best = null;
            float bestSize = 0f;
            if (pole != null)
            {
                foreach (var f in pole.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Worn variants and meshes without a renderer are skipped. The tallest
                    // remaining mesh is taken to be the pole body.
                    if (f.sharedMesh == null || f.name.ToLowerInvariant().Contains("worn") || f.GetComponent<MeshRenderer>() == null) continue;
                    float h = Corners(f.sharedMesh.bounds, pole.transform.worldToLocalMatrix * f.transform.localToWorldMatrix).size.y;
                    if (h > bestSize) { bestSize = h; best = f; }
                }
            }
            if (best != null)
            {
                var child = new GameObject("post_mesh") { layer = prefab.layer };
                child.transform.SetParent(fit.transform, false);
                // The chosen mesh's pose relative to the pole root is copied, so its placement
                // within the pole is kept. The fitting below then centres and resizes it.
                Matrix4x4 o = pole.transform.worldToLocalMatrix * best.transform.localToWorldMatrix;
                child.transform.localPosition = o.GetColumn(3);
                child.transform.localRotation = Quaternion.Inverse(pole.transform.rotation) * best.transform.rotation;
                child.transform.localScale = best.transform.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = best.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = best.GetComponent<MeshRenderer>().sharedMaterials;
            }
            else
            {
                var child = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive's own collider is removed; the only collider is the BoxCollider
                // added to post below.
                UnityEngine.Object.DestroyImmediate(child.GetComponent<Collider>());
                child.name = "post_mesh";
                child.layer = prefab.layer;
                child.transform.SetParent(fit.transform, false);
                var donor = prefab.GetComponentInChildren<MeshRenderer>(true);
                if (donor != null) child.GetComponent<MeshRenderer>().sharedMaterials = donor.sharedMaterials;
                ModLog.VerboseWarn("PoolSignPiece: wood_pole mesh not found" + (pole == null ? " (no wood_pole prefab)" : "") + ", the post is a box with the board's material");
            }

            // The raw size is measured in post_fit's own space before any scale is applied, so the
            // ratios below map it straight to the target size.
            MeshBounds(fit.transform, fit.transform, out Bounds b);
            // Each axis is scaled independently: a raw 0.2 x 2.0 x 0.2 m mesh fitted to 0.11 x
            // 1.675 m gives a scale of 0.55 x 0.8375 x 0.55. The 0.01 floor keeps a flat mesh from
            // dividing by zero.
            var s = new Vector3(PostWidth / Mathf.Max(0.01f, b.size.x), top / Mathf.Max(0.01f, b.size.y), PostWidth / Mathf.Max(0.01f, b.size.z));
            fit.transform.localScale = s;
            // This offset moves the scaled box's centre to the post's axis and sets it half its
            // height up, so it spans from the ground to the top.
            fit.transform.localPosition = new Vector3(-b.center.x * s.x, top * 0.5f - b.center.y * s.y, -b.center.z * s.z);
            ModLog.Verbose("PoolSignPiece: post from " + (best != null ? "wood_pole mesh '" + best.sharedMesh.name + "'" : "a box") + ", raw " + b.size.ToString("0.00") +
                           " m, fitted to " + PostWidth + " x " + top.ToString("0.00") + " m");

            var col = post.AddComponent<BoxCollider>();
            col.size = new Vector3(PostWidth, top, PostWidth);
            col.center = new Vector3(0f, top * 0.5f, 0f);
        }
    }

    /// <summary>A pool sign may only be placed near a pool that has no sign yet. One
    /// Player.UpdatePlacementGhost patch marks the ghost invalid otherwise; a TryPlacePiece patch
    /// explains the refusal in a message.</summary>
    internal static class PoolSignPlacement
    {
        private static readonly FieldInfo FGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo FStatus = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo MGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid", null, null);

        /// <summary>
        /// The starting position is far from any real ghost, so the first check always runs a pool
        /// search.
        /// </summary>
        private static Vector3 _lastAt = new Vector3(float.MaxValue, 0f, 0f);
        private static float _lastDist = -1f;
        private const int StatusValid = 0, StatusInvalid = 1;

        /// <summary>The ghost's verdict: 0 ok; 1 no pool within 5 m; 2 the nearest pool already
        /// carries a sign. Runs from the UpdatePlacementGhost postfix, and only hardens a verdict
        /// vanilla found valid.</summary>
        internal static int Check(Player p)
        {
            // Without the reflected fields, every ghost is left as vanilla judged it, and the sign
            // can be built anywhere.
            if (p == null || p != Player.m_localPlayer || FGhost == null || FStatus == null) return StatusValid;
            var g = FGhost.GetValue(p) as GameObject;
            // Clearing _blocked whenever the ghost is valid or is not a pool sign keeps an old
            // refusal from being told in Tell.
            if (g == null || g.GetComponent<PoolSign>() == null) { _blocked = 0; return StatusValid; }
            // A verdict that vanilla already refused is left alone. This check only turns a valid
            // verdict into an invalid one.
            if (Convert.ToInt32(FStatus.GetValue(p)) != StatusValid) { _blocked = 0; return StatusValid; }

            Vector3 at = g.transform.position;
            // The pool search reruns when the ghost has moved more than 0.1 m (the squared
            // distance exceeds 0.01), or when the nearby pool had no sign, since one may have been
            // placed since. Otherwise the cached distance and sign are reused.
            if ((at - _lastAt).sqrMagnitude > 0.01f || (_lastDist >= 0f && _taken == null))
            {
                _lastAt = at;
                float wasDist = _lastDist;
                PoolSign wasTaken = _taken;
                // A negative _lastDist means no pool was found within 5 m; 0 means the ghost
                // stands over the pool.
                LiquidVolume near = PoolFinder.Find(at, 5f, out _lastDist);
                _taken = near != null ? PoolSign.SignOn(near) : null;
                // The log is written only when the outcome changes, not on every move.
                if (wasDist >= 0f != _lastDist >= 0f || wasTaken != _taken)
                    ModLog.Verbose("PoolSignPlacement: ghost at " + at.ToString("0.0") + (_lastDist < 0f
                        ? " - no pool within " + 5f + " m, refused"
                        : " - pool " + (_lastDist <= 0f ? "under it" : _lastDist.ToString("0.0") + " m away") +
                          (_taken != null ? ", it has a sign already ('" + _taken.SignName + "' at " + _taken.transform.position.ToString("0.0") + "), refused" : ", can be built")));
            }
            // Verdict 1 means no pool nearby and 2 means the pool has a sign already. Both are
            // reported to Tell through _blocked.
            int verdict = _lastDist < 0f ? 1 : _taken != null ? 2 : StatusValid;
            if (verdict == StatusValid) { _blocked = 0; return StatusValid; }

            // Enum.ToObject converts the plain int to the game's own enum type, because SetValue
            // will not accept a boxed int for an enum field.
            FStatus.SetValue(p, Enum.ToObject(FStatus.FieldType, StatusInvalid));
            // This updates the ghost's colour to match the invalid status.
            if (MGhostValid != null) MGhostValid.Invoke(p, new object[] { false });
            _blocked = verdict;
            return verdict;
        }

        private static int _blocked;
        private static PoolSign _taken;

        /// <summary>Explains a refused pool sign to the player.</summary>
        internal static int Tell(Player p, Piece piece)
        {
            // Tell relies on the _blocked value left by the last ghost check this frame. It only
            // messages and logs; it does not stop the placement itself.
            if (_blocked == 0 || p == null || p != Player.m_localPlayer || piece == null || piece.GetComponent<PoolSign>() == null) return 0;
            p.Message(MessageHud.MessageType.TopLeft,
                      _blocked == 2 ? Loc.T("dtp_sign_pool_taken") : Loc.T("dtp_sign_need_pool", 5f.ToString("0")));
            ModLog.Verbose("PoolSignPlacement: pool sign not placed at " + _lastAt.ToString("0.0") +
                           (_blocked == 2 ? ", the pool has a sign already" : ", no pool within " + 5f + " m"));
            return 1;
        }

        internal static void LogTargets()
        {
            ModLog.Verbose("PoolSignPlacement: m_placementGhost " + (FGhost != null ? "found" : "MISSING") +
                           ", m_placementStatus " + (FStatus != null ? "found" : "MISSING") +
                           ", SetPlacementGhostValid " + (MGhostValid != null ? "found" : "MISSING") +
                           (FGhost == null || FStatus == null ? " - pool signs can be built anywhere" : ""));
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Patch_PoolSignGhost
    {
        private static void Postfix(Player __instance) => PoolSignPlacement.Check(__instance);
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Patch_PoolSignPlace
    {
        private static void Prefix(Player __instance, Piece __0) => PoolSignPlacement.Tell(__instance, __0);
    }
}
