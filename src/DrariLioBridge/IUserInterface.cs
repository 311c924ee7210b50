namespace DrariLioBridge
{
    /// <summary>
    /// Feedback toward the program that hosts the bridge (the tray form implements it): the
    /// bridges and devices call it to tell the user what happens.
    /// </summary>
    public interface IUserInterface
    {
        /// <summary>
        /// timeout -1 asks for a blocking message box, 0 for the default balloon time, any other
        /// value for a balloon shown that many seconds; icon is "info", "warning" or "error".
        /// </summary>
        void NotifyUser(int timeout, string title, string text, string icon);
    }
}
