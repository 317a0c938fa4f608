// Stand-in for Valheim's LiquidVolume (a square grid of liquid over the ground: tar pits, and the
// pools the pump mods make), LiquidType and LiquidSurface. The grid has (m_width+1)^2 points,
// row-major (index = y*(w+1)+x); point (x,y) sits at local (x*m_scale - half, ., y*m_scale - half),
// half = m_width*m_scale/2, around the transform position. m_heights is the ground under each point
// (relative to the position's y, found by a ray down onto the terrain in UpdateHeights, which runs
// when the heights are missing and every HeightsInterval seconds), m_depths the liquid on it. When
// m_dirty, PrebuildMesh fills the vertex colours and the vertices (CalcVertex per point) and the
// mesh is rebuilt; the owner writes the depths into the ZDO ("LiquidData") when m_needsSaving, at
// most once a second. The liquid does not flow here: the pump mods move it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public enum LiquidType
{
    Water = 0,
    Tar = 1,
    All = 2
}

public class LiquidVolume : MonoBehaviour
{
    // Seconds between two ground scans, so new terrain and pieces count.
    public const float HeightsInterval = 2f;
    // Liquid this deep or deeper is drawn fully opaque; thinner liquid fades out.
    private const float FadeDepth = 0.1f;
    private const int LiquidDataVersion = 1;

    public int m_width = 32;
    public float m_scale = 1f;
    public float m_maxDepth = 10f;
    public LiquidType m_liquidType = LiquidType.Tar;
    public float m_physicsOffset = -0.4f;
    public float m_initialVolume = 100f;
    public int m_initialArea = 64;
    public float m_viscocity = 2f;
    public float m_surfaceOffset;
    public float m_randomEffectInterval = 3f;
    public bool m_castShadow = true;

    private List<float> m_heights = new List<float>();
    private List<float> m_depths = new List<float>();
    private List<Color32> m_tempColors = new List<Color32>();
    private List<Vector3> m_tempVertices = new List<Vector3>();
    private RaycastHit[] m_raycastHitsArray = new RaycastHit[0];
    private bool m_dirty = true;
    private bool m_needsSaving;
    private bool m_haveHeights;
    private ZNetView m_nview;
    private uint m_lastDataRevision = uint.MaxValue;
    private float m_nextHeightsTime;
    private float m_nextSaveTime;
    private float m_nextEffectTime;
    private bool m_initialPending;
    private Mesh m_mesh;
    private int[] m_triangles;
    private List<int> m_edge;
    private int m_trianglesWidth = -1;

    private static int s_terrainMask = -1;
    private static readonly List<LiquidVolume> s_instances = new List<LiquidVolume>();

