namespace Nano5dAddIn
{
    public static class Constants
    {
        /// <summary>
        /// The product's name, as the add-in's messages and windows show it.
        /// </summary>
        public const string ProductName = "5D Смета";
    }
}
