namespace SolnoRen.BOL.Interfaces
{
    /// <summary>
    /// This is the interface for all classes that are internally registered in the app that need Init and Dispose methods called during the app lifecycle
    /// Init will be called whenever the app has started up new, or we are simply taking over the memory again after being backgrounded.
    /// Dispose will be called when the app is exiting or we just want to wipe out our memory footprint when the app is backgrounded, etc. 
    /// </summary>
    public interface ILocalStorage
    {
        /// <summary>
        /// Called on fresh start or when resuming from the background.
        /// </summary>
        void Init();

        /// <summary>
        /// Called on exit or to release memory when the app is backgrounded.
        /// </summary>
        void Dispose();
    }
}
