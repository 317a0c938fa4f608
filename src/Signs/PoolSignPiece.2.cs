using System;
using KydlCore.Common;
using UnityEngine;

namespace WaterAndTarPools.Signs
{
    // The in-game "Pool Sign" piece: a copy of the game's own sign prefab - same board
    // and collider, lifted onto a post made from the game's wood_pole (a thin box when
    // that mesh is missing) - with the pool-naming controller attached.
    internal static class PoolSignPiece
    {
        internal const string PrefabName = "DTP_PoolSign";
        private const float PostHeight = 1.4f;
        private const float PostWidth = 0.11f;   // so it reads as a post holding the board up

        internal static void Register()
        {
            try
            {
                var clone = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, "sign");
                if (clone == null) { ModLog.Error("PoolSignPiece: the game's 'sign' prefab was not found - no pool sign"); return; }
                var setup = clone.GetComponent<Sign>();
                // The game's Sign component is removed before PoolSign is added, so the clone
                // never carries both controllers.
                if (setup != null) UnityEngine.Object.DestroyImmediate(setup);   // the game's own sign text is replaced by ours
                clone.AddComponent<PoolSign>();

                // Measured before the lift and before the post exists, so the post's mesh is not
                // counted.
                var half = BoardHalfHeight(clone);
                // For example, the fallback half height 0.275 gives a lift of 1.4 + 0.275 = 1.675
                // m.
                var lift = PostHeight + half;           // lowest point of the board sits on top of the post
                // Only the existing direct children move. The post is added afterwards, so it
                // stays at ground level.
                foreach (Transform c in clone.transform) c.localPosition += Vector3.up * lift;   // board meshes + collider + ref point
                AddPost(clone, lift);

                // free placement: ground, floors, water
                var piece = clone.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_groundOnly = false;
                    piece.m_notOnFloor = false;
                    piece.m_onlyInTeleportArea = false;
                    piece.m_noInWater = false;
                    piece.m_canRotate = true;
                }

