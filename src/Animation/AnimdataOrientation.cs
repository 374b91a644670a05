using System;
using Common;

namespace Explorer.Animation
{
    /// <summary>
    /// A body's turn about its polar (z) axis at a constant period, at angle zero at J2000.
    /// </summary>
    public class AnimdataOrientation
    {
        #region lifetime

        public AnimdataOrientation(double period)
        {
            this.period = period;
        }

        #endregion

        #region public methods

        public void GetStateAtTime(ref State state, out bool isValid, double time)
        {
            double halfAngle = Math.PI * time / this.period;

            state.orientation = new Quaterniond(0.0, 0.0, Math.Sin(halfAngle), Math.Cos(halfAngle));
            isValid = true;
        }

        #endregion

        #region public classes

        public class State
        {
            public Quaterniond orientation;
        }

        #endregion

        #region private members

        private double period;

        #endregion
    }
}
