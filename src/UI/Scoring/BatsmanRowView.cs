/*
 * Fills one batsman's scorecard row and, while the row is marked as facing, pulses the name's
 * alpha every frame. Set writes the figures and works out the strike rate. SetFacing turns the
 * pulse on or off, and Update drives it with unscaled time, so it keeps running when the time
 * scale is zero. The name colour captured in Awake is the base that every alpha change is applied
 * to, and disabling the row puts the alpha back to full.
 */
using UnityEngine;
using TMPro;

namespace JalriTor.UI.Scoring
{
    public class BatsmanRowView : MonoBehaviour
    {
        public TMP_Text nameText;
        public TMP_Text dismissalText;
        public TMP_Text rText;
        public TMP_Text bText;
        public TMP_Text foursText;
        public TMP_Text sixesText;
        public TMP_Text srText;

        [SerializeField] private float strikerMinAlpha = 0.35f;
        [SerializeField] private float strikerPulseSpeed = 3.5f;

        private Color _baseNameColor = Color.white;
        private bool _pulseName;

        private void Awake()
        {
            if (nameText)
            {
                // Captured once, before any pulsing, so later alpha changes always start from the
                // authored colour instead of compounding on a faded one.
                _baseNameColor = nameText.color;
            }
        }

        private void OnDisable()
        {
            SetNameAlpha(1f);
        }

        private void Update()
        {
            if (!_pulseName || nameText == null)
            {
                return;
            }

            // Maps the sine from -1..1 to 0..1; at speed 3.5 one full fade cycle takes about 2π /
            // 3.5 ≈ 1.8 seconds.
            float t = (Mathf.Sin(Time.unscaledTime * strikerPulseSpeed) + 1f) * 0.5f;
            SetNameAlpha(Mathf.Lerp(strikerMinAlpha, 1f, t));
        }

        public void Set(string name, int r, int b, int fours, int sixes, string dismissal)
        {
            if (nameText) nameText.text = name;

            if (dismissalText)
                dismissalText.text = string.IsNullOrWhiteSpace(dismissal) ? "not out" : dismissal;

            if (rText) rText.text = r.ToString();
            if (bText) bText.text = b.ToString();
            if (foursText) foursText.text = fours.ToString();
            if (sixesText) sixesText.text = sixes.ToString();

            // Strike rate is runs per 100 balls, so 45 off 30 shows 150.0; zero balls shows 0.0
            // rather than dividing by zero.
            float sr = b <= 0 ? 0f : (float)r * 100f / b;
            if (srText) srText.text = sr.ToString("0.0");
        }

        public void SetFacing(bool isFacing)
        {
            _pulseName = isFacing;
            // Resets to full alpha so a row that stops facing is not left part-way through a fade.
            SetNameAlpha(1f);
        }

        private void SetNameAlpha(float alpha)
        {
            if (nameText == null)
            {
                return;
            }

            Color c = _baseNameColor;
            c.a = Mathf.Clamp01(alpha);
            nameText.color = c;
        }
    }
}
