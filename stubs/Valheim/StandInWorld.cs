// Stand-in for starting and leaving a Valheim world (the game's loading of a world), for the host
// and tests; not game API. Start builds one world on this machine, which is server, owner and
// admin: ZNet, ZDOMan, ZRoutedRpc, ZoneSystem with the ground (flat at 40 m, sea level 30 m), the
// terrain collider, the sea, ZNetScene with the vanilla prefabs (its Awake runs, so mods' patches
// on it fire), the local player at (0, 40, 0) and the main camera at eye height looking north.
// Stop leaves it (every object's OnDestroy runs) and keeps what a world save holds (persistent
// ZDOs, global keys, dug ground); Reload leaves and comes back into that save.
using System.Collections.Generic;
using UnityEngine;

public static class StandInWorld
{
    public const string WorldName = "StandIn";

    private class Save
    {
        public World World;
        public List<ZDO> Zdos = new List<ZDO>();
        public Dictionary<string, string> Keys = new Dictionary<string, string>();
        public List<StandInGround.Bowl> Ground = new List<StandInGround.Bowl>();
    }

    private static Save s_last;
    private static GameObject s_ui;
    private static readonly System.Random s_random = new System.Random();

    public static bool Running { get; private set; }
    public static Camera MainCamera { get; private set; }
    public static WaterVolume Ocean { get; private set; }

    // A new world: empty, flat ground.
    public static void Start()
    {
        Stop();
        s_last = null;
        Begin(null);
    }

    // Leaves the world and loads it again from what leaving saved.
    public static void Reload()
    {
        Stop();
        Begin(s_last);
    }

    public static void Stop()
    {
        if (!Running) return;
        Running = false;
        Dictionary<string, string> keys = ZoneSystem.instance != null ? ZoneSystem.instance.SaveKeys() : new Dictionary<string, string>();
        // Every object's OnDestroy runs while the ZDOs still stand (pools save their liquid here).
        StandInEngine.UnloadScene();
        s_last = Capture();
        s_last.Keys = keys;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZNet.World = null;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        Player.m_localPlayer = null;
        MainCamera = null;
        Ocean = null;
    }

    private static Save Capture()
    {
        var save = new Save { World = ZNet.World, Ground = StandInGround.Save() };
        if (ZDOMan.instance != null)
            foreach (ZDO z in ZDOMan.instance.All())
                if (z.m_persistent) save.Zdos.Add(z.Clone());
        return save;
    }

    private static long NewId()
    {
        return (long)(s_random.NextDouble() * 9e15) + 1;
    }

    private static void Begin(Save save)
    {
        if (Localization.instance == null) Localization.instance = new Localization();
        EnsureUi();
        List<GameObject> prefabs = StandInPrefabs.All();

        ZNet.World = save != null && save.World != null ? save.World : new World { m_name = WorldName, m_uid = NewId() };
        ZDOMan.instance = new ZDOMan(NewId());
        ZRoutedRpc.instance = new ZRoutedRpc();
        new GameObject("_NetworkManager").AddComponent<ZNet>();

        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        StandInGround.Load(save != null ? save.Ground : null);
        if (save != null) ZoneSystem.instance.LoadKeys(save.Keys);

        var terrain = new GameObject("Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.AddComponent<StandInTerrain>();

        BuildOcean();

        var sceneGo = new GameObject("_NetScene");
        sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        sceneGo.SetActive(true);

        if (save != null)
        {
            foreach (ZDO z in save.Zdos)
            {
                ZDO copy = z.Clone();
                ZDOMan.instance.AddLoaded(copy);
                if (scene.CreateObject(copy) == null)
                    Debug.LogWarning("StandInWorld: no prefab for saved object " + copy + ", left in the world data");
            }
        }

        var camGo = new GameObject("Main Camera");
        camGo.tag = "MainCamera";
        MainCamera = camGo.AddComponent<Camera>();
        MainCamera.fieldOfView = 65f;

        GameObject playerPrefab = scene.GetPrefab("Player");
        var start = new Vector3(0f, StandInGround.Height(0f, 0f), 0f);
        GameObject playerGo = Object.Instantiate(playerPrefab, start, Quaternion.identity);
        Player player = playerGo.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.StandInSetCamera(MainCamera);
        player.Aim(0f, 0f);
        Running = true;
    }

    // The console and the message HUD, like the game's, live across worlds.
    private static void EnsureUi()
    {
        if (s_ui != null && Console.instance != null && MessageHud.instance != null) return;
        if (s_ui != null) Object.Destroy(s_ui);
        s_ui = new GameObject("_GameUI");
        Object.DontDestroyOnLoad(s_ui);
        s_ui.AddComponent<Console>();
        s_ui.AddComponent<MessageHud>();
    }

    // The sea: a volume whose surface renderer carries the ocean material.
    private static void BuildOcean()
    {
        var ocean = new GameObject("Ocean");
        ocean.layer = LayerMask.NameToLayer("WaterVolume");
        var surface = new GameObject("WaterSurface");
        surface.transform.SetParent(ocean.transform, false);
        surface.transform.localPosition = new Vector3(0f, 30f, 0f);
        surface.AddComponent<MeshFilter>();
        var rend = surface.AddComponent<MeshRenderer>();
        rend.sharedMaterial = StandInPrefabs.WaterMaterial;
        Ocean = ocean.AddComponent<WaterVolume>();
        Ocean.m_waterSurface = rend;
    }

    // ------------------------------------------------------------ the ground

    public static void Dig(float x, float z, float radius, float depth)
    {
        StandInGround.Dig(x, z, radius, depth);
    }

    public static float GroundHeight(float x, float z)
    {
        return StandInGround.Height(x, z);
    }

    // ------------------------------------------------------------ things in the world

    // A network object from a prefab of the scene, as the game spawns one (null if no such prefab).
    public static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        return prefab != null ? Object.Instantiate(prefab, position, rotation) : null;
    }

    public static Fish SpawnFish(Vector3 position)
    {
        GameObject go = Spawn("Fish1", position, Quaternion.identity);
        return go != null ? go.GetComponent<Fish>() : null;
    }

    // A second player's machine on the server (see ZNet.StandInAddPeer); admin puts its host
    // name on the admin list.
    public static ZNetPeer AddRemotePeer(string hostName, Vector3 refPos, bool admin)
    {
        if (ZNet.instance == null) return null;
        ZNetPeer peer = ZNet.instance.StandInAddPeer(hostName, refPos);
        if (admin) ZNet.instance.StandInAdminList.Add(hostName);
        return peer;
    }

    // One console line, as typed into the game's console.
    public static bool RunConsole(string line)
    {
        EnsureUi();
        return Console.instance.TryRunCommand(line);
    }
}
