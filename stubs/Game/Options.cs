// Stand-in for the game's own UI types that the mod uses (the Options screen, its tabs and
// selectors, the panel and input plumbing, the UI navigator), written for this project's callers.
// Like the interop classes they replace, the classes whose methods the mod patches carry a
// private static NativeMethodInfoPtr_<Method>_<suffix> field per method, pointing at memory whose
// first word is that method's own code address; patched methods are not inlined.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The method-info words the interop classes point at.</summary>
internal static class NativeInfo
{
    public static nint For(Type type, string method)
    {
        var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
        var info = Marshal.AllocHGlobal(IntPtr.Size);
        Marshal.WriteIntPtr(info, m.MethodHandle.GetFunctionPointer());
        return info;
    }
}

public class SingletonPersistent<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T? _instance;
    public static T? Instance => _instance != null ? _instance : (_instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault());
}

public enum NavigationMode { Mouse, Keyboard, Gamepad }

public class UINavigator : SingletonPersistent<UINavigator>
{
    private static readonly nint NativeMethodInfoPtr_SetNavigationMode_Public_Void_NavigationMode_0 = NativeInfo.For(typeof(UINavigator), nameof(SetNavigationMode));
    private static readonly nint NativeMethodInfoPtr_EnsureSelection_Public_Void_0 = NativeInfo.For(typeof(UINavigator), nameof(EnsureSelection));
    private static readonly nint NativeMethodInfoPtr_StartNavigation_Private_Void_0 = NativeInfo.For(typeof(UINavigator), nameof(StartNavigation));
    private static readonly nint NativeMethodInfoPtr_SetSelected_Public_Void_GameObject_0 = NativeInfo.For(typeof(UINavigator), nameof(SetSelected));
    private static readonly nint NativeMethodInfoPtr_RefreshMouseSelection_Private_Void_0 = NativeInfo.For(typeof(UINavigator), nameof(RefreshMouseSelection));

    public NavigationMode CurrentNavigationMode { get; private set; } = NavigationMode.Mouse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNavigationMode(NavigationMode mode)
    {
        CurrentNavigationMode = mode;
        if (mode == NavigationMode.Mouse) RefreshMouseSelection();
        else StartNavigation();
    }

    /// <summary>Outside mouse mode something is always selected: the first active control.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnsureSelection()
    {
        var es = EventSystem.current;
        if (es == null || CurrentNavigationMode == NavigationMode.Mouse) return;
        var sel = es.currentSelectedGameObject;
        if (sel != null && sel.activeInHierarchy) return;
        var first = FindObjectsOfType<Selectable>().FirstOrDefault(s => s.IsInteractable());
        if (first != null) es.SetSelectedGameObject(first.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartNavigation() => EnsureSelection();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelected(GameObject selected) => EventSystem.current?.SetSelectedGameObject(selected);

    /// <summary>In mouse mode the control under the pointer is the selected one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshMouseSelection()
    {
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse == null || CurrentNavigationMode != NavigationMode.Mouse) return;
        var point = mouse.position.ReadValue();
        var hit = FindObjectsOfType<Selectable>().LastOrDefault(s => s.IsInteractable()
            && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)s.transform, point));
        if (hit != null) EventSystem.current?.SetSelectedGameObject(hit.gameObject);
    }

    /// <summary>A directional step from the controller or the arrow keys: along the selected
    /// control's navigation, or to the selector's option, through the input router.</summary>
    public void Move(MoveDirection direction)
    {
        SetNavigationMode(NavigationMode.Gamepad);
        var es = EventSystem.current;
        var sel = es?.currentSelectedGameObject;
        if (sel == null) return;
        if (UIInputRouter.Instance != null && UIInputRouter.Instance.Send(sel, direction)) return;
        var next = sel.GetComponent<Selectable>()?.FindSelectable(direction);
        if (next != null) SetSelected(next.gameObject);
    }
}

/// <summary>An IL2CPP interface wrapper: made over the pointer of the object that implements it.</summary>
public class IUIInputReceiver : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public IUIInputReceiver(IntPtr pointer) : base(pointer) { }
}

public class UIInputRouter : SingletonPersistent<UIInputRouter>
{
    private readonly System.Collections.Generic.List<IUIInputReceiver> _receivers = new();
    public void Register(IUIInputReceiver receiver) => _receivers.Add(receiver);
    public void Unregister(IUIInputReceiver receiver) => _receivers.RemoveAll(r => r.Pointer == receiver.Pointer);