    // Every live volume (stand-in helper for characters, fish and the host).
    public static List<LiquidVolume> Instances
    {
        get
        {
            s_instances.RemoveAll(v => v == null);
            return s_instances;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        m_heights = new List<float>();
        m_depths = new List<float>();
        m_tempColors = new List<Color32>();
        m_tempVertices = new List<Vector3>();
        m_haveHeights = false;
        m_dirty = true;
        m_needsSaving = false;
        m_nextHeightsTime = 0f;
        EnsureSize();
        if (!s_instances.Contains(this)) s_instances.Add(this);

        var filter = GetComponent<MeshFilter>();
        if (filter != null)
        {
            m_mesh = new Mesh();
            m_mesh.name = name + " liquid";
            filter.sharedMesh = m_mesh;
        }
        var rend = GetComponent<MeshRenderer>();
        if (rend != null) rend.shadowCastingMode = m_castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off;

        m_nextEffectTime = Time.time + m_randomEffectInterval;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_lastDataRevision = zdo.DataRevision;
        if (!Load(zdo) && m_initialVolume > 0f) m_initialPending = true;
    }

    // The lists always cover the grid; they are resized in place, so a caller holding one keeps
    // the live list.
    private void EnsureSize()
    {
        int n = (m_width + 1) * (m_width + 1);
        if (m_heights.Count != n) Resize(m_heights, n, 0f);
        if (m_depths.Count != n) Resize(m_depths, n, 0f);
        if (m_tempColors.Count != n) Resize(m_tempColors, n, new Color32(255, 255, 255, 0));
        if (m_raycastHitsArray == null || m_raycastHitsArray.Length != n)
        {
            m_raycastHitsArray = new RaycastHit[n];
            m_haveHeights = false;
        }
    }

    private static void Resize<T>(List<T> list, int n, T fill)
    {
        if (list.Count > n) list.RemoveRange(n, list.Count - n);
        while (list.Count < n) list.Add(fill);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        EnsureSize();
        // Another machine owns the pool: its saved depths are the truth.
        if (!m_nview.IsOwner() && m_nview.GetZDO().DataRevision != m_lastDataRevision) Load(m_nview.GetZDO());

        float t = Time.time;
        if (!m_haveHeights || t >= m_nextHeightsTime)
        {
            m_nextHeightsTime = t + HeightsInterval;
            UpdateHeights();
        }
        if (m_initialPending && m_haveHeights && m_nview.IsOwner()) SpreadInitial();
        if (m_dirty && m_haveHeights)
        {
            m_dirty = false;
            PrebuildMesh();
            ApplyMesh();
        }
        if (m_needsSaving && m_nview.IsOwner() && t >= m_nextSaveTime)
        {
            m_nextSaveTime = t + 1f;
            Save();
        }
        if (m_randomEffectInterval > 0f && t >= m_nextEffectTime)
        {
            m_nextEffectTime = t + m_randomEffectInterval;
            RandomEffect();
        }
    }

    // The ground under every point: a ray straight down onto the terrain (pieces do not count),
    // from above the grid's reach. A ray that finds nothing keeps a default hit (distance 0) and
    // the point sits at the floor of the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeights()
    {
        if (s_terrainMask == -1) s_terrainMask = LayerMask.GetMask("terrain");
        EnsureSize();
        int w = m_width, n1 = w + 1;
        float half = w * m_scale * 0.5f;
        Vector3 pos = transform.position;
        float top = pos.y + m_maxDepth + 1f;
        float reach = 2f * m_maxDepth + 1f;
        bool changed = !m_haveHeights;
        for (int y = 0; y < n1; y++)
        {
            for (int x = 0; x < n1; x++)
            {
                int i = y * n1 + x;
                var origin = new Vector3(pos.x - half + x * m_scale, top, pos.z - half + y * m_scale);
                float h;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, reach, s_terrainMask, QueryTriggerInteraction.Ignore))
                {
                    m_raycastHitsArray[i] = hit;
                    h = Mathf.Clamp(hit.point.y - pos.y, -m_maxDepth, m_maxDepth);
                }
                else
                {
                    m_raycastHitsArray[i] = default(RaycastHit);
                    h = -m_maxDepth;
                }
                if (Mathf.Abs(m_heights[i] - h) > 0.0001f) changed = true;
                m_heights[i] = h;
            }
        }
        m_haveHeights = true;
        if (changed) m_dirty = true;
    }

    // Vertex colours (alpha from the depth) and the vertices of the surface: the grid, then a
    // skirt down to the ground along the four edges.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrebuildMesh()
    {
        EnsureSize();
        int w = m_width, n1 = w + 1, n = n1 * n1;
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.Clamp01(m_depths[i] / FadeDepth);
            m_tempColors[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
        }
        m_tempVertices.Clear();
        for (int y = 0; y < n1; y++)
            for (int x = 0; x < n1; x++)
                m_tempVertices.Add(CalcVertex(x, y, false));
        foreach (int i in EdgePoints(w))
            m_tempVertices.Add(CalcVertex(i % n1, i / n1, true));
    }

    // The local vertex of a point: on top of the liquid, or (border) on the ground for the skirt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 CalcVertex(int x, int y, bool border)
    {
        int n1 = m_width + 1;
        int i = y * n1 + x;
        float half = m_width * m_scale * 0.5f;
        float h = m_heights[i];
        float d = m_depths[i];
        float ly = border ? h : h + d + (d > 0f ? m_surfaceOffset : 0f);
        return new Vector3(x * m_scale - half, ly, y * m_scale - half);
    }

    // Point indices around the grid's edge, in order: bottom row, right column, top row back,
    // left column back.
    private static List<int> EdgePoints(int w)
    {
        int n1 = w + 1;
        var e = new List<int>(4 * w);
        for (int x = 0; x < w; x++) e.Add(x);
        for (int y = 0; y < w; y++) e.Add(y * n1 + w);
        for (int x = w; x > 0; x--) e.Add(w * n1 + x);
        for (int y = w; y > 0; y--) e.Add(y * n1);
        return e;
    }

    private void ApplyMesh()
    {
        if (m_mesh == null) return;
        int w = m_width, n1 = w + 1, n = n1 * n1;
        if (m_trianglesWidth != w) BuildTriangles(w);
        var colors = new Color32[m_tempVertices.Count];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = i < n ? m_tempColors[i] : m_tempColors[m_edge[i - n]];
        if (m_mesh.vertexCount != m_tempVertices.Count) m_mesh.Clear();
        m_mesh.vertices = m_tempVertices.ToArray();
        m_mesh.colors32 = colors;
        m_mesh.triangles = m_triangles;
        m_mesh.RecalculateBounds();
    }

    private void BuildTriangles(int w)
    {
        int n1 = w + 1, n = n1 * n1;
        var tris = new List<int>(w * w * 6 + w * 24);
        for (int y = 0; y < w; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int a = y * n1 + x, b = a + 1, c = a + n1, d = c + 1;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }
        }
        // The skirt: each edge segment joins its two surface points to their ground points.
        List<int> edge = m_edge = EdgePoints(w);
        for (int k = 0; k < edge.Count; k++)
        {
            int k2 = (k + 1) % edge.Count;
            int s0 = edge[k], s1 = edge[k2], g0 = n + k, g1 = n + k2;
            tris.Add(s0); tris.Add(s1); tris.Add(g0);
            tris.Add(s1); tris.Add(g1); tris.Add(g0);
        }
        m_triangles = tris.ToArray();
        m_trianglesWidth = w;
    }

    // The world height of the liquid's surface at p (bilinear), -10000 outside the grid or before
    // the ground is known.
    public float GetSurface(Vector3 p)
    {
        if (!Sample(p, out float h, out float d)) return -10000f;
        return transform.position.y + h + d;
    }

    // Stand-in helper: the liquid depth at p (0 outside the grid).
    public float GetDepth(Vector3 p)
    {
        return Sample(p, out _, out float d) ? d : 0f;
    }

    private bool Sample(Vector3 p, out float h, out float d)
    {
        h = 0f;
        d = 0f;
        int w = m_width, n1 = w + 1;
        if (!m_haveHeights || w < 1 || !(m_scale > 0f) || m_heights.Count < n1 * n1 || m_depths.Count < n1 * n1) return false;
        Vector3 o = transform.position;
        float half = w * m_scale * 0.5f;
        float gx = (p.x - (o.x - half)) / m_scale, gy = (p.z - (o.z - half)) / m_scale;
        if (!(gx >= 0f && gy >= 0f && gx <= w && gy <= w)) return false;
        int x0 = Mathf.Min((int)gx, w - 1), y0 = Mathf.Min((int)gy, w - 1);
        float fx = gx - x0, fy = gy - y0;
        int i = y0 * n1 + x0;
        h = Mathf.Lerp(Mathf.Lerp(m_heights[i], m_heights[i + 1], fx), Mathf.Lerp(m_heights[i + n1], m_heights[i + n1 + 1], fx), fy);
        d = Mathf.Lerp(Mathf.Lerp(m_depths[i], m_depths[i + 1], fx), Mathf.Lerp(m_depths[i + n1], m_depths[i + n1 + 1], fx), fy);
        return true;
    }

    // Stand-in helper: the liquid a point is in (surface above it, some depth there), of any volume.
    public static bool FindLiquid(Vector3 p, out LiquidVolume volume, out float surface, out float depth)
    {
        volume = null;
        surface = -10000f;
        depth = 0f;
        foreach (LiquidVolume v in Instances)
        {
            if (!v.Sample(p, out float h, out float d) || d < 0.01f) continue;
            float top = v.transform.position.y + h + d;
            float bottom = v.transform.position.y + h;
            if (p.y > top || p.y < bottom - 0.5f) continue;
            if (volume == null || top > surface)
            {
                volume = v;
                surface = top;
                depth = d;
            }
        }
        return volume != null;
    }

    // The vanilla initial liquid: spread over the m_initialArea points nearest the centre.
    private void SpreadInitial()
    {
        m_initialPending = false;
        int w = m_width, n1 = w + 1;
        int area = Mathf.Clamp(m_initialArea, 1, n1 * n1);
        var order = new List<int>(n1 * n1);
        for (int i = 0; i < n1 * n1; i++) order.Add(i);
        float c = w * 0.5f;
        order.Sort((a, b) =>
        {
            float da = Sq(a % n1 - c) + Sq(a / n1 - c), db = Sq(b % n1 - c) + Sq(b / n1 - c);
            return da.CompareTo(db);
        });
        float each = m_initialVolume / (area * m_scale * m_scale);
        for (int k = 0; k < area; k++) m_depths[order[k]] += each;
        m_dirty = true;
        m_needsSaving = true;
    }

    private static float Sq(float v) { return v * v; }

    private void Save()
    {
        Save(m_nview.GetZDO());
    }

    private void Save(ZDO zdo)
    {
        m_needsSaving = false;
        var pkg = new ZPackage();
        pkg.Write(LiquidDataVersion);
        pkg.Write(m_width);
        pkg.Write(m_depths.Count);
        foreach (float d in m_depths) pkg.Write(d);
        zdo.Set(ZDOVars.s_liquidData, pkg.GetArray());
        m_lastDataRevision = zdo.DataRevision;
    }

    private bool Load(ZDO zdo)
    {
        m_lastDataRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_liquidData);
        if (data == null || data.Length == 0) return false;
        var pkg = new ZPackage(data);
        int version = pkg.ReadInt();
        int width = pkg.ReadInt();
        int count = pkg.ReadInt();
        if (version != LiquidDataVersion || width != m_width || count != m_depths.Count)
        {
            Debug.LogWarning("LiquidVolume " + name + ": saved liquid of a " + width + " grid does not fit this " + m_width + " grid, not loaded");
            return false;
        }
        for (int i = 0; i < count; i++) m_depths[i] = pkg.ReadSingle();
        m_initialPending = false;
        m_dirty = true;
        return true;
    }

    // Now and then a bubble: a particle burst from a child effect, if it is active.
    private void RandomEffect()
    {
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(false))
        {
            ps.Play();
            break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        // The view may be gone already (a whole object is destroyed at once): its ZDO still stands.
        ZDO zdo = (object)m_nview != null ? m_nview.StandInLastZdo : null;
        if (m_needsSaving && zdo != null && zdo.IsValid() && zdo.IsOwner()) Save(zdo);
        s_instances.Remove(this);
        if (m_mesh != null) Object.Destroy(m_mesh);
    }
}

// The liquid's surface part: which volume it belongs to and its height at a point.
public class LiquidSurface : MonoBehaviour
{
    public LiquidVolume m_liquid;

    private void Awake()
    {
        if (m_liquid == null) m_liquid = GetComponentInParent<LiquidVolume>();
    }

    public LiquidType GetLiquidType()
    {
        return m_liquid != null ? m_liquid.m_liquidType : LiquidType.Water;
    }

    public float GetSurface(Vector3 p)
    {
        return m_liquid != null ? m_liquid.GetSurface(p) : -10000f;
    }
}
