using UnityEngine;

namespace Camera2D
{
    //
    // Shakes the object it sits on (the child camera) around its rest local position, so the shake
    // adds to the parent's movement. A shake is a series of quick moves to random offsets.
    //
    public class Vibration : MonoBehaviour
    {
        #region Public properties
        //
        // Largest offset of a shake, in world units, at an intensity modifier of 1.
        //
        public float intensity = 0.25f;

        //
        // Seconds each single shake takes to reach its offset.
        //
        public float shakeDuration = 0.04f;

        //
        // Set by the camera before StartShaking. A continuous shake starts its series again at full
        // strength when it runs out, until StopShaking.
        //
        [HideInInspector]
        public bool shakeContinuous;
        [HideInInspector]
        public float decreaseMultiplier = 1f;
        [HideInInspector]
        public int numberOfShakes = 8;
        #endregion

        #region Private properties
        private bool isShaking;
        private Vector3 restLocalPosition;
        private float startAmplitude;
        private float amplitude;
        private int shakesLeft;
        private float shakeTime;
        private Vector2 fromOffset;
        private Vector2 toOffset;
        #endregion

        #region Unity methods
        void LateUpdate()
        {
            if (!this.isShaking)
            {
                return;
            }

            this.shakeTime += Time.deltaTime;
            float duration = Mathf.Max(this.shakeDuration, 0.0001f);
            if (this.shakeTime < duration)
            {
                SetOffset(Vector2.Lerp(this.fromOffset, this.toOffset, this.shakeTime / duration));
                return;
            }

            // One shake done: the next is weaker by decreaseMultiplier. The last one of a series
            // goes back to the rest position.
            SetOffset(this.toOffset);
            this.shakeTime = 0f;
            this.fromOffset = this.toOffset;
            this.shakesLeft--;
            this.amplitude *= this.decreaseMultiplier;

            if (this.shakesLeft > 0)
            {
                this.toOffset = NextOffset();
            }
            else if (this.toOffset != Vector2.zero)
            {
                this.toOffset = Vector2.zero;
            }
            else if (this.shakeContinuous)
            {
                this.shakesLeft = Mathf.Max(this.numberOfShakes, 1);
                this.amplitude = this.startAmplitude;
                this.toOffset = NextOffset();
            }
            else
            {
                StopShaking();
            }
        }

        void OnDisable()
        {
            StopShaking();
        }
        #endregion

        #region Public methods
        //
        // A new shake during a shake restarts the series from the current offset; the rest position
        // stays the one taken when shaking began.
        //
        public void StartShaking(float intensityModifier)
        {
            if (!this.isShaking)
            {
                this.restLocalPosition = this.transform.localPosition;
                this.fromOffset = Vector2.zero;
            }
            else
            {
                this.fromOffset = (Vector2)(this.transform.localPosition - this.restLocalPosition);
            }

            this.isShaking = true;
            this.startAmplitude = this.intensity * intensityModifier;
            this.amplitude = this.startAmplitude;
            this.shakesLeft = Mathf.Max(this.numberOfShakes, 1);
            this.shakeTime = 0f;
            this.toOffset = NextOffset();
        }

        public void StopShaking()
        {
            if (!this.isShaking)
            {
                return;
            }

            this.isShaking = false;
            this.transform.localPosition = this.restLocalPosition;
        }
        #endregion

        #region Private methods
        //
        // A random direction, turned away from the last offset so successive shakes swing across
        // the rest position.
        //
        private Vector2 NextOffset()
        {
            float angle = Random.Range(0f, 2f * Mathf.PI);
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * this.amplitude;
            if (Vector2.Dot(offset, this.fromOffset) > 0f)
            {
                offset = -offset;
            }
            return offset;
        }

        private void SetOffset(Vector2 offset)
        {
            this.transform.localPosition = this.restLocalPosition + new Vector3(offset.x, offset.y, 0f);
        }
        #endregion
    }
}
