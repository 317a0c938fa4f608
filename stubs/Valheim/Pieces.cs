// Stand-ins for Valheim's Piece (a buildable thing and its placement rules), Sign (the game's
// sign behaviour, which the pool sign replaces), TeleportWorld (a portal, its tag in its ZDO) and
// ZSFX (a sound effect on an object, played when it wakes).
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_groundOnly;
    public bool m_notOnFloor;
    public bool m_onlyInTeleportArea;
    public bool m_noInWater;
    public bool m_canRotate = true;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

// Only its type is needed: the pool sign's clone of the game's sign drops this behaviour for its
// own.
public class Sign : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // What tagging the portal in the game does: the tag is kept in its ZDO.
    public void SetText(string tag)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag ?? "");
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_volume = 1f;

    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake) Play();
    }

    public void Play()
    {
        if (m_audioSource == null || m_audioClips == null || m_audioClips.Length == 0 || !enabled) return;
        m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.volume = m_volume;
        m_audioSource.Play();
    }
}
