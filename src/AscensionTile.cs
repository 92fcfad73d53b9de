/*
 * Repeats a RawImage texture instead of stretching it by setting uvRect to the rect's size divided
 * by Size on enable and on each resize. For example, 256×64 with Size 128 gives 2×0.5.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension
{
    internal sealed class AscensionTile : MonoBehaviour
    {
        internal float Size = 128f;

        private void OnEnable() { Fit(); }
        private void OnRectTransformDimensionsChange() { Fit(); }

        private void Fit()
        {
            if (!TryGetComponent(out RawImage image)) return;
            Rect rect = ((RectTransform)transform).rect;
            image.uvRect = new Rect(0f, 0f, Mathf.Max(1f, rect.width) / Size, Mathf.Max(1f, rect.height) / Size);
        }
    }
}