    /// <summary>Left and right on a selected selector step it; true when a receiver took the input.</summary>
    internal bool Send(GameObject selected, MoveDirection direction)
    {
        if (direction is not (MoveDirection.Left or MoveDirection.Right)) return false;
        foreach (var r in _receivers.ToArray())
            if (r.TryCast<Selector>() is { } s && !s.WasCollected && s.gameObject == selected)
            {
                if (direction == MoveDirection.Left) s.Previous(); else s.Next();
                return true;
            }
        return false;
    }
}

public class UIPanel : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<IUIInputReceiver> inputReceivers = new();
}

/// <summary>A panel the options screen shows and closes.</summary>
public class NavigateablePanel : MonoBehaviour
{
    public GameObject? firstSelected;
    public Il2CppSystem.Action? OnPanelClosed;

    /// <summary>Backing out of the panel.</summary>
    public void Close()
    {
        gameObject.SetActive(false);
        OnPanelClosed?.Invoke();
    }
}

/// <summary>The game's button behaviour: a click runs OnClicked.</summary>
public class ButtonInteractionHook : MonoBehaviour, IPointerClickHandler
{
    public Il2CppSystem.Action? OnClicked;
    public void OnPointerClick(PointerEventData eventData) => OnClicked?.Invoke();
}

public class SelectableButton : ButtonInteractionHook { }

public class ClickableButton : ButtonInteractionHook { }

/// <summary>A control that cycles through options with its arrows.</summary>
public class Selector : Selectable
{
    public enum LocalizationMode { None, Localized }

    private readonly System.Collections.Generic.List<string> _options = new();
    private int _index = -1;

    public LocalizationMode localizationMode = LocalizationMode.Localized;
    public TMPro.TMP_Text? valueText;
    public Il2CppSystem.Action<string>? OnOptionSelected;

    public string selectedOption => _index >= 0 && _index < _options.Count ? _options[_index] : (valueText?.text ?? "");

    public void SetOptions(Il2CppSystem.Collections.Generic.List<string> options)
    {
        _options.Clear();
        foreach (var o in options) _options.Add(o);
        _index = Math.Min(_index, _options.Count - 1);
    }

    /// <summary>Shows the option without announcing it; a value not among the options is shown as it is.</summary>
    public void SetSelectedOption(string option)
    {
        _index = _options.IndexOf(option);
        if (valueText != null) valueText.text = option;
    }

    public void Next() => Step(1);
    public void Previous() => Step(-1);

    private void Step(int by)
    {
        if (_options.Count == 0) return;
        _index = ((_index < 0 ? 0 : _index + by) % _options.Count + _options.Count) % _options.Count;
        if (valueText != null) valueText.text = _options[_index];
        OnOptionSelected?.Invoke(_options[_index]);
    }
}

public class SettingsPanel : MonoBehaviour
{
    private static readonly nint NativeMethodInfoPtr_SetupSubPanels_Private_Void_0 = NativeInfo.For(typeof(SettingsPanel), nameof(SetupSubPanels));
    private static readonly nint NativeMethodInfoPtr_ShowSubPanel_Public_Void_SubPanel_0 = NativeInfo.For(typeof(SettingsPanel), nameof(ShowSubPanel));
    private static readonly nint NativeMethodInfoPtr_HandleSubPanelClosed_Public_Void_0 = NativeInfo.For(typeof(SettingsPanel), nameof(HandleSubPanelClosed));

    [Serializable]
    public class SubPanel
    {
        public SelectableButton? Button;
        public NavigateablePanel? Panel;
    }

    public Il2CppSystem.Collections.Generic.List<SubPanel> subPanels = new();
    private SubPanel? _shown;

    /// <summary>Run when the screen opens: each tab's button shows its panel, the first one shown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupSubPanels()
    {
        foreach (var sub in subPanels)
        {
            var s = sub;
            if (s.Button != null) s.Button.OnClicked = new System.Action(() => ShowSubPanel(s));
            if (s.Panel != null) s.Panel.OnPanelClosed = new System.Action(HandleSubPanelClosed);
        }
        if (subPanels.Count > 0) ShowSubPanel(subPanels[0]);
    }

    /// <summary>The game opens the screen: activates it and sets up its tabs.</summary>
    public void Open()
    {
        gameObject.SetActive(true);
        SetupSubPanels();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSubPanel(SubPanel sub)
    {
        _shown = sub;
        foreach (var s in subPanels)
            if (s.Panel != null) s.Panel.gameObject.SetActive(s == sub);
        var first = sub.Panel?.firstSelected;
        if (first != null && SingletonPersistent<UINavigator>.Instance is { CurrentNavigationMode: not NavigationMode.Mouse } nav)
            nav.SetSelected(first);
    }

    /// <summary>A panel was backed out of: the selection goes back to its tab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleSubPanelClosed()
    {
        if (_shown?.Button != null) EventSystem.current?.SetSelectedGameObject(_shown.Button.gameObject);
    }
}
