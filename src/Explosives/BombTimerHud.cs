/*
 * Builds a screen-space overlay with a top-centred panel and a TextMeshPro label, borrowing a
 * font, font material, panel sprite and panel material found by name among loaded objects, with a
 * fallback for each lookup that fails. The hierarchy survives scene loads and starts inactive.
 * Show is called repeatedly while the timer is visible: it fades in, updates the text only when it
 * changes, tints toward red and scales the panel. FadeOut steps the alpha down per call, Hide cuts
 * it off at once, and Dispose destroys the whole hierarchy.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoomLagoon.Explosives;

/// <summary>
/// Screen-space timer above the fuse, painted in the menu's own font and
/// panel (Latin_BD_Underdog, UIBlur, Ui).
/// </summary>
/// <remarks>Lookups that fail fall back to TMP's default font or a flat
/// panel.</remarks>
internal sealed class BombTimerHud : IDisposable
{
    /// <summary>
    /// Lookups compare with string ==, so each name must match an object's name exactly, case
    /// included.
    /// </summary>
    const string FontAssetName = "Latin_BD_Underdog";
    const string FontMaterialName = "Underdog-Regular Atlas Material";
    const string PanelMaterialName = "UIBlur";
    const string PanelSpriteName = "Ui";
    /// <summary>
    /// Sizes are in reference-resolution units. With matchWidthOrHeight 1 they scale with screen
    /// height, so on a 2160-pixel-tall screen the 300-wide panel draws 600 pixels wide.
    /// </summary>
    const float BaseWidth = 300f;
    const float BaseHeight = 56f;
    const float TopMargin = 22f;
    const float BaseFontSize = 32f;
    /// <summary>
    /// Alpha moves unscaledDeltaTime/0.6 per call, so a full fade takes 0.6 s of real time and
    /// keeps running when timeScale is 0.
    /// </summary>
    const float FadeSeconds = 0.6f;

    /// <summary>
    /// Label colour at warn = 1. Color.Lerp clamps warn, so values above 1 stay this colour.
    /// </summary>
    static readonly Color WarnColor = new(1f, 0.32f, 0.26f);

    readonly GameObject _root;
    readonly CanvasGroup _group;
    readonly RectTransform _panel;
    readonly TextMeshProUGUI _label;
    string _lastText;

    public BombTimerHud()
    {
        _root = new GameObject("BoomLagoon_BombTimerHud");
        // Survives scene loads, so only Dispose removes it.
        UnityEngine.Object.DontDestroyOnLoad(_root);

        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;

        var scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f;

        _group = _root.AddComponent<CanvasGroup>();
        // The overlay never takes input or blocks clicks meant for UI beneath it.
        _group.interactable = false;
        _group.blocksRaycasts = false;

        var panelGo = new GameObject("Panel", typeof(RectTransform));
        panelGo.transform.SetParent(_root.transform, false);
        _panel = (RectTransform)panelGo.transform;
        // Anchor and pivot sit on the top edge, so the panel hangs 22 units below the screen top,
        // and scaling in Show grows it downward from that edge.
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 1f);
        _panel.pivot = new Vector2(0.5f, 1f);
        _panel.anchoredPosition = new Vector2(0f, -TopMargin);
        _panel.sizeDelta = new Vector2(BaseWidth, BaseHeight);

        var bg = panelGo.AddComponent<Image>();
        bg.raycastTarget = false;

        // Exact name match only.
        var panelSprite = Find<Sprite>(PanelSpriteName);
        var panelMat = Find<Material>(PanelMaterialName);

        if (panelSprite != null)
        {
            bg.sprite = panelSprite;
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier = 4f;
        }

        if (panelMat != null)
        {
            bg.material = panelMat;
        }
        else
        {
            // The flat 45% black tint is used only when no panel material was found. With a
            // material, the Image keeps its default colour.
            bg.color = new Color(0f, 0f, 0f, 0.45f);
        }

        var labelGo = new GameObject("Label", typeof(RectTransform));
        labelGo.transform.SetParent(panelGo.transform, false);
        var labelRt = (RectTransform)labelGo.transform;
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        // Zero offsets stretch the label to fill the panel exactly.
        labelRt.offsetMin = labelRt.offsetMax = Vector2.zero;

        _label = labelGo.AddComponent<TextMeshProUGUI>();
        _label.raycastTarget = false;
        _label.alignment = TextAlignmentOptions.Center;
        _label.enableWordWrapping = false;
        _label.fontSize = BaseFontSize;

        var font = Find<TMP_FontAsset>(FontAssetName);
        if (font != null)
        {
            _label.font = font;

            var mat = Find<Material>(FontMaterialName);
            // The font material is tried only when the font itself was found, so the default font
            // never gets another font's atlas material.
            if (mat != null) _label.fontSharedMaterial = mat;
        }

        Plugin.Log?.LogInfo(
            $"[Bomber] Timer HUD: font={(font != null ? font.name : "TMP default")}, " +
            $"panel={(panelMat != null ? PanelMaterialName : "flat")}, " +
            $"sprite={(panelSprite != null ? PanelSpriteName : "none")}."
        );

        // Stays hidden until the first Show.
        _root.SetActive(false);
    }

    public void Show(string text, float warn, float scale)
    {
        // A destroyed Unity object compares equal to null, so after Dispose every public method
        // does nothing.
        if (_root == null) return;

        if (!_root.activeSelf)
        {
            // Coming back from hidden, alpha restarts at 0, so the panel always fades in from
            // transparent, even after Hide cut off a fade midway.
            _group.alpha = 0f;
            _root.SetActive(true);
        }

        _group.alpha = Mathf.MoveTowards(_group.alpha, 1f, Time.unscaledDeltaTime / FadeSeconds);

        // Only a changed string is pushed to the label.
        if (!string.Equals(text, _lastText, StringComparison.Ordinal))
        {
            _label.text = text;
            _lastText = text;
        }

        // warn 0 gives white, 0.5 gives halfway between white and WarnColor.
        _label.color = Color.Lerp(Color.white, WarnColor, warn);

        _panel.localScale = new Vector3(scale, scale, 1f);
    }

    /// <summary>
    /// Fades the overlay out a step per call and deactivates it once it is
    /// fully transparent.
    /// </summary>
    public void FadeOut()
    {
        if (_root == null || !_root.activeSelf) return;

        _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, Time.unscaledDeltaTime / FadeSeconds);
        // Deactivates only once alpha reaches exactly 0, so a later Show starts a fresh fade-in.
        if (_group.alpha <= 0f) _root.SetActive(false);
    }

    public void Hide()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    public void Dispose()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
    }

    static T Find<T>(string name) where T : UnityEngine.Object
    {
        try
        {
            // FindObjectsOfTypeAll also returns inactive and non-scene objects; Array.Find gives
            // the first name match or null.
            return Array.Find(Resources.FindObjectsOfTypeAll<T>(), o => o.name == name);
        }
        catch (Exception e)
        {
            // A throwing lookup is logged and treated as not found, so the constructor takes the
            // fallback path.
            Plugin.Log?.LogWarning($"[Bomber] Timer HUD: looking up {typeof(T).Name} '{name}' threw: {e.Message}");
            return null;
        }
    }
}
