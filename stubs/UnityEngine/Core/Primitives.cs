// Stand-in for the visual half of Unity's GameObject.CreatePrimitive: a MeshFilter with a unit
// mesh and a MeshRenderer; primitives other than the cube get the cube mesh too (only their
// colliders differ), which is all the stand-ins need.
namespace UnityEngine
{
    internal static class Primitives
    {
        internal static void AddVisual(GameObject go, PrimitiveType type)
        {
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.UnitCube();
            go.AddComponent<MeshRenderer>();
        }

        internal static void AddMeshCollider(GameObject go)
        {
            MeshCollider c = go.AddComponent<MeshCollider>();
            c.sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
        }
    }
}
