// Stand-in for the MenuLib mod: lobby-menu builders, buttons, labels, toggles and popup pages as
// plain components that can be clicked.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        internal static readonly List<Action<Transform>> LobbyBuilders = new();

        public static void AddElementToLobbyMenu(Action<Transform> builder) => LobbyBuilders.Add(builder);

        /// <summary>Runs each lobby builder; the lobby page calls this every time it starts.</summary>
        public static void BuildLobbyMenu(Transform lobbyPage)
        {
            foreach (var builder in LobbyBuilders.ToArray()) builder(lobbyPage);
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var button = Create<REPOButton>("REPOButton", parent, localPosition);
            button.labelTMP = Label(button.transform, text);
            button.onClick = onClick;
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var label = Create<REPOLabel>("REPOLabel", parent, localPosition);
            label.labelTMP = Label(label.transform, text);
            return label;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide,
            bool pageDimmerVisibility = false, bool shouldCachePage = false, float spacing = 0f)
        {
            var page = Create<REPOPopupPage>("REPOPopupPage " + headerText, null, default);
            page.headerTMP = Label(page.transform, headerText);
            page.scrollView = new GameObject("Scroll View", typeof(RectTransform)).transform;
            page.scrollView.SetParent(page.transform);
            page.gameObject.SetActive(false);
            return page;
        }

        static T Create<T>(string name, Transform parent, Vector2 position) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).anchoredPosition = position;
            return go.AddComponent<T>();
        }

        static TextMeshProUGUI Label(Transform parent, string text)
        {
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            label.text = text;
            return label;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class REPOButton : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        public Action onClick;
        public Vector2? overrideButtonSize;

        /// <summary>A player's click on the button.</summary>
        public void Click() => onClick?.Invoke();
    }

    public class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOToggle : REPOElement
    {
        public bool state;
        public Action<bool> onToggle;

        public void SetState(bool state, bool invokeCallback)
        {
            this.state = state;
            if (invokeCallback) onToggle?.Invoke(state);
        }
    }

    public class REPOPopupPage : REPOElement
    {
        public enum PresetSide { Left, Right }
        public TextMeshProUGUI headerTMP;
        public Transform scrollView;

        public void AddElementToScrollView(Func<Transform, RectTransform> builder) => builder(scrollView);

        public void OpenPage(bool openOnTop) => gameObject.SetActive(true);
    }
}
