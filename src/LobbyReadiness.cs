/*
 * Tracks a lobby ready flag for each player through a Photon custom property whose value is the
 * room name, and shows it on the lobby's player rows. LobbyReadiness reads the flag for any
 * player, and TrySetReady only writes it for the local player. ResetOnSceneChange clears the local
 * flag after a scene change if it was last set to ready; its two-Scene signature matches
 * SceneManager.activeSceneChanged. A Harmony postfix on MenuPlayerListed.Start attaches a
 * LobbyReadyRow to each row in the lobby's player list. Each LobbyReadyRow polls IsReady every
 * LateUpdate, redraws when the answer changes, and on the local row turns a click on the badge
 * into a TrySetReady call.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QuaneLia;

/// <summary>The local player's lobby ready flag, kept in the Photon player properties and cleared when another
/// scene loads.</summary>
internal static class LobbyReadiness
{
    private const string ReadyProperty = "dorrolin.quanelia.ready";
    /// <summary>
    /// True after the flag is successfully set to ready; cleared by a successful unready request or
    /// by a successful reset.
    /// </summary>
    private static bool _needsReset;

    internal static bool IsReady(Photon.Realtime.Player player)
    {
        var room = PhotonNetwork.CurrentRoom;
        // A player is ready only while active and only if the stored value equals the current
        // room's name. For example, a value "RoomA" read while in room "RoomB" counts as not
        // ready.
        return room is not null && !player.IsInactive &&
            player.CustomProperties.TryGetValue(ReadyProperty, out var value) &&
            value is string readyRoom && readyRoom == room.Name;
    }

    internal static bool TrySetReady(Photon.Realtime.Player player, bool ready)
    {
        var room = PhotonNetwork.CurrentRoom;
        // Requests are refused for a closed room, for any player other than the local one, or
        // while a lobby recreation is busy.
        if (room is null || !room.IsOpen || player != PhotonNetwork.LocalPlayer || LobbyRecreation.Busy)
            return false;

        // Tag the value with the current room's name so a flag left over from another room does not count.
        // A null value removes the property.
        if (!player.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [ReadyProperty] = ready ? room.Name : null }))
            return false;
        _needsReset = ready;
        return true;
    }

    internal static void ResetOnSceneChange(Scene previous, Scene current)
    {
        if (!_needsReset)
            return;
        // If there is no local player, or the request fails, the ?. chain gives a non-true result
        // and the flag stays set, so the next scene change tries again.
        if (PhotonNetwork.LocalPlayer?.SetCustomProperties(
                new ExitGames.Client.Photon.Hashtable { [ReadyProperty] = null }) == true)
            _needsReset = false;
    }

    [HarmonyPatch(typeof(MenuPlayerListed), nameof(MenuPlayerListed.Start))]
    private static class AddReadinessToLobbyRow
    {
        private static void Postfix(MenuPlayerListed __instance, Photon.Realtime.Player ___playerPhoton)
        {
            var lobby = MenuPageLobby.instance;
            // Rows outside the lobby's player list, rows without a Photon player, and heads
            // without a RectTransform get no readiness display.
            if (___playerPhoton is null || !PhotonNetwork.InRoom || !lobby ||
                __instance.transform.parent != lobby.playerListTransform ||
                __instance.playerHead.transform is not RectTransform avatar)
                return;

            // Panel may be missing; Initialize then skips the row highlight and only builds the
            // badge.
            var panel = __instance.transform.Find("Panel") as RectTransform;
            __instance.gameObject.AddComponent<LobbyReadyRow>().Initialize(__instance, ___playerPhoton, avatar, panel);
        }
    }
}

/// <summary>Highlights a ready player's row and draws a badge with a checkmark on the avatar's corner. The local
/// player's badge is always shown and toggles readiness when clicked.</summary>
internal sealed class LobbyReadyRow : MonoBehaviour
{
    private static readonly Color ReadyGreen = new(.48f, .93f, .6f);
    private static readonly Color IdleBorder = new(.68f, .71f, .68f, .76f);
    private static readonly Color BadgeFill = new(.035f, .1f, .06f, .94f);

    private MenuPlayerListed? _row;
    private Photon.Realtime.Player _player = null!;
    private Image? _highlight;
    private Image _badge = null!;
    private RectTransform _checkmark = null!;
    private MenuElementHover? _hover;
    /// <summary>
    /// Null until the first ShowReady call, so the initial call never restores brightName.
    /// </summary>
    private bool? _displayedReady;
    /// <summary>
    /// The row's brightName value from before it was shown as ready, restored when it stops being
    /// ready.
    /// </summary>
    private bool _previousBrightName;
    private bool _requestedReady;
    /// <summary>
    /// Until this unscaled time, clicks are ignored while a request is waiting for the property to
    /// change.
    /// </summary>
    private float _requestDeadline;

    internal void Initialize(MenuPlayerListed row, Photon.Realtime.Player player,
        RectTransform avatar, RectTransform? panel)
    {
        _row = row;
        _player = player;

        if (panel)
        {
            _highlight = AddImage("QuaneLia - Ready highlight", panel, new Color(.08f, .34f, .18f, .72f));
            Stretch(_highlight.rectTransform);
            var edge = AddImage("Edge", _highlight.transform, ReadyGreen);
            Stretch(edge.rectTransform);
            // The edge is anchored to the highlight's left side and ends 1.4 units to the right of
            // it, which draws a thin green strip down the left edge.
            edge.rectTransform.anchorMax = Vector2.up;
            edge.rectTransform.offsetMax = new(1.4f, 0f);
        }

        var overlay = AddRect("QuaneLia - Ready avatar", avatar);
        overlay.pivot = Vector2.zero;
        Stretch(overlay);
        _badge = AddImage("Badge", overlay, IdleBorder);
        // Vector2.right is (1, 0), so the badge is anchored at the avatar's bottom-right corner,
        // moved 3 units inward, and drawn as a 42-unit square.
        _badge.rectTransform.anchorMin = _badge.rectTransform.anchorMax =
            _badge.rectTransform.pivot = Vector2.right;
        _badge.rectTransform.anchoredPosition = new(-3f, 3f);
        _badge.rectTransform.sizeDelta = Vector2.one * 42f;
        // The dark face is inset 3 units, so a 3-unit border in the badge colour stays visible
        // around it.
        Stretch(AddImage("Face", _badge.rectTransform, BadgeFill).rectTransform, 3f);
        _checkmark = AddRect("Checkmark", _badge.rectTransform);
        Stretch(_checkmark);
        // Points are measured from the badge's bottom-left and trace a check shape through
        // (10,22), (18,14) and (32,29).
        AddCheckStroke(_checkmark, new(10f, 22f), new(18f, 14f));
        AddCheckStroke(_checkmark, new(18f, 14f), new(32f, 29f));

        if (player.IsLocal)
        {
            // Only the local player's row can be selected and hovered, so only that badge responds
            // to clicks.
            overlay.gameObject.AddComponent<MenuSelectableElement>().transition = Selectable.Transition.None;
            _hover = overlay.gameObject.AddComponent<MenuElementHover>();
        }
        ShowReady(LobbyReadiness.IsReady(player));
    }

    private void AddCheckStroke(RectTransform checkmark, Vector2 start, Vector2 end)
    {
        var rect = AddImage("Stroke", checkmark, ReadyGreen).rectTransform;
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        // Each stroke is centred between its end points, rotated to their angle, and made 2 units
        // longer so the ends overlap. For (18,14) to (32,29): centre (25, 21.5), length √421 ≈
        // 20.5, plus 2 gives about 22.5, and the angle is atan2(15, 14) ≈ 47°.
        rect.anchoredPosition = (start + end) * .5f;
        rect.sizeDelta = new(Vector2.Distance(start, end) + 2f, 5f);
        rect.localEulerAngles = new(0f, 0f, Mathf.Atan2(end.y - start.y, end.x - start.x) * Mathf.Rad2Deg);
    }

    /// <summary>
    /// Delegates to non-public members are built once and reused on every frame.
    /// </summary>
    private static readonly Func<MenuPage, bool> CanInteract = AccessTools.MethodDelegate<Func<MenuPage, bool>>(
        AccessTools.PropertyGetter(typeof(MenuPage), "isInteractable"));
    private static readonly Func<MenuElementHover, bool> IsHovering =
        AccessTools.MethodDelegate<Func<MenuElementHover, bool>>(
            AccessTools.PropertyGetter(typeof(MenuElementHover), "isHovering"));
    private static readonly AccessTools.FieldRef<MenuManager, bool> SelectionChanged =
        AccessTools.FieldRefAccess<MenuManager, bool>("currentTargetChangedThisFrame");

    private void LateUpdate()
    {
        var ready = LobbyReadiness.IsReady(_player);
        if (_displayedReady != ready)
            ShowReady(ready);
        // Once the networked flag matches the last request, the click lock lifts at once instead
        // of waiting out the 2 seconds.
        if (ready == _requestedReady)
            _requestDeadline = 0f;

        var menu = MenuManager.instance;
        // A click counts only while the page is interactable, the badge is hovered, and the menu
        // target did not change this frame.
        if (_hover && menu && _hover.parentPage && CanInteract(_hover.parentPage) && IsHovering(_hover) &&
            !SelectionChanged(menu) && SemiFunc.InputUIClick())
            ToggleReady(ready);
    }

    private void ToggleReady(bool ready)
    {
        // The requested value is the opposite of the networked flag. For example, a click at t =
        // 10 s locks further clicks until the flag matches or until t = 12 s.
        if (Time.unscaledTime < _requestDeadline || !LobbyReadiness.TrySetReady(_player, !ready))
            return;
        _requestedReady = !ready;
        _requestDeadline = Time.unscaledTime + 2f;
        MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Back, _hover?.parentPage);
    }

    private void ShowReady(bool ready)
    {
        if (ready)
        {
            _previousBrightName = _row!.brightName;
            _row.brightName = true;
        }
        else if (_displayedReady == true)
        {
            // Restores the saved value only when leaving a displayed ready state; the initial
            // not-ready call leaves brightName as it was.
            _row!.brightName = _previousBrightName;
        }
        _displayedReady = ready;
        if (_highlight)
            _highlight!.gameObject.SetActive(ready);
        // Another player's badge is hidden while they are not ready; the local badge stays visible
        // with a grey border and no checkmark.
        _badge.gameObject.SetActive(ready || _player.IsLocal);
        _badge.color = ready ? ReadyGreen : IdleBorder;
        _checkmark.gameObject.SetActive(ready);
    }

    private static RectTransform AddRect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect!.SetParent(parent, false);
        return rect;
    }

    private static Image AddImage(string name, Transform parent, Color color)
    {
        var image = AddRect(name, parent).gameObject.AddComponent<Image>();
        // The added graphics do not take UI raycasts.
        image.raycastTarget = false;
        image.color = color;
        return image;
    }

    private static void Stretch(RectTransform rect, float inset = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Fills the parent, leaving an equal inset on every side.
        rect.offsetMin = Vector2.one * inset;
        rect.offsetMax = Vector2.one * -inset;
    }
}
