namespace BRASANEX
{
    public static class Session
    {
        /// <summary>
        /// The terminal's data folder, which stands for "{Data}" in a path. Set by the host.
        /// </summary>
        public static string DataFolder = "";

        /// <summary>
        /// The terminal's common folder, which stands for "{Common}" in a path. Set by the host.
        /// </summary>
        public static string CommonFolder = "";

        /// <summary>
        /// Replaces the "{Data}" and "{Common}" placeholders with the host's folders. A path
        /// without a placeholder is returned as it is, so a resolved path can be resolved again.
        /// </summary>
        public static string FullPath(string path)
        {
            return path.Replace("{Data}", DataFolder).Replace("{Common}", CommonFolder);
        }
    }
}
