// Stand-in for Unity's UnityEngine.UI (uGUI) namespace: only Graphic, the base of TextMesh
// Pro's text components, so `using UnityEngine.UI;` compiles. It holds the colour a graphic is
// tinted with; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        Color _color = new Color(1f, 1f, 1f, 1f);

        public virtual Color color
        {
            get => _color;
            set => _color = value;
        }
    }
}
