/*
 * Builds the pool sign prefab at load time. It clones the game's sign, swaps its Sign behaviour
 * for PoolSign, raises every existing child so the board sits above a new post, and hands the
 * prefab and its wood-and-coal recipe to KyItems.Contribute. BoardHalfHeight measures the board
 * through MeshBounds and Corners, which carry each mesh's local box into the prefab's space.
 * AddPost uses the same measuring to fit a borrowed or fallback post mesh to a fixed width and to
 * the lift height.
 */
using System;
using KydlCore.Common;
using KydlCore.Features.Items.Contracts;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// Registers DTP_PoolSign - a clone of the vanilla 'sign' with the PoolSign
    /// behaviour in place of the vanilla one - as a buildable piece.
    ///
    /// Every part of the clone is lifted by the post height plus half the board
    /// height, and a post fitted from the vanilla wood_pole mesh (or a box, if
    /// that cannot be found) is added underneath, so the board sits on top of
    /// the post.
    /// </summary>
    internal static class PoolSignPiece
    {
        internal const string PrefabName = "DTP_PoolSign";

        /// <summary>
        /// Post height in metres before the board's half height is added; the post itself is fitted
        /// to the full lift, e.g. 1.4 + 0.275 = 1.675 m with the fallback board.
        /// </summary>
        private const float PostHeight = 1.4f;
        private const float PostWidth = 0.11f;

        internal static void Register()
        {
            // Any exception during registration is caught below and logged, so a failure leaves
            // the game running without the pool sign.
            try
            {
                var prefab = KyPrefabs.Clone(PrefabName, "sign");
                if (prefab == null)
                {
                    ModLog.Error("PoolSignPiece.Register: the game's 'sign' prefab was not found (clone " + PrefabName + ") - no pool sign");
                    return;
                }

                // The vanilla sign's behaviour is replaced with the pool sign's.
                var vanilla = prefab.GetComponent<Sign>();
                // DestroyImmediate removes the vanilla Sign at once, so it is gone before PoolSign
                // is added and before the prefab is handed on.
                if (vanilla != null)
                    UnityEngine.Object.DestroyImmediate(vanilla);
                prefab.AddComponent<PoolSign>();

                float halfHeight = BoardHalfHeight(prefab);
                // Example: board meshes 0.5 m tall give halfHeight 0.25 and top 1.65, so every
                // board part moves up 1.65 m and the post is fitted 1.65 m tall.
                float top = PostHeight + halfHeight;

                // Lift every part of the clone so the board centre sits at
                // post height + half board height.
                foreach (Transform t in prefab.transform)
                    t.localPosition += Vector3.up * top;

                // Called after the lift, because the loop above walks only the children present at
                // that moment; this way the new post is not raised along with them.
                AddPost(prefab, top);

                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // Whatever the vanilla sign had, these flags are cleared so the piece may
                    // stand off the ground, on floors, outside teleport areas and in water.
                    piece.m_groundOnly = false;
                    piece.m_notOnFloor = false;
                    piece.m_onlyInTeleportArea = false;
                    piece.m_noInWater = false;
                    piece.m_canRotate = true;
                    piece.m_name = Loc.Token("wtp_piece_sign");
                    piece.m_description = Loc.Token("wtp_piece_sign_desc");
                }

                var contribution = new KyContribution
                {
                    Id = "waterandtarpools:" + PrefabName,
                    ModGuid = "com.velvemex.WaterAndTarPools",
                    DisplayName = Loc.Token("wtp_piece_sign"),
                    Prefab = prefab,
                    Kind = KyKind.Piece,
                    Recipe = new KyRecipe
                    {
                        Resources = new[] { new KyResource("Wood", 3), new KyResource("Coal", 1) },
                    },
                    RegisterInGame = true,
                };
                // The result is only logged; a refused contribution leaves the prefab built but
                // not registered, with r.Reason in the log.
                KyResult r = KyItems.Contribute(contribution);

                if (r.Accepted)
                    ModLog.Info("Registered piece " + PrefabName + " (board half height " + halfHeight.ToString("0.00") + " m, lifted " + top.ToString("0.00") + " m, post " + PostHeight + " m)");
                else
                    ModLog.Warn("PoolSignPiece: KyItems did not accept " + PrefabName + ": " + r.Reason);
            }
            catch (Exception e)
            {
                ModLog.Error("PoolSignPiece: registering the pool sign failed: " + e);
            }
        }

        /// <summary>Half the height of the sign's meshes, or 0.275 m when that size is not usable.</summary>
        private static float BoardHalfHeight(GameObject prefab)
        {
            int n = MeshBounds(prefab.transform, prefab.transform, out var b);
            // Accepted half heights run from 0.05 to 0.6 m (a board 0.1 to 1.2 m tall). Outside
            // that range, or with no meshes, the fixed 0.275 m is used, i.e. a 0.55 m board.
            if (n == 0 || b.extents.y < 0.05f || b.extents.y > 0.6f)
            {
                if (RuleLog.IsOn()) ModLog.Warn("PoolSignPiece: board size not usable (" + n + " mesh(es), " + b.size.ToString("0.00") + " m), 0.55 m assumed");
                return 0.275f;
            }
            ModLog.Verbose("PoolSignPiece: board " + b.size.ToString("0.00") + " m from " + n + " mesh(es), centre " + b.center.ToString("0.00"));
            return b.extents.y;
        }

        /// <summary>
        /// Bounds, in the space of a transform, of every MeshFilter under
        /// another transform, each mesh's corners carried through the matrix
        /// between the two. Returns how many meshes were measured.
        /// </summary>
        private static int MeshBounds(Transform under, Transform space, out Bounds b)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPiece.MeshBounds(under={under}, space={space})");
            b = default(Bounds);
            int found = 0;
            // Each mesh goes through its own local-to-world matrix, then through space's
            // world-to-local matrix. Measuring a prefab in its own space therefore ignores where
            // the prefab sits in the world.
            Matrix4x4 toSpace = space.worldToLocalMatrix;
            foreach (var f in under.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds pb = Corners(f.sharedMesh.bounds, toSpace * f.transform.localToWorldMatrix);
                // The first mesh replaces the default box instead of being encapsulated into it,
                // or the zero-sized box at the origin would stretch the result to include the
                // origin. With no meshes, b stays that default box and 0 is returned.
                if (found == 0) b = pb; else b.Encapsulate(pb);
                found++;
            }
            int _r = found;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPiece.MeshBounds: returns {_r} (line 89)");
            return _r;
        }

        /// <summary>The smallest box holding the eight corners of a bounds carried through a matrix.</summary>
        private static Bounds Corners(Bounds mb, Matrix4x4 m)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPiece.Corners(mb={mb}, m={m})");
            // Seeded with one transformed corner and zero size for the same reason: starting from
            // default Bounds would always include the origin.
            var pb = new Bounds(m.MultiplyPoint3x4(mb.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // The bits of i pick min or max per axis: bit 0 for x, bit 1 for y, bit 2 for z.
                // Example: i = 6 (binary 110) gives (min.x, max.y, max.z); the eight values of i
                // cover every corner once.
                var local = new Vector3(
                    (i & 1) == 0 ? mb.min.x : mb.max.x,
                    (i & 2) == 0 ? mb.min.y : mb.max.y,
                    (i & 4) == 0 ? mb.min.z : mb.max.z);
                // All eight corners are transformed, not just min and max, so the box stays
                // correct under rotation, where the two transformed extremes need not span the
                // rest.
                pb.Encapsulate(m.MultiplyPoint3x4(local));
            }
            var _r = pb;
            if (RuleLog.IsOn()) ModLog.Verbose($"PoolSignPiece.Corners: returns {_r} (line 101)");
            return _r;
        }

        /// <summary>
        /// Adds a 'post' child holding a 'post_fit' child, into which the
        /// vanilla wood_pole's tallest mesh is placed as it sits in wood_pole.
        /// post_fit is then scaled to the post's width and the given height and
        /// moved so the mesh stands on post's origin, centred under the board.
        /// Falls back to a box with the clone's own material when the pole
        /// prefab or its mesh cannot be found. post gets a box collider of the
        /// same size.
        /// </summary>
        private static void AddPost(GameObject prefab, float top)
        {
            var post = new GameObject("post");
            post.transform.SetParent(prefab.transform, false);
            post.layer = prefab.layer;

            // The separate post_fit child carries the fitting scale and offset, leaving post
            // unscaled so its BoxCollider can be sized directly in metres.
            var fit = new GameObject("post_fit");
            fit.transform.SetParent(post.transform, false);
            fit.layer = prefab.layer;

            // The pole mesh, placed inside fit exactly like wood_pole places it
            // inside itself. Meshes named *worn* are skipped; among the rest the
            // tallest is kept, all its materials with it.
            var wood = KyPrefabs.Get("wood_pole");
            MeshFilter pole = null;
            float poleHeight = 0f;
            if (wood != null)
            {
                foreach (var f in wood.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Meshes without a renderer are skipped because their materials are copied
                    // below; names containing 'worn' are matched case-insensitively.
                    if (f.sharedMesh == null || f.name.ToLowerInvariant().Contains("worn") || f.GetComponent<MeshRenderer>() == null) continue;
                    // Height is measured in wood_pole's own space, so a mesh that its transform
                    // rotates upright counts by its standing height.
                    float h = Corners(f.sharedMesh.bounds, wood.transform.worldToLocalMatrix * f.transform.localToWorldMatrix).size.y;
                    if (h > poleHeight) { poleHeight = h; pole = f; }
                }
            }
            if (pole != null)
            {
                var m = new GameObject("post_mesh") { layer = prefab.layer };
                m.transform.SetParent(fit.transform, false);
                // Matrix from the pole mesh into wood_pole's space; its fourth column is the
                // translation, giving the mesh's position relative to wood_pole.
                Matrix4x4 poleToWood = wood.transform.worldToLocalMatrix * pole.transform.localToWorldMatrix;
                m.transform.localPosition = poleToWood.GetColumn(3);
                m.transform.localRotation = Quaternion.Inverse(wood.transform.rotation) * pole.transform.rotation;
                m.transform.localScale = pole.transform.lossyScale;
                m.AddComponent<MeshFilter>().sharedMesh = pole.sharedMesh;
                m.AddComponent<MeshRenderer>().sharedMaterials = pole.GetComponent<MeshRenderer>().sharedMaterials;
            }
            else
            {
                // Not found: a box with the clone's own material, and the
                // reason said.
                var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The cube's own collider is removed at once, so post's BoxCollider is the only
                // collision shape.
                UnityEngine.Object.DestroyImmediate(box.GetComponent<Collider>());
                box.name = "post_mesh";
                box.layer = prefab.layer;
                box.transform.SetParent(fit.transform, false);
                var mr = prefab.GetComponentInChildren<MeshRenderer>(true);
                if (mr != null) box.GetComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                if (RuleLog.IsOn()) ModLog.Warn("PoolSignPiece: wood_pole mesh not found" + (wood == null ? " (no wood_pole prefab)" : "") + ", the post is a box with the board's material");
            }

            // The mesh measured in fit's own space, then scaled to the post's
            // size and standing on post's origin, centred under the board.
            MeshBounds(fit.transform, fit.transform, out var b);
            // Per-axis factors that turn the raw mesh size into PostWidth × top × PostWidth, each
            // divisor floored at 0.01 m so a flat mesh cannot divide by zero. Example: a raw 0.2 ×
            // 2.0 × 0.2 m mesh with top 1.7 gives scale (0.55, 0.85, 0.55).
            var scale = new Vector3(PostWidth / Mathf.Max(0.01f, b.size.x), top / Mathf.Max(0.01f, b.size.y), PostWidth / Mathf.Max(0.01f, b.size.z));
            fit.transform.localScale = scale;
            // Moves the scaled centre to x = z = 0 and y = top/2, so the mesh spans 0 to top under
            // post. Example: raw centre y 1.0 with scale 0.85 gives y = 0.85 − 0.85 = 0.
            fit.transform.localPosition = new Vector3(-b.center.x * scale.x, top * 0.5f - b.center.y * scale.y, -b.center.z * scale.z);
            ModLog.Verbose("PoolSignPiece: post from " + (pole != null ? "wood_pole mesh '" + pole.sharedMesh.name + "'" : "a box") + ", raw " + b.size.ToString("0.00") + " m, fitted to " + PostWidth + " x " + top.ToString("0.00") + " m");

            // A box collider the size of the post.
            var c = post.AddComponent<BoxCollider>();
            // Centred halfway up, so the collider runs from post's origin to top, matching the
            // fitted mesh.
            c.size = new Vector3(PostWidth, top, PostWidth);
            c.center = new Vector3(0f, top * 0.5f, 0f);
        }
    }
}
