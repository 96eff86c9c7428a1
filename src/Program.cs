/*
 * Builds a LogReader and runs it only if its construction reported Success.
 */
namespace AppAccessLog
{
    static class Program
    {
        static void Main(string[] args)
        {
            LogReader logReader = new LogReader();
            if (logReader.Success)
            {
                logReader.Run();
            }
        }
    }

}
