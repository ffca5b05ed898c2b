namespace Dalraren.Servantt.Resources.SQLServer.SMOScript
{
    /// <summary>
    /// Starts the console flow of SMOScript.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return new SMOScript().Main(args);
        }
    }
}
