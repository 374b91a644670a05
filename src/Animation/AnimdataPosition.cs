using System;
using Common;
using Explorer.Objects;

namespace Explorer.Animation
{
    /// <summary>
    /// An object's position relative to its parent body, from time-ordered samples.
    /// </summary>
    public class AnimdataPosition
    {
        #region lifetime

        public AnimdataPosition(SystemObject parentBody, double[] times, Vector3d[] positions)
        {
            this.parentBody = parentBody;
            this.times = times;
            this.positions = positions;
        }

        #endregion

        #region public methods

        public double GetCoverageStart()
        {
            return this.times[0];
        }

        public double GetCoverageEnd()
        {
            return this.times[this.times.Length - 1];
        }

        public SystemObject GetParentBody()
        {
            return this.parentBody;
        }

        /// <summary>
        /// The position interpolated linearly between the samples around the time, the velocity the
        /// slope between them; not valid outside the coverage.
        /// </summary>
        public void GetStateAtTime(ref State state, out bool isValid, double time)
        {
            isValid = time >= this.GetCoverageStart() && time <= this.GetCoverageEnd();

            if (!isValid)
            {
                return;
            }

            int index = Array.BinarySearch(this.times, time);
            // Between samples the one before is taken; the last sample belongs to the last interval.
            index = Math.Min(index < 0 ? ~index - 1 : index, this.times.Length - 2);
            double duration = this.times[index + 1] - this.times[index];
            Vector3d difference = this.positions[index + 1] - this.positions[index];

            state.velocity = difference * (1.0 / duration);
            state.position = this.positions[index] + state.velocity * (time - this.times[index]);
        }

        #endregion

        #region public classes

        public class State
        {
            public Vector3d position;
            public Vector3d velocity;
        }

        #endregion

        #region public members

        public bool isEnabled = true;

        #endregion

        #region private members

        private SystemObject parentBody;

        private double[] times;

        private Vector3d[] positions;

        #endregion
    }
}
