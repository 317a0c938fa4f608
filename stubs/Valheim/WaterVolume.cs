// Stand-in for Valheim's WaterVolume: the sea. Its surface renderer (m_waterSurface) carries the
// ocean material ("water", shader Custom/Water), Instances lists the live volumes, s_waterTime is
// the shared wave clock the water shader is fed, advanced once per frame by game time. The sea is
// flat at ZoneSystem.m_waterLevel and is only where the ground lies below that level.
using System.Collections.Generic;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;

    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
    private static float s_waterTime;
    private static int s_lastFrame = -1;

    public static List<WaterVolume> Instances
    {
        get
        {
            s_instances.RemoveAll(w => w == null);
            return s_instances;
        }
    }

    private void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
        if (s_instances.Count == 0) s_waterTime = 0f;
    }

    private void Update()
    {
        if (Time.frameCount == s_lastFrame) return;
        s_lastFrame = Time.frameCount;
        s_waterTime += Time.deltaTime;
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    // Sea covers a point whose ground is below the sea level.
    public bool Covers(Vector3 point)
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point) < ZoneSystem.instance.m_waterLevel;
    }

    // Stand-in helper: the sea volume a point is in (at or under the surface, over sea ground).
    public static WaterVolume FindAt(Vector3 point)
    {
        foreach (WaterVolume w in Instances)
        {
            if (w.enabled && w.gameObject.activeInHierarchy && w.Covers(point) && point.y <= w.GetWaterSurface(point) + 0.5f) return w;
        }
        return null;
    }
}
