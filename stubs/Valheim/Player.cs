// Stand-in for Valheim's Player: the local player. Each frame Update hands the held input to
// SetControls (one jump press per StandInPressJump), finds what the crosshair hovers, and while a
// build piece is selected runs UpdatePlacementGhost (a ghost copy of the piece at the crosshair,
// its m_placementStatus from the piece's rules) and places it when asked (TryPlacePiece).
// LateUpdate keeps the camera at eye height, looking where the player aims. Stand-in only:
// StandAt, Aim/AimAt, StandInPressJump, SetSelectedPiece, PlaceSelectedPiece,
// HoverText and Use stand for a player's keys and mouse.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid = 0,
        Invalid = 1,
        NoRayHits = 2,
        NotOnGround = 3,
        OnFloor = 4,
        InWater = 5,
        NoTeleportArea = 6
    }

    public static Player m_localPlayer;

    public float m_maxPlaceDistance = 10f;
    public float m_maxInteractDistance = 5f;
    public float m_eyeHeight = 1.6f;

    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_placementGhostValid;
    private Piece m_buildPiece;
    private Piece m_ghostFor;
    private int m_placeRotation;
    private bool m_placePressed;
    private GameObject m_hovering;
    private GameObject m_lastPlaced;
    private Camera m_camera;

    // Input held by the stand-in "keyboard": movement (x right, z forward), run, one jump press.
    private Vector3 m_inputMove;
    private bool m_inputRun;
    private bool m_inputJump;
    private bool m_inputAttack;
    private float m_lookYaw;
    private float m_lookPitch;

    private static int s_placeMask = -1;
    private static int s_hoverMask = -1;

    protected override void OnCharacterAwake()
    {
        if (m_localPlayer == null && m_nview != null && m_nview.IsOwner()) m_localPlayer = this;
        m_lookYaw = transform.eulerAngles.y;
    }

    protected override void OnCharacterDestroy()
    {
        DestroyGhost();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        SetControls(m_inputMove, m_inputAttack, m_inputJump, false, m_inputRun);
        m_inputJump = false;
        m_inputAttack = false;
        m_hovering = FindHover();
        if (m_buildPiece != null)
        {
            UpdatePlacementGhost(false);
            if (m_placePressed)
            {
                m_placePressed = false;
                TryPlacePiece(m_buildPiece);
            }
        }
        else
        {
            m_placePressed = false;
            DestroyGhost();
        }
    }

    private void LateUpdate()
    {
        if (this != m_localPlayer) return;
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        Camera cam = m_camera != null ? m_camera : Camera.main;
        if (cam == null) return;
        cam.transform.position = EyePosition();
        cam.transform.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
    }

    // The player's controls for this frame; movedir is in the player's own axes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool jump, bool crouch, bool run)
    {
        m_moveDir = Quaternion.Euler(0f, m_lookYaw, 0f) * movedir;
        m_run = run;
        if (jump) m_jumpInput = true;
        if (attack && m_buildPiece != null) m_placePressed = true;
    }

    public long GetPlayerID() { return ZDOMan.GetSessionID(); }

    public Vector3 EyePosition()
    {
        return transform.position + Vector3.up * m_eyeHeight;
    }

    // ------------------------------------------------------------ building

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            DestroyGhost();
            return;
        }
        if (m_placementGhost == null || m_ghostFor != m_buildPiece) SetupGhost();
        if (s_placeMask == -1)
            s_placeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        Camera cam = Camera.main;
        RaycastHit hit = default(RaycastHit);
        bool ok = cam != null
            && Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out hit, 50f, s_placeMask, QueryTriggerInteraction.Ignore)
            && Vector3.Distance(EyePosition(), hit.point) <= m_maxPlaceDistance;
        if (!ok)
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            SetPlacementGhostValid(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = hit.point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_buildPiece.m_canRotate ? m_placeRotation * 22.5f : 0f, 0f);

        bool onTerrain = hit.collider != null && hit.collider.gameObject.layer == LayerMask.NameToLayer("terrain");
        PlacementStatus status = PlacementStatus.Valid;
        if (m_buildPiece.m_groundOnly && !onTerrain) status = PlacementStatus.NotOnGround;
        else if (m_buildPiece.m_notOnFloor && !onTerrain && hit.normal.y > 0.8f && hit.collider.GetComponentInParent<Piece>() != null) status = PlacementStatus.OnFloor;
        else if (m_buildPiece.m_noInWater && InWaterAt(hit.point)) status = PlacementStatus.InWater;
        else if (m_buildPiece.m_onlyInTeleportArea) status = PlacementStatus.NoTeleportArea;  // there are no such areas here
        m_placementStatus = status;
        SetPlacementGhostValid(status == PlacementStatus.Valid);
    }

    private static bool InWaterAt(Vector3 p)
    {
        Vector3 probe = p + Vector3.up * 0.05f;
        WaterVolume sea = WaterVolume.FindAt(probe);
        if (sea != null && probe.y < sea.GetWaterSurface(probe)) return true;
        return LiquidVolume.FindLiquid(probe, out _, out float surface, out _) && surface > probe.y;
    }

    // The ghost's colour says whether it can be placed; here the flag is what is kept.
    private void SetPlacementGhostValid(bool valid)
    {
        m_placementGhostValid = valid;
    }

    // A copy of the piece without a ZDO, its colliders off, on the ghost layer.
    private void SetupGhost()
    {
        DestroyGhost();
        ZNetView.s_noZdo = true;
        try
        {
            m_placementGhost = Object.Instantiate(m_buildPiece.gameObject);
        }
        finally
        {
            ZNetView.s_noZdo = false;
        }
        m_placementGhost.name = m_buildPiece.gameObject.name;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghostLayer;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        m_ghostFor = m_buildPiece;
    }

    private void DestroyGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_ghostFor = null;
    }

    // Builds the piece where its ghost stands, if the ghost is valid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        GameObject go = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        m_lastPlaced = go;
        return true;
    }

    // --- stand-in only: the build hammer

    // Selects the build piece by prefab name (null or "" puts the hammer away); false if the scene
    // has no such prefab with a Piece.
    public bool SetSelectedPiece(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            m_buildPiece = null;
            DestroyGhost();
            return true;
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) return false;
        m_buildPiece = piece;
        return true;
    }

    // Places the selected piece at the crosshair now (ghost update, then the game's placement).
    public bool PlaceSelectedPiece()
    {
        if (m_buildPiece == null) return false;
        UpdatePlacementGhost(false);
        return TryPlacePiece(m_buildPiece);
    }

    public PlacementStatus CurrentPlacementStatus { get { return m_placementStatus; } }
    public GameObject LastPlaced { get { return m_lastPlaced; } }

    // ------------------------------------------------------------ hover and use

    private GameObject FindHover()
    {
        if (s_hoverMask == -1) s_hoverMask = ~LayerMask.GetMask("ghost", "character_trigger", "UI");
        Camera cam = Camera.main;
        if (cam == null) return null;
        if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit hit, 50f, s_hoverMask, QueryTriggerInteraction.Ignore)) return null;
        if (hit.collider == null || Vector3.Distance(EyePosition(), hit.point) > m_maxInteractDistance) return null;
        GameObject go = hit.collider.gameObject;
        return InParents<Hoverable>(go) != null || InParents<Interactable>(go) != null ? go : null;
    }

    // The first component of type T (an interface too) on go or above it.
    private static T InParents<T>(GameObject go) where T : class
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                if (mb is T found) return found;
        }
        return null;
    }

    public GameObject GetHoverObject()
    {
        m_hovering = FindHover();
        return m_hovering;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable it = InParents<Interactable>(go);
        return it != null && it.Interact(this, hold, alt);
    }

    // Stand-in only: the hover text of what the crosshair is on, "" if nothing.
    public string HoverText()
    {
        Hoverable h = InParents<Hoverable>(GetHoverObject());
        return h != null ? h.GetHoverText() : "";
    }

    // Stand-in only: E on what the crosshair is on.
    public bool Use(bool hold = false, bool alt = false)
    {
        GameObject go = GetHoverObject();
        return go != null && Interact(go, hold, alt);
    }

    // ------------------------------------------------------------ stand-in only: where and how

    public void StandAt(Vector3 position)
    {
        transform.position = position;
        if (m_body != null)
        {
            m_body.position = position;
            m_body.linearVelocity = Vector3.zero;
        }
        LateUpdate();
    }

    // yaw: degrees from north (+z) towards east (+x); pitch: degrees down.
    public void Aim(float yaw, float pitch)
    {
        m_lookYaw = yaw;
        m_lookPitch = Mathf.Clamp(pitch, -89f, 89f);
        LateUpdate();
    }

    public void AimAt(Vector3 point)
    {
        Vector3 d = point - EyePosition();
        if (d.sqrMagnitude < 1e-6f) return;
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Asin(Mathf.Clamp(d.y / d.magnitude, -1f, 1f)) * Mathf.Rad2Deg;
        Aim(yaw, pitch);
    }

    public void StandInPressJump() { m_inputJump = true; }
    public void StandInSetCamera(Camera cam) { m_camera = cam; }
}
