namespace Explorer
{
    /// <summary>
    /// The program's log, written to standard error.
    /// </summary>
    public class Console
    {
        #region public static methods

        public static Console Get()
        {
            return instance;
        }

        #endregion

        #region public methods

        /// <param name="showOnScreen">Whether the message also goes onto the screen's console
        /// overlay, which belongs to the renderer and is not part of this build.</param>
        public void Write(string message, bool showOnScreen)
        {
            System.Console.Error.WriteLine(message);
        }

        #endregion

        #region private members

        private static Console instance = new Console();

        #endregion
    }
}
