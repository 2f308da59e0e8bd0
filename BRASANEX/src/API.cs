namespace BRASANEX
{
    public static class API
    {
        /// <summary>
        /// The root of all data, in the terminal's common folder.
        /// </summary>
        public static string AllAPIPath()
        {
            return "{Common}/Files/brasanex.com/";
        }
    }
}
