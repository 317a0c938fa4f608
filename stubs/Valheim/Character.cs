// Stand-in for Valheim's Character and Humanoid (a body that walks, jumps and swims by its
// Rigidbody), the Hoverable and Interactable interfaces and ItemDrop. Each fixed step the owner
// measures the ground and the liquid at the feet and runs UpdateMotion: on the ground it moves at
// walking speed and a jump sets an upward speed (a weak one in liquid); in the air it keeps its
// speed; in liquid deeper than m_swimDepth it swims at that depth under the surface.
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    // m/s per second towards the wanted speed, on the ground or swimming
    public float m_acceleration = 30f;
    // upward speed of a jump from the ground (about 1.3 m high)
    public float m_jumpForce = 5f;
    // a jump with liquid over the feet gets this share of it
    public float m_liquidJumpFactor = 0.4f;
    public float m_swimDepth = 1.4f;
    public float m_health = 100f;

    protected Rigidbody m_body;
    protected ZNetView m_nview;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_jumpInput;
    protected bool m_onGround;
    protected float m_liquidDepth;
    protected float m_liquidSurface = -10000f;
    protected LiquidType m_liquidHere = LiquidType.Water;

    private static int s_groundMask = -1;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        OnCharacterAwake();
    }

    protected virtual void OnCharacterAwake() { }

    private void OnDestroy()
    {
        OnCharacterDestroy();
    }

    protected virtual void OnCharacterDestroy() { }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float dt)
    {
        UpdateLiquid();
        UpdateGround();
        UpdateMotion(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        Vector3 v = m_body.linearVelocity;
        bool swimming = m_liquidDepth > m_swimDepth;
        m_body.useGravity = !swimming;

        float speed = swimming ? m_swimSpeed : (m_run ? m_runSpeed : m_walkSpeed);
        if (!swimming && m_liquidDepth > 0.3f) speed *= m_liquidHere == LiquidType.Tar ? 0.3f : 0.6f;
        Vector3 want = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (want.sqrMagnitude > 1f) want.Normalize();
        want *= speed;
        // In the air the body keeps its horizontal speed.
        if (m_onGround || swimming)
        {
            Vector3 h = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), want, m_acceleration * dt);
            v.x = h.x;
            v.z = h.z;
        }
        if (swimming)
        {
            float wantY = Mathf.Clamp((m_liquidSurface - m_swimDepth - transform.position.y) * 2f, -2f, 2f);
            v.y = Mathf.MoveTowards(v.y, wantY, 10f * dt);
        }
        m_body.linearVelocity = v;
        if (m_jumpInput)
        {
            m_jumpInput = false;
            Jump();
        }
    }

    // A jump from the ground or while swimming: an upward speed, weaker with liquid over the feet.
    public void Jump()
    {
        if (m_body == null || IsDead()) return;
        bool swimming = m_liquidDepth > m_swimDepth;
        if (!m_onGround && !swimming) return;
        float force = m_liquidDepth > 0.1f ? m_jumpForce * m_liquidJumpFactor : m_jumpForce;
        Vector3 v = m_body.linearVelocity;
        if (v.y < force) v.y = force;
        m_body.linearVelocity = v;
        m_onGround = false;
    }

    private void UpdateGround()
    {
        if (s_groundMask == -1)
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3 p = transform.position;
        float vy = m_body != null ? m_body.linearVelocity.y : 0f;
        m_onGround = vy <= 0.5f && Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.6f, s_groundMask, QueryTriggerInteraction.Ignore)
            && hit.collider != null && hit.collider.transform.root != transform.root;
    }

    // The liquid over the feet: a liquid volume's or the sea's, whichever is deeper.
    private void UpdateLiquid()
    {
        Vector3 p = transform.position;
        m_liquidDepth = 0f;
        m_liquidSurface = -10000f;
        if (LiquidVolume.FindLiquid(p, out LiquidVolume lv, out float surface, out _) && surface > p.y)
        {
            m_liquidDepth = surface - p.y;
            m_liquidSurface = surface;
            m_liquidHere = lv.m_liquidType;
        }
        WaterVolume sea = WaterVolume.FindAt(p);
        if (sea != null)
        {
            float s = sea.GetWaterSurface(p);
            if (s - p.y > m_liquidDepth)
            {
                m_liquidDepth = s - p.y;
                m_liquidSurface = s;
                m_liquidHere = LiquidType.Water;
            }
        }
    }

    public bool InLiquid()
    {
        UpdateLiquid();
        return m_liquidDepth > 0f;
    }

    public bool IsDead() { return m_health <= 0f; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public virtual string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public virtual string GetHoverText()
    {
        return GetHoverName();
    }
}

public class Humanoid : Character
{
}
