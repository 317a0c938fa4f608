// Stand-in for Valheim's Fish and FishingFloat. A fish swims in water by its Rigidbody, without
// gravity: each fixed step (FixedUpdate -> CustomFixedUpdate) the owner reads its water level
// (GetWaterLevel: the surface of the sea volume it is in), picks a waypoint around its spawn point
// when it has none or its swim time ran out (RandomizeWaypoint), and steers towards it
// (SwimDirection); it flees from a player close by, and only then asks SwimDirection to turn back
// from land ahead. Out of water it falls and flops.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_all = new List<FishingFloat>();

    public static List<FishingFloat> GetAllInstances()
    {
        s_all.RemoveAll(f => f == null);
        return s_all;
    }

    private void Awake() { s_all.Add(this); }
    private void OnDestroy() { s_all.Remove(this); }
}

public class Fish : MonoBehaviour
{
    public string m_name = "$fish";
    public float m_swimRange = 10f;
    public float m_minDepth = 0.5f;
    public float m_maxDepth = 3f;
    public float m_speed = 1.5f;
    public float m_acceleration = 3f;
    public float m_avoidRange = 1f;
    public float m_height = 0.2f;
    public float m_wpDurationMin = 3f;
    public float m_wpDurationMax = 8f;
    public float m_blockChangeDurationMin = 0.5f;
    public float m_blockChangeDurationMax = 2f;

    private Rigidbody m_body;
    private ZNetView m_nview;
    private bool m_haveWaypoint;
    private Vector3 m_waypoint;
    private FishingFloat m_waypointFF;
    private Vector3 m_spawnPoint;
    private float m_swimTimer;
    private float m_blockChange;
    private float m_inWater = -10000f;
    private WaterVolume m_waterVolume;
    private WaterVolume m_seenWaterVolume;
    private int m_isColliding;
    private bool m_isJumping;

    // horizontal distance (m) from the player within which the fish flees
    private const float FleeRange = 2.5f;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position);
            if (m_nview.IsOwner()) zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
        }
        if (m_body != null) m_body.useGravity = false;
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsOwner() || m_body == null) return;
        Vector3 p = transform.position;
        // Like a trigger: the sea volume is taken when the fish enters it and dropped when it leaves.
        WaterVolume wv = WaterVolume.FindAt(p);
        if (wv != m_seenWaterVolume)
        {
            m_seenWaterVolume = wv;
            m_waterVolume = wv;
        }
        m_inWater = GetWaterLevel(p);
        if (IsOutOfWater())
        {
            m_body.useGravity = true;
            m_haveWaypoint = false;
            return;
        }
        m_body.useGravity = false;

        float now = Time.time;
        m_swimTimer -= fixedDeltaTime;
        if ((!m_haveWaypoint || m_swimTimer <= 0f) && now >= m_blockChange) RandomizeWaypoint(true, now);
        // A player close by scares the fish away; only that flight looks out for land ahead.
        Player scare = Player.m_localPlayer;
        Vector3 away = scare != null ? p - scare.transform.position : Vector3.zero;
        away.y = 0f;
        if (scare != null && away.magnitude < FleeRange && away.sqrMagnitude > 1e-6f)
        {
            SwimDirection(away.normalized, true);
        }
        else if (m_haveWaypoint)
        {
            Vector3 target = m_waypointFF != null ? m_waypointFF.transform.position : m_waypoint;
            Vector3 to = target - p;
            if (to.magnitude < 0.3f) m_haveWaypoint = false;
            else SwimDirection(to.normalized, false);
        }
        else
        {
            m_body.linearVelocity = Vector3.MoveTowards(m_body.linearVelocity, Vector3.zero, m_acceleration * fixedDeltaTime);
        }
        // Never out over the surface while swimming.
        Vector3 v = m_body.linearVelocity;
        if (p.y + v.y * fixedDeltaTime > m_inWater - m_height * 0.5f && v.y > 0f)
        {
            v.y = 0f;
            m_body.linearVelocity = v;
        }
    }

    // A new swim target around the spawn point, deep enough, or a fishing float in reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RandomizeWaypoint(bool canHook, float timeNow)
    {
        if (canHook)
        {
            foreach (FishingFloat ff in FishingFloat.GetAllInstances())
            {
                if (Vector3.Distance(ff.transform.position, m_spawnPoint) > m_swimRange) continue;
                if (GetWaterLevel(ff.transform.position) < -9999f) continue;
                SetWaypoint(ff.transform.position, ff, timeNow);
                return true;
            }
        }
        for (int i = 0; i < 10; i++)
        {
            Vector2 o = Random.insideUnitCircle * m_swimRange;
            var at = new Vector3(m_spawnPoint.x + o.x, m_inWater, m_spawnPoint.z + o.y);
            float level = GetWaterLevel(at);
            if (level < -9999f || ZoneSystem.instance == null) continue;
            ZoneSystem.instance.GetSolidHeight(new Vector3(at.x, level, at.z), out float ground, 1);
            float depth = level - ground;
            if (depth < m_minDepth) continue;
            float down = Random.Range(m_minDepth, Mathf.Max(m_minDepth, Mathf.Min(m_maxDepth, depth - m_height)));
            SetWaypoint(new Vector3(at.x, level - down, at.z), null, timeNow);
            return true;
        }
        m_haveWaypoint = false;
        return false;
    }

    private void SetWaypoint(Vector3 at, FishingFloat ff, float timeNow)
    {
        m_waypoint = at;
        m_waypointFF = ff;
        m_haveWaypoint = true;
        m_swimTimer = Random.Range(m_wpDurationMin, m_wpDurationMax);
        m_blockChange = timeNow + Random.Range(m_blockChangeDurationMin, m_blockChangeDurationMax);
    }

    // Steers towards a direction; with avoidLand, land (no water deep enough) ahead turns it back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SwimDirection(Vector3 targetDir, bool avoidLand)
    {
        Vector3 dir = targetDir;
        if (avoidLand)
        {
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                Vector3 ahead = transform.position + flat.normalized * m_avoidRange;
                float level = GetWaterLevel(ahead);
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(ahead) : level;
                if (level < ground + m_height)
                {
                    dir = new Vector3(-dir.x, dir.y, -dir.z);
                    m_haveWaypoint = false;
                }
            }
        }
        Vector3 want = dir * m_speed;
        m_body.linearVelocity = Vector3.MoveTowards(m_body.linearVelocity, want, m_acceleration * Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetWaterLevel(Vector3 point)
    {
        return m_waterVolume != null ? m_waterVolume.GetWaterSurface(point) : -10000f;
    }

    public bool IsOutOfWater()
    {
        return transform.position.y - m_height * 0.5f > m_inWater;
    }

    // Stand-in only: what the host shows of a fish.
    public string Describe()
    {
        return name + " at " + transform.position.ToString("0.00") + " water " + m_inWater.ToString("0.00")
            + (m_haveWaypoint ? " waypoint " + m_waypoint.ToString("0.0") : " no waypoint")
            + (IsOutOfWater() ? " OUT OF WATER" : "");
    }
}
