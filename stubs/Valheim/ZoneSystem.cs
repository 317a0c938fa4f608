// Stand-in for Valheim's ZoneSystem: the world's ground height (from the stand-in terrain: flat at
// 40 m, lowered where StandInWorld.Dig dug), the solid height (the top of a piece or the ground,
// found by a ray as the game does), the sea level m_waterLevel and the world's global keys
// ("name value" strings kept by name).
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    private static int s_solidMask = -1;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p)
    {
        return StandInGround.Height(p.x, p.z);
    }

    // The highest solid surface under p + margin: a piece, a static object or the ground.
    public bool GetSolidHeight(Vector3 p, out float height, int solidHeightMargin = 1000)
    {
        if (s_solidMask == -1)
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        float top = p.y + solidHeightMargin;
        if (Physics.Raycast(new Vector3(p.x, top, p.z), Vector3.down, out RaycastHit hit, solidHeightMargin + 2000f, s_solidMask, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        height = GetGroundHeight(p);
        return false;
    }

    // "name value": the key is the name (lower case), the rest its value.
    private static void Split(string key, out string name, out string value)
    {
        key = (key ?? "").Trim();
        int i = key.IndexOf(' ');
        name = (i < 0 ? key : key.Substring(0, i)).ToLowerInvariant();
        value = i < 0 ? "" : key.Substring(i + 1).Trim();
    }

    public void SetGlobalKey(string key)
    {
        Split(key, out string name, out string value);
        if (name.Length == 0) return;
        m_globalKeys[name] = value;
    }

    public void RemoveGlobalKey(string key)
    {
        Split(key, out string name, out _);
        m_globalKeys.Remove(name);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        Split(name, out string n, out _);
        return m_globalKeys.TryGetValue(n, out value);
    }

    internal Dictionary<string, string> SaveKeys() { return new Dictionary<string, string>(m_globalKeys); }

    internal void LoadKeys(Dictionary<string, string> keys)
    {
        m_globalKeys.Clear();
        if (keys != null) foreach (var kv in keys) m_globalKeys[kv.Key] = kv.Value;
    }
}
