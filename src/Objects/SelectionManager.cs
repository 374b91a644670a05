namespace Explorer.Objects
{
    /// <summary>
    /// Holds the scene object that the user has selected.
    /// </summary>
    public class SelectionManager
    {
        #region public static methods

        public static SelectionManager Get()
        {
            return instance;
        }

        #endregion

        #region public members

        public SystemObject selected;

        #endregion

        #region private members

        private static SelectionManager instance = new SelectionManager();

        #endregion
    }
}
