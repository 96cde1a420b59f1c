// Stand-in for Unity's UI components: a Start button, a text label and a checkbox.
using UnityEngine.Events;

namespace UnityEngine.UI;

public class Button : MonoBehaviour
{
}

public class Text : MonoBehaviour
{
    public string text { get; set; } = "";
}

public class Toggle : MonoBehaviour
{
    public sealed class ToggleEvent : UnityEvent<bool>
    {
    }

    private bool value;
    public ToggleEvent onValueChanged = new();

    /// <summary>
    /// Setting a new value fires onValueChanged, as a click does.
    /// </summary>
    public bool isOn
    {
        get => value;
        set { if (this.value == value) return; this.value = value; onValueChanged.Invoke(value); }
    }

    public void SetIsOnWithoutNotify(bool value) => this.value = value;
}
