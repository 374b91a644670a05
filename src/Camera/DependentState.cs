/*
 * Maps each camera object to its own value in a dictionary; reading for a camera that was never
 * written gives the default from construction, and the read stores nothing.
 */
using System.Collections.Generic;

namespace Explorer.Camera
{
    /// <summary>
    /// A value kept per camera; a camera that has none set reads the default.
    /// </summary>
    public class DependentState<T>
    {
        #region lifetime

        public DependentState(T defaultValue)
        {
            this.defaultValue = defaultValue;
        }

        #endregion

        #region public members

        public T this[Camera explorerCamera]
        {
            get
            {
                T value;
                // A null camera throws ArgumentNullException, as Dictionary does for a null key,
                // on reading as on writing.
                return this.values.TryGetValue(explorerCamera, out value) ? value : this.defaultValue;
            }
            set
            {
                this.values[explorerCamera] = value;
            }
        }

        #endregion

        #region private members

        private T defaultValue;

        private Dictionary<Camera, T> values = new Dictionary<Camera, T>();

        #endregion
    }
}
