using UnityEngine;

namespace Camera2D
{
    //
    // This is a class that provides easy access to key camera functions such as movement or effects.
    //
    public class Camera2D : MonoBehaviour
    {
        #region Public properties
        //
        // This is the target anchor placed on the parent camera. The camera follows the anchor.
        //
        public AbstractCameraTarget target;

        public float pixelsPerMeter
        {
            get
            {
                // Needs Start to have run; before that cameraResolution is null.
                return this.cameraResolution.pixelsPerMeter;
            }
            set
            {
                this.cameraResolution.pixelsPerMeter = value;
            }
        }

        //
        // This is the child camera that performs effects. It holds the components used to shake the camera and set its resolution.
        //
        public UnityEngine.Camera childCamera;

        public CameraResolution cameraResolution { get; private set; }
        #endregion

        #region Private variables

        private float posZ;

        //
        // These are holders for individual effects.
        //

        // shake
        private Vibration vibrator;
		private bool isRepeatingShake;

        // move
        private bool isMooving;
        private Vector3 moveTo;
        private Vector3 moveFrom;
        private float moveDuration;
        private float moveStartTime;
        private EasingDelegate moveEasing;

        // zoom
        private bool isZooming;
        private float zoomTo;
        private float zoomFrom;
        private float zoomDuration;
        private float zoomStartTime;
        private EasingDelegate zoomEasing;
        #endregion



        #region Unity methods
        void Start ()
        {
            // Cache all effect components.
            this.vibrator = this.childCamera.GetComponent<Vibration>();
            cameraResolution = this.childCamera.GetComponent<CameraResolution>();

            // Use a fixed z value when we later move the camera around.
            this.posZ = -10f;
        }

        // FixedUpdate is called once per physics step
        void FixedUpdate ()
        {
            // A set target overrides any MoveTo: the move is paused, not cancelled, and resumes
            // from its timing when the target is cleared.
            if(this.target != null)
            {
                // if we have target, camera will teleport to it
                this.TeleportTo(this.target.transform.position);
            }
            else if(this.isMooving)
            {
                // if we're Moving, let's do some moving!
                this.Move();
            }

            if(this.isZooming)
            {
                this.Zoom();
            }
        }
        #endregion

        #region Getters and setters
        #endregion

        #region Public methods


        void TeleportTo(Vector3 position)
        {
            // Forces the fixed depth so 2D positions never put the camera on the scene plane.
            position.z = this.posZ;
            this.transform.position = position;
        }

        public void Shake(bool continuous, float intensityModifier = 1, float decreaseMultiplayer = 1f, int numberOfShakes = 8)
        {
            this.vibrator.shakeContinuous = continuous;
            this.vibrator.decreaseMultiplier = decreaseMultiplayer;
            this.vibrator.numberOfShakes = numberOfShakes;
            this.vibrator.StartShaking(intensityModifier);
        }

        public void StopShake()
        {
            this.vibrator.StopShaking();
        }

        public void MoveTo(Vector3 moveTarget, float moveTime, ETweenFunctions tweenFunction = ETweenFunctions.QuadEaseInOut)
        {
			this.isMooving = true;

			// Uses Time.time while stepping in FixedUpdate, so progress follows game time at
			// physics rate.
			this.moveStartTime = Time.time;
			// Starts from the current position, so a new MoveTo during another one continues from
			// where the camera is.
			this.moveFrom = this.transform.position;
			this.moveTo = moveTarget;
			this.moveDuration = moveTime;
			this.moveEasing = TweenFunctions.GetFunction(tweenFunction);
        }

        public void ZoomTo(float zoomTarget, float zoomTime, ETweenFunctions tweenFunction = ETweenFunctions.QuadEaseInOut)
        {
            this.isZooming = true;

            this.zoomStartTime = Time.time;
            this.zoomFrom = this.cameraResolution.pixelsPerMeter;
            this.zoomTo = zoomTarget;
            this.zoomDuration = zoomTime;
            this.zoomEasing = TweenFunctions.GetFunction(tweenFunction);
        }

        void Move()
        {
            TeleportTo(TweenUtil.Ease(moveEasing, moveFrom, moveTo, Time.time - moveStartTime,moveDuration));

            // Snaps to the exact end once time runs out, so easing rounding leaves no offset; a
            // zero duration finishes on the first step.
            if(moveDuration - (Time.time - moveStartTime) <= 0)
            {
                TeleportTo(moveTo);
                isMooving = false;
            }
        }

        void Zoom()
        {
            pixelsPerMeter = TweenUtil.Ease(zoomEasing, zoomFrom, zoomTo, Time.time - zoomStartTime, zoomDuration);

            if (zoomDuration - (Time.time - zoomStartTime) <= 0)
            {
                // Sets the exact target so the final zoom does not depend on easing at the end
                // time.
                this.cameraResolution.pixelsPerMeter = zoomTo;
                this.isZooming = false;
            }
        }
        #endregion

        #region Private methods

        #endregion
    }
}
