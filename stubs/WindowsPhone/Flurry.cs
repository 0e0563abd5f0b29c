// Stand-in for FlurryWP7SDK, an analytics service that cannot be reached here: a plain stand-in
// that records nothing.
namespace FlurryWP7SDK
{
    public static class Api
    {
        /// <summary>
        /// Starts an analytics session; here it does nothing.
        /// </summary>
        public static void StartSession(string apiKey)
        {
        }
    }
}
