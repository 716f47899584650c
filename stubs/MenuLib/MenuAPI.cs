// Stand-in for the optional MenuLib mod: the config-menu element factories whose shown text the plugin
// translates.
using System.Runtime.CompilerServices;
using TMPro;

namespace MenuLib
{
    /// <summary>
    /// These factories only wrap the given text in a new label object; unlike MenuLib's own, they
    /// build and place no menu element.
    /// </summary>
    public static class MenuAPI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOElement CreateREPOLabel(string text) => new REPOElement(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOElement CreateREPOButton(string text) => new REPOElement(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOElement CreateREPOToggle(string text) => new REPOElement(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOElement CreateREPOSlider(string text) => new REPOElement(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOElement CreateREPOInputField(string text) => new REPOElement(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOPopupPage CreateREPOPopupPage(string headerText) =>
            new REPOPopupPage { headerTMP = new TextMeshProUGUI { text = headerText } };
    }

    public class REPOElement
    {
        public TextMeshProUGUI labelTMP;

        public REPOElement(string text) { labelTMP = new TextMeshProUGUI { text = text }; }
    }

    public class REPOPopupPage
    {
        public TextMeshProUGUI headerTMP;
    }
}
