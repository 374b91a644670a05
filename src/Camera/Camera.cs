using Common;
using Explorer.Objects;

namespace Explorer.Camera
{
    /// <summary>
    /// A view onto the scene.
    /// </summary>
    public class Camera
    {
        #region public classes

        public class Settings
        {
            public bool doShowTrails = true;
        }

        #endregion

        #region public members

        public Settings settings = new Settings();

        public bool isUsingStereoscopic;

        public bool isLeftEye;

        public Camera stereoPartner;

        // Vertical field of view in degrees.
        public float fieldOfView = 60.0f;

        public Vector3d position;

        public SystemObject lookTarget;

        #endregion
    }
}
