/*
 * Fixed category names held as string constants, so call sites share one spelling.
 */
#pragma warning disable

namespace App.Logging
{
    public static class Categories
    {
        public const string Authentication = "Authentication";
        public const string Checker = "Checker";
        public const string Lifecycle = "Lifecycle";
        public const string Network = "Network";
        public const string Platform = "Platform";
        public const string Security = "Security";
        public const string Startup = "Startup";
        public const string State = "State";
        /// <summary>
        /// The value is upper-case and does not match the member name's casing.
        /// </summary>
        public const string Ui = "UI";
    }
}
