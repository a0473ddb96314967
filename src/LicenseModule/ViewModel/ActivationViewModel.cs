namespace Shop.Shared.CommonObjects.ViewModel
{
    /// <summary>What the activation window posts to the licence server, and what the server answers.</summary>
    public class ActivationViewModel
    {
        public string ActivationKey { get; set; }
        /// <summary>
        /// This is set only by the server's answer, and the window accepts only when it is true.
        /// </summary>
        public bool IsActivated { get; set; }
        public string Message { get; set; }
    }
}
