using UnityEngine;

namespace TelmeTra.DebugHelpers {
    /// <summary>
    /// Camera path of one final boss section. MoveCamToStartPos takes the camera from the player and
    /// brings it to the start point for the taunt; StartMove then carries it through the path points,
    /// in order, at a steady speed. DoReset stops the path and gives the camera back to the player.
    /// </summary>
    public class FinalBossCameraAnimator : MonoBehaviour {

        public Transform startPosition;
        public float moveToStartDuration = 1f;
        public ETweenFunctions moveToStartTween = ETweenFunctions.QuadEaseInOut;

        public Transform[] path;
        /// <summary>
        /// Meters per second along the path.
        /// </summary>
        public float speed = 5f;
        /// <summary>
        /// When false the camera stays on the last path point until DoReset.
        /// </summary>
        public bool releaseCameraAtEnd = true;

        private bool isHoldingCamera;
        private int nextPointIndex = -1;
        private TimerWrapper moveTimer = new TimerWrapper();

        private void OnDestroy() {
            DoReset();
        }

        /// <summary>
        /// Only a camera move of this animator is stopped: without the camera held, none is running.
        /// </summary>
        public void DoReset() {
            moveTimer.SafeCancel();
            nextPointIndex = -1;
            if (isHoldingCamera && Singletons.camera2d != null) {
                Singletons.camera2d.StopCurrentMove();
            }
            ReleaseCamera();
        }

        public void MoveCamToStartPos() {
            moveTimer.SafeCancel();
            nextPointIndex = -1;
            if (Singletons.camera2d == null || startPosition == null) {
                return;
            }
            HoldCamera();
            Singletons.camera2d.MoveTo(startPosition.position, moveToStartDuration, moveToStartTween);
        }

        /// <summary>
        /// Starts from wherever the camera is, so a skipped taunt that cut the move to the start
        /// short still heads for the first path point.
        /// </summary>
        public void StartMove() {
            moveTimer.SafeCancel();
            if (Singletons.camera2d == null) {
                return;
            }
            HoldCamera();
            nextPointIndex = 0;
            MoveToNextPoint();
        }

        private void MoveToNextPoint() {
            if (Singletons.camera2d == null) {
                return;
            }
            if (path == null || nextPointIndex < 0 || nextPointIndex >= path.Length) {
                nextPointIndex = -1;
                if (releaseCameraAtEnd) {
                    ReleaseCamera();
                }
                return;
            }

            Vector2 from = Singletons.camera2d.transform.position;
            Vector2 to = path[nextPointIndex].position;
            nextPointIndex++;

            float duration = speed > 0f ? Vector2.Distance(from, to) / speed : 0f;
            Singletons.camera2d.MoveTo(to, duration, ETweenFunctions.Linear);
            moveTimer.StartAutoTimer(duration, MoveToNextPoint);
        }

        /// <summary>
        /// The camera's movement lock counts its holders, so this one is taken and given back once.
        /// </summary>
        private void HoldCamera() {
            if (isHoldingCamera || Singletons.camera2d == null) {
                return;
            }
            Singletons.camera2d.allowMovement = false;
            isHoldingCamera = true;
        }

        private void ReleaseCamera() {
            if (!isHoldingCamera) {
                return;
            }
            isHoldingCamera = false;
            if (Singletons.camera2d != null) {
                Singletons.camera2d.allowMovement = true;
            }
        }
    }
}
