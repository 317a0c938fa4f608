// Stand-ins for Valheim's Piece (a buildable thing and its placement rules), Sign (a board whose
// text lives in its ZDO), TeleportWorld (a portal, its tag in its ZDO) and ZSFX (a sound effect
// on an object, played when it wakes).
using System.Collections.Generic;
using TMPro;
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

public class Sign : MonoBehaviour, Hoverable, Interactable
{
    public TMP_Text m_textWidget;
    public string m_name = "$piece_sign";

    private ZNetView m_nview;
    private uint m_lastRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_textWidget == null) m_textWidget = GetComponentInChildren<TMP_Text>(true);
        UpdateText();
        if (m_nview != null && m_nview.IsValid()) InvokeRepeating("UpdateText", 2f, 2f);
    }

    private void UpdateText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_textWidget == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        m_textWidget.text = GetText();
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";
    }

    public string GetHoverText()
    {
        string t = "\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_sign_input";
        return Localization.instance != null ? Localization.instance.Localize(t) : t;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // The game opens a text box here; the stand-in has none.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_portal";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    }

    public void SetText(string tag)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag ?? "");
    }

    public string GetHoverText()
    {
        string t = "$piece_portal \"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_tag";
        return Localization.instance != null ? Localization.instance.Localize(t) : t;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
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
