// Stand-in for the game's prefab assets: the few vanilla prefabs the mods clone or the host
// builds and spawns (TarLiquid, sign, wood_pole, walls, Fish1, portal_wood, Player), their
// materials and the game's emoji TMP fonts (NotoEmoji Regular and Light). Like assets they are
// made once and outlive worlds: they sit under an inactive DontDestroyOnLoad container, so none
// of their scripts runs; instances are Instantiate'd copies.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class StandInPrefabs
{
    private static GameObject s_container;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();

    public static Material TarMaterial { get; private set; }
    public static Material WoodMaterial { get; private set; }
    public static Material StoneMaterial { get; private set; }
    public static Material WaterMaterial { get; private set; }

    // All prefabs, built on first use (and again after the engine dropped them).
    public static List<GameObject> All()
    {
        if (s_container == null) Build();
        s_prefabs.RemoveAll(p => p == null);
        return new List<GameObject>(s_prefabs);
    }

    private static Material Mat(string name, string shader, Color color)
    {
        var m = new Material(Shader.Find(shader));
        m.name = name;
        m.color = color;
        return m;
    }

    private static void Build()
    {
        s_prefabs.Clear();
        s_container = new GameObject("_StandInPrefabs");
        s_container.SetActive(false);
        Object.DontDestroyOnLoad(s_container);

        TarMaterial = Mat("tar", "Custom/Tar", new Color(0.08f, 0.07f, 0.06f, 1f));
        WoodMaterial = Mat("woodwall", "Custom/Piece", new Color(0.55f, 0.4f, 0.25f, 1f));
        StoneMaterial = Mat("stonewall", "Custom/Piece", new Color(0.5f, 0.5f, 0.5f, 1f));
        WaterMaterial = Mat("water", "Custom/Water", new Color(0.2f, 0.4f, 0.5f, 0.8f));
        // Loaded with the game's assets, so Resources.FindObjectsOfTypeAll finds them.
        new TMP_FontAsset { name = "NotoEmoji-Regular SDF" };
        new TMP_FontAsset { name = "NotoEmoji-Light SDF" };

        s_prefabs.Add(TarLiquid());
        s_prefabs.Add(SignPrefab());
        s_prefabs.Add(Block("wood_pole", "$piece_woodpole", WoodMaterial, new Vector3(0.2f, 2f, 0.2f)));
        s_prefabs.Add(Block("wood_wall_half", "$piece_woodwallhalf", WoodMaterial, new Vector3(2f, 1f, 0.25f)));
        s_prefabs.Add(Block("woodwall", "$piece_woodwall", WoodMaterial, new Vector3(2f, 2f, 0.25f)));
        s_prefabs.Add(Block("stone_wall_1x1", "$piece_stonewall1x1", StoneMaterial, new Vector3(1f, 1f, 1f)));
        s_prefabs.Add(Block("stone_wall_2x1", "$piece_stonewall2x1", StoneMaterial, new Vector3(2f, 1f, 1f)));
        s_prefabs.Add(Portal());
        s_prefabs.Add(FishPrefab());
        s_prefabs.Add(PlayerPrefab());
    }

    private static GameObject Root(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_container.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.layer = parent.layer;
        return go;
    }

    // A box of the given size standing on the object's origin: mesh, material and collider.
    private static GameObject Box(GameObject parent, string name, Material mat, Vector3 size, Vector3 centre)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.transform.SetParent(parent.transform, false);
        box.transform.localPosition = centre;
        box.transform.localScale = size;
        box.layer = parent.layer;
        box.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return box;
    }

    private static GameObject TarLiquid()
    {
        GameObject go = Root("TarLiquid", "Default");
        go.AddComponent<ZNetView>();
        var lv = go.AddComponent<LiquidVolume>();
        lv.m_liquidType = LiquidType.Tar;
        lv.m_width = 32;
        lv.m_scale = 0.5f;
        lv.m_maxDepth = 10f;
        lv.m_viscocity = 2f;
        lv.m_initialVolume = 60f;
        lv.m_initialArea = 64;
        lv.m_randomEffectInterval = 3f;
        lv.m_castShadow = true;
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = TarMaterial;
        go.AddComponent<LiquidSurface>().m_liquid = lv;

        GameObject bubbles = Child(go, "bubbles");
        var ps = bubbles.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false;
        bubbles.AddComponent<ParticleSystemRenderer>().sharedMaterial = TarMaterial;

        GameObject sfx = Child(go, "sfx");
        sfx.AddComponent<AudioSource>();
        sfx.AddComponent<ZSFX>();
        return go;
    }

    private static GameObject SignPrefab()
    {
        GameObject go = Root("sign", "piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_sign";
        piece.m_description = "A board to write on.";
        go.AddComponent<Sign>();
        Box(go, "board", WoodMaterial, new Vector3(1f, 0.55f, 0.05f), Vector3.zero);
        GameObject text = Child(go, "Text");
        text.transform.localPosition = new Vector3(0f, 0f, -0.03f);
        var tmp = text.AddComponent<TextMeshPro>();
        // The prefab's text holds its font (no Awake runs under the container).
        tmp.font = TMP_Settings.defaultFontAsset;
        tmp.fontSize = 3f;
        tmp.fontSizeMin = 1f;
        tmp.fontSizeMax = 8f;
        tmp.enableAutoSizing = true;
        tmp.alignment = TextAlignmentOptions.Center;
        return go;
    }

    private static GameObject Block(string name, string pieceName, Material mat, Vector3 size)
    {
        GameObject go = Root(name, "piece");
        go.AddComponent<ZNetView>();
        // Only the piece's name is set here; the game's pole and wall pieces also list the wood or
        // stone they cost to build, and in this stub those fields keep the stub Piece's defaults.
        go.AddComponent<Piece>().m_name = pieceName;
        Box(go, "new", mat, size, new Vector3(0f, size.y * 0.5f, 0f));
        return go;
    }

    private static GameObject Portal()
    {
        GameObject go = Root("portal_wood", "piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_portal";
        go.AddComponent<TeleportWorld>();
        Box(go, "frame", WoodMaterial, new Vector3(2f, 3f, 0.3f), new Vector3(0f, 1.5f, 0f));
        return go;
    }

    private static GameObject FishPrefab()
    {
        GameObject go = Root("Fish1", "character");
        go.AddComponent<ZNetView>();
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.mass = 1f;
        var col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.08f;
        col.height = 0.4f;
        go.AddComponent<Fish>();
        return go;
    }

    private static GameObject PlayerPrefab()
    {
        GameObject go = Root("Player", "character");
        go.AddComponent<ZNetView>().m_persistent = false;
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = true;
        body.mass = 80f;
        // Unlike the game's Player prefab, which carries a capsule collider, this one has only a
        // Rigidbody, so physics rays pass through the player.
        Player p = go.AddComponent<Player>();
        p.m_name = "$player";
        return go;
    }
}
