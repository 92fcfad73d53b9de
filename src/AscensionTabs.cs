/*
 * Keeps one animated underline per key beneath a host panel's selected tab. Point measures the
 * selected button in host space, builds the marker when it is missing, destroyed or moved to
 * another parent, and sets its targets. Tick then eases every active marker toward those targets
 * through Apply.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension
{
    internal static class AscensionTabs
    {
        private sealed class Mark { internal RectTransform Rect; internal Vector3 Local, TargetLocal; internal float Width, TargetWidth; }
        private static readonly Dictionary<string, Mark> Marks = new Dictionary<string, Mark>();
        private const float Rate = 16f;

        internal static void Point(string key, RectTransform host, Transform selected)
        {
            if (!host || !selected) return;
            RectTransform button = (RectTransform)selected;
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)button.parent);
            LayoutRebuilder.ForceRebuildLayoutImmediate(host);
            // The anchor is the button's horizontal center, 5 units below its bottom edge,
            // converted into the host's local space.
            Vector3 local = host.InverseTransformPoint(button.TransformPoint(new Vector3(button.rect.center.x, button.rect.yMin - 5f, 0f)));
            // Converts the button width into host units through the ratio of the two scales, then
            // trims 24; the Max keeps a zero host scale from dividing by zero.
            float width = button.rect.width * button.lossyScale.x / Mathf.Max(0.0001f, host.lossyScale.x) - 24f;
            if (!Marks.TryGetValue(key, out Mark mark) || !mark.Rect || mark.Rect.parent != host)
            {
                RectTransform root = AscensionKit.Rect(host, "TabMark", new Vector2(width, 2f), Vector2.zero);
                root.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                AscensionKit.Image(root, "Glow", AscensionArt.Glow, new Color(AscensionArt.Gold.r, AscensionArt.Gold.g, AscensionArt.Gold.b, .25f), new Vector2(60f, 22f), Vector2.zero);
                AscensionKit.Fill(root, "Line", AscensionArt.Fade, AscensionArt.Gold, 0f).raycastTarget = false;
                AscensionKit.Image(root, "Gem", AscensionArt.Diamond, AscensionArt.Gold, new Vector2(8f, 8f), Vector2.zero);
                // A stale mark hands over its Local and Width, so the rebuilt marker slides from
                // where the old one stood instead of jumping.
                Marks[key] = mark = new Mark { Rect = root, Local = mark == null ? local : mark.Local, Width = mark == null ? width : mark.Width };
            }
            mark.TargetLocal = local;
            mark.TargetWidth = width;
            // A step of 0 keeps the current values and only writes them to the rect, snapping them
            // if they are already within tolerance.
            Apply(mark, 0f);
        }

        private static bool Apply(Mark mark, float step)
        {
            mark.Local = Vector3.Lerp(mark.Local, mark.TargetLocal, step);
            mark.Width = Mathf.Lerp(mark.Width, mark.TargetWidth, step);
            // The move counts as finished within 0.1 units (a squared distance under .01) and half
            // a unit of width, and then it snaps exactly.
            bool done = (mark.Local - mark.TargetLocal).sqrMagnitude < .01f && Mathf.Abs(mark.Width - mark.TargetWidth) < .5f;
            if (done) { mark.Local = mark.TargetLocal; mark.Width = mark.TargetWidth; }
            mark.Rect.localPosition = mark.Local;
            mark.Rect.sizeDelta = new Vector2(Mathf.Max(0f, mark.Width), 2f);
            return done;
        }

        internal static void Tick()
        {
            if (Marks.Count == 0) return;
            float step = AscensionKit.Ease(Rate);
            foreach (Mark mark in Marks.Values)
                if (mark.Rect && mark.Rect.gameObject.activeInHierarchy) Apply(mark, step);
        }
    }
}
