/*
 * Fades a plane's meshes by swapping every renderer's materials for one cloned fade material and
 * animating its _BaseColor alpha in a coroutine. Init must run first: it records each renderer's
 * original shared materials and clones the template. Without a template every fade completes at
 * once. A fade-in ends by restoring the originals, while a fade-out leaves the transparent clone
 * in place.
 */
using System.Collections;
using UnityEngine;

namespace BoomLagoon.Explosives;

/// <summary>
/// Two-way alpha fade for a plane mesh, driven by its own clone of the
/// fade material so no other plane is touched.
/// </summary>
internal sealed class BomberFade : MonoBehaviour
{
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    Renderer[] _renderers;
    Material[][] _originals;
    Material _fade;
    Color _color;
    Coroutine _running;
    float _alpha;

    public float Alpha => _alpha;

    public void Init(Material fadeTemplate, bool visible)
    {
        _alpha = visible ? 1f : 0f;
        // Inactive children are included, so their materials are swapped too.
        _renderers = GetComponentsInChildren<Renderer>(true);
        _originals = new Material[_renderers.Length][];

        for (int i = 0; i < _renderers.Length; i++)
            _originals[i] = _renderers[i].sharedMaterials;

        if (fadeTemplate == null) return;

        _fade = new Material(fadeTemplate);
        // Keeps the template's RGB. The alpha is overwritten on each SetAlpha.
        _color = _fade.HasProperty(BaseColor) ? _fade.GetColor(BaseColor) : Color.black;
    }

    public void FadeIn(float seconds, float delay) => Run(1f, seconds, delay, done: null);
    public void FadeOut(float seconds, System.Action done) => Run(0f, seconds, 0f, done);

    void Run(float to, float seconds, float delay, System.Action done)
    {
        // A new fade cancels the running one, whose done callback then never fires. The new fade
        // starts from the current _alpha, so reversing mid-fade continues smoothly.
        if (_running != null) StopCoroutine(_running);

        if (_fade == null)
        {
            done?.Invoke();
            return;
        }

        _running = StartCoroutine(Fade(to, seconds, delay, done));
    }

    IEnumerator Fade(float to, float seconds, float delay, System.Action done)
    {
        UseFadeMaterial(true);
        // The current alpha is applied before any delay, so swapping materials doesn't flash at
        // the template's own alpha.
        SetAlpha(_alpha);

        if (delay > 0f) yield return new WaitForSeconds(delay);

        float from = _alpha;
        float t = 0f;
        while (t < seconds)
        {
            t += Time.deltaTime;
            // SmoothStep eases both ends: halfway through the time, alpha is halfway. If seconds
            // is 0 or less, the loop is skipped and alpha jumps to the target.
            SetAlpha(Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds)));
            yield return null;
        }

        SetAlpha(to);
        // Only a finished fade to full opacity puts the original materials back.
        if (to >= 1f) UseFadeMaterial(false);
        _running = null;
        done?.Invoke();
    }

    void SetAlpha(float a)
    {
        _alpha = a;
        _color.a = a;
        _fade.SetColor(BaseColor, _color);
    }

    void UseFadeMaterial(bool on)
    {
        for (int i = 0; i < _renderers.Length; i++)
        {
            var r = _renderers[i];
            if (r == null) continue;

            if (!on)
            {
                r.sharedMaterials = _originals[i];
                continue;
            }

            var clones = new Material[_originals[i].Length];
            // Every submesh slot gets the same clone, so all submeshes fade together.
            for (int m = 0; m < clones.Length; m++) clones[m] = _fade;
            r.sharedMaterials = clones;
        }
    }

    void OnDestroy()
    {
        // Only the clone is destroyed. The recorded originals are left to their owners.
        if (_fade != null) Destroy(_fade);
    }
}