                var config = new Jotunn.Configs.PieceConfig
                {
                    Name = Loc.Token("wtp_piece_sign"),
                    Description = Loc.Token("wtp_piece_sign_desc"),
                    PieceTable = Jotunn.Configs.PieceTables.Hammer,
                    Category = KyCategory.For(PrefabName),
                    Requirements = new[]
                    {
                        new Jotunn.Configs.RequirementConfig("Wood", 3, 0, true),
                        new Jotunn.Configs.RequirementConfig("Coal", 1, 0, true),
                    },
                };
                Jotunn.Managers.PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(clone, true, config));
                ModLog.Info("Registered piece " + PrefabName + " (board half height " + half.ToString("0.00") + " m, lifted " + lift.ToString("0.00") + " m, post " + PostHeight + " m)");
            }
            catch (Exception e)
            {
                ModLog.Error("PoolSignPiece: registering the pool sign failed: " + e);
            }
        }

        // Half the board's height, from the cloned prefab's own meshes. Falls back to
        // half of a ~0.55 m plank when the size is not usable.
        private static float BoardHalfHeight(GameObject prefab)
        {
            Bounds b;
            var n = MeshBounds(prefab.transform, prefab.transform, out b);
            // A half height outside 0.05–0.6 m (a board 0.1–1.2 m tall) is treated as a bad
            // measurement.
            if (n == 0 || b.extents.y < 0.05f || b.extents.y > 0.6f)
            {
                ModLog.VerboseWarn("PoolSignPiece: board size not usable (" + n + " mesh(es), " + b.size.ToString("0.00") + " m), 0.55 m assumed");
                return 0.275f;
            }
            ModLog.Verbose("PoolSignPiece: board " + b.size.ToString("0.00") + " m from " + n + " mesh(es), centre " + b.center.ToString("0.00"));
            return b.extents.y;
        }

        // Bounds of every mesh under `under`, in `space`'s local units. Each mesh's
        // corners, not its min/max, so rotation comes out right. Returns how many meshes.
        private static int MeshBounds(Transform under, Transform space, out Bounds b)
        {
            // With no mesh the box stays default, and the count of 0 tells the caller.
            b = default(Bounds);
            var n = 0;
            foreach (var mf in under.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var local = Corners(mf.sharedMesh.bounds, space.worldToLocalMatrix * mf.transform.localToWorldMatrix);
                // The first mesh seeds the box, so the local origin isn't pulled in.
                if (n == 0) b = local; else b.Encapsulate(local);
                n++;
            }
            return n;
        }

        // the mesh bounds' 8 corners through a matrix, as a bounds box
        private static Bounds Corners(Bounds mb, Matrix4x4 m)
        {
            // Starts at one corner with zero size, for the same reason the origin must not be
            // included.
            var corner = new Bounds(m.MultiplyPoint3x4(mb.min), Vector3.zero);
            for (var i = 0; i < 8; i++)
                corner.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? mb.min.x : mb.max.x, (i & 2) == 0 ? mb.min.y : mb.max.y, (i & 4) == 0 ? mb.min.z : mb.max.z)));
            return corner;
        }

        // A post `top` tall under the board, with a box collider.
        private static void AddPost(GameObject prefab, float top)
        {
            var post = new GameObject("post");
            post.transform.SetParent(prefab.transform, false);
            post.layer = prefab.layer;

            var support = new GameObject("post_fit");
            support.transform.SetParent(post.transform, false);
            support.layer = prefab.layer;

            // The game's own pole: its tallest rendered mesh, copied under the fit node and
            // then scaled to size. Worn variants are skipped.
            var pole = Jotunn.Managers.PrefabManager.Instance.GetPrefab("wood_pole");
            MeshFilter from = null;
            var best = 0f;
            if (pole != null)
                foreach (var mf in pole.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Meshes without a renderer are skipped because their materials are copied
                    // below.
                    if (mf.sharedMesh == null || mf.name.ToLowerInvariant().Contains("worn") || mf.GetComponent<MeshRenderer>() == null) continue;
                    var s = Corners(mf.sharedMesh.bounds, pole.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix).size.y;
                    if (s > best) { best = s; from = mf; }
                }
            if (from != null)
            {
                var mesh = new GameObject("post_mesh") { layer = prefab.layer };
                mesh.transform.SetParent(support.transform, false);
                var to = pole.transform.worldToLocalMatrix * from.transform.localToWorldMatrix;
                // Column 3 of the matrix is the mesh's offset within the pole.
                mesh.transform.localPosition = to.GetColumn(3);
                mesh.transform.localRotation = Quaternion.Inverse(pole.transform.rotation) * from.transform.rotation;
                mesh.transform.localScale = from.transform.lossyScale;
                mesh.AddComponent<MeshFilter>().sharedMesh = from.sharedMesh;
                mesh.AddComponent<MeshRenderer>().sharedMaterials = from.GetComponent<MeshRenderer>().sharedMaterials;
            }
            else
            {
                var pipe = GameObject.CreatePrimitive(PrimitiveType.Cube);   // last-resort thin box
                UnityEngine.Object.DestroyImmediate(pipe.GetComponent<Collider>());
                pipe.name = "post_mesh";
                pipe.layer = prefab.layer;
                pipe.transform.SetParent(support.transform, false);
                var r = prefab.GetComponentInChildren<MeshRenderer>(true);
                if (r != null) pipe.GetComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                ModLog.VerboseWarn("PoolSignPiece: wood_pole mesh not found" + (pole == null ? " (no wood_pole prefab)" : "") + ", the post is a box with the board's material");
            }

            // fit whatever it is to PostWidth x top
            MeshBounds(support.transform, support.transform, out Bounds raw);
            // The 0.01 floor avoids dividing by zero on a flat mesh. For example, raw 0.2 x 2.0 x
            // 0.2 with top 1.675 gives scale (0.55, 0.8375, 0.55).
            var fit = new Vector3(PostWidth / Mathf.Max(0.01f, raw.size.x), top / Mathf.Max(0.01f, raw.size.y), PostWidth / Mathf.Max(0.01f, raw.size.z));
            support.transform.localScale = fit;
            // After scaling, the mesh is centred on the post axis, its bottom is at 0 and its top
            // at `top`.
            support.transform.localPosition = new Vector3(-raw.center.x * fit.x, top * 0.5f - raw.center.y * fit.y, -raw.center.z * fit.z);
            ModLog.Verbose("PoolSignPiece: post from " + (from != null ? "wood_pole mesh '" + from.sharedMesh.name + "'" : "a box") + ", raw " + raw.size.ToString("0.00") + " m, fitted to " + PostWidth + " x " + top.ToString("0.00") + " m");

            var col = post.AddComponent<BoxCollider>();
            // The collider uses the target size, not the mesh's, so it matches whichever mesh was
            // used.
            col.size = new Vector3(PostWidth, top, PostWidth);
            col.center = new Vector3(0f, top * 0.5f, 0f);
        }
    }
}
