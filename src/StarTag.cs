/*
 * Keeps a snapshot of every child Image's sprite and color on a star object, then swaps in tier
 * sprites or tints when a tier number is set. Of adds the component and captures on first use, so
 * later calls reuse the same snapshot. SetTier does nothing until Capture has run, or when the
 * tier is unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QUAVETO
{
    internal sealed class StarTag : MonoBehaviour
    {
        internal static StarTag Of(Component star)
        {
            StarTag tag = star.GetComponent<StarTag>();
            if (tag == null)
            {
                tag = star.gameObject.AddComponent<StarTag>();
                tag.Capture();
            }

            return tag;
        }

        // Every art the star has, remembered with its tint once, for whatever tier the item is now.
        internal void Capture()
        {
            _images = GetComponentsInChildren<Image>(true);
            _sources = new Sprite[_images.Length];
            _colors = new Color[_images.Length];

            for (int i = 0; i < _images.Length; i++)
            {
                _sources[i] = _images[i].sprite;
                _colors[i] = _images[i].color;
            }

            // Marks the snapshot as tier 0, so a SetTier(0) right after capturing is skipped
            // because the images already show their originals.
            _tier = 0;
        }

        internal void SetTier(int tier)
        {
            if (_images == null || tier == _tier)
            {
                return;
            }

            _tier = tier;

            for (int i = 0; i < _images.Length; i++)
            {
                if (_images[i] == null)
                {
                    continue;
                }

                Sprite own = StarTiers.TierSprite(_sources[i], tier);
                _images[i].sprite = own ?? _sources[i];

                // Tier 0 or below restores the captured color; a tier sprite is shown white so its
                // own art is untinted; without one, the original sprite gets the tier tint.
                Color color = tier <= 0
                    ? _colors[i]
                    : own != null ? Color.white : StarTiers.TierTint(tier);
                // The captured alpha is kept at every tier, so faded parts stay faded.
                color.a = _colors[i].a;
                _images[i].color = color;
            }
        }

        private Image[] _images;
        private Sprite[] _sources;
        private Color[] _colors;
        private int _tier = -1;
    }
}
