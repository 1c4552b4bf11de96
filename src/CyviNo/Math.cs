namespace CyviNo
{
    public static class Math
    {
        /// <summary>
        /// Whole percent of value out of total; 0 when the total is 0.
        /// </summary>
        public static int Percentage(long value, long total)
        {
            if (total == 0)
            {
                return 0;
            }
            return (int)(value * 100 / total);
        }
    }
}
