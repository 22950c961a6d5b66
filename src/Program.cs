using System;
using System.IO;

namespace TheGreyDreamTrainer
{
    internal static class Program
    {
        /// <summary>
        /// Prints the gallery and scene counts of the game folder given as the one argument. Bad
        /// input prints the reader's message to standard error and exits with 1.
        /// </summary>
        internal static int Main(string[] args)
        {
            try
            {
                int[] counts = SaveReader.ReadCounts(args.Length > 0 ? args[0] : null);
                Console.WriteLine("画廊: " + counts[0] + "/" + counts[2]);
                Console.WriteLine("场景: " + counts[1] + "/" + counts[3]);
                return 0;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
