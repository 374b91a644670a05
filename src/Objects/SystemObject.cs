/*
 * A scene node. Update picks one position source for the current clock time and places the node at
 * that source's parent body plus the interpolated offset, then updates its components.
 * PostCameraUpdate records the node's distance for that camera and passes the camera on to the
 * components. Parents must be updated before children in a frame, because a child reads its parent
 * body's worldPosition as it stands at that moment.
 */
using System.Collections.Generic;
using Common;
using Common.Time;
using Explorer.Animation;
using Explorer.Camera;

namespace Explorer.Objects
{
    /// <summary>
    /// A node of the scene: a body or an object placed relative to its parent body.
    /// </summary>
    public class SystemObject
    {
        #region lifetime

        public SystemObject(SystemObject parent, string id)
        {
            this.parent = parent;
            this.id = id;
        }

        #endregion

        #region public methods

        public BaseSpheroidBody GetSpheroidBody()
        {
            // The first spheroid body in component order wins; null when there is none.
            foreach (Component component in this.components)
            {
                if (component is BaseSpheroidBody)
                {
                    return (BaseSpheroidBody)component;
                }
            }

            return null;
        }

        /// <summary>
        /// Places the object from the enabled position source that covers the current time, the one
        /// with the latest coverage start, then updates its components.
        /// </summary>
        public void Update()
        {
            double currentTime = TimeManager.Get().time;
            AnimdataPosition animdataPosition = null;

            // The scan runs from the end and replaces only on a strictly later start, so of two
            // covering sources with equal starts the later one in the array is kept. With sources
            // covering [0, 1000] and [500, 2000] at 700 s, the second wins.
            for (int i = this.positionAnimationSources.Length - 1; i >= 0; i--)
            {
                AnimdataPosition source = this.positionAnimationSources[i];

                if (source.isEnabled &&
                    currentTime >= source.GetCoverageStart() &&
                    currentTime <= source.GetCoverageEnd() &&
                    (animdataPosition == null || animdataPosition.GetCoverageStart() < source.GetCoverageStart()))
                {
                    animdataPosition = source;
                }
            }

            // With no covering source, worldPosition keeps the value from the last frame that had
            // one.
            this.animationIsActive = animdataPosition != null;

            if (this.animationIsActive)
            {
                bool isValid;
                // isValid can be ignored: the source was chosen only when the time lies within its
                // coverage, the same bounds it checks.
                animdataPosition.GetStateAtTime(ref this.positionState, out isValid, currentTime);
                this.worldPosition = animdataPosition.GetParentBody().worldPosition + this.positionState.position;
            }

            foreach (Component component in this.components)
            {
                // Components run after the placement, so they see this frame's position.
                component.Update();
            }
        }

        public void PostCameraUpdate(Camera.Camera explorerCamera)
        {
            this.distanceToCamera[explorerCamera] = (this.worldPosition - explorerCamera.position).magnitude;

            foreach (Component component in this.components)
            {
                component.PostCameraUpdate(explorerCamera);
            }
        }

        #endregion

        #region public members

        public string id;

        public SystemObject parent;

        public Vector3d worldPosition;

        public AnimdataPosition[] positionAnimationSources = new AnimdataPosition[0];

        public AnimdataOrientation orientationAnimationSource;

        public bool isSuppressedCompletely;

        public bool animationIsActive;

        public DependentState<bool> isSuppressed = new DependentState<bool>(false);

        public DependentState<bool> isHighlighted = new DependentState<bool>(false);

        public DependentState<double> distanceToCamera = new DependentState<double>(0.0);

        public List<Component> components = new List<Component>();

        #endregion

        #region private members

        /// <summary>
        /// One state object is reused every frame; GetStateAtTime overwrites its fields.
        /// </summary>
        private AnimdataPosition.State positionState = new AnimdataPosition.State();

        #endregion
    }
}
