/*
 * Animates 40 translucent dots falling down a full-size rectangle under the given parent. Each
 * flake's RectTransform and fall speed sit at the same index of two parallel lists, which Update
 * walks together. Update moves the anchors directly, so a speed of 0.04 crosses 4% of the parent's
 * height per second, about 25 seconds from top to bottom.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MyGame.Client
{
    /// <summary>登录和游戏界面背后缓缓飘落的雪。</summary>
    public class Snow : MonoBehaviour
    {
        private const int Flakes = 40;
        private readonly List<RectTransform> _flakes = new List<RectTransform>();
        private readonly List<float> _speeds = new List<float>();

        public static Snow Create(RectTransform parent)
        {
            var snow = UI.Rect("Snow", parent).gameObject.AddComponent<Snow>();
            for (int i = 0; i < Flakes; i++)
            {
                var flake = UI.Icon(snow.transform, Art.Dot, new Color(1f, 1f, 1f, Random.Range(0.3f, 0.8f)));
                flake.enabled = true;
                snow._flakes.Add(Drop(flake.rectTransform, Random.Range(0f, 1f)));
                snow._speeds.Add(Random.Range(0.02f, 0.06f));
            }
            return snow;
        }

        private static RectTransform Drop(RectTransform flake, float y)
        {
            float x = Random.Range(0f, 1f);
            float size = Random.Range(0.003f, 0.008f);
            return UI.Place(flake, x, y, x + size, y + size * 1.8f);
        }

        private void Update()
        {
            for (int i = 0; i < _flakes.Count; i++)
            {
                var f = _flakes[i];
                float y = f.anchorMin.y - _speeds[i] * Time.deltaTime;
                // The tallest flake is 0.008 × 1.8 = 0.0144 high, so below -0.02 even its top is
                // under the parent. Drop puts it back at the top with a fresh x and size, and it
                // keeps its speed.
                if (y < -0.02f) { Drop(f, 1f); continue; }
                float h = f.anchorMax.y - f.anchorMin.y;
                f.anchorMin = new Vector2(f.anchorMin.x, y);
                f.anchorMax = new Vector2(f.anchorMax.x, y + h);
            }
        }
    }
}
