// Stand-in for Valheim's MessageHud: the messages shown to the player (top left, centre). Each
// one is localized and raised through MessageHud.Shown, which the host listens to (with no
// listener the message goes to standard output).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public static event Action<MessageType, string> Shown;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        Action<MessageType, string> sink = Shown;
        if (sink != null) sink(type, text);
        else System.Console.WriteLine("[" + type + "] " + text);
    }
}
