using System;
using System.IO;
using Oblerio.Dali.Access;

namespace DaliAccessExample
{
    /// <summary>
    /// Diffs and merges project files of the DALI access library.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "diff")
            {
                using (Stream oldFile = File.OpenRead(args[1]), newFile = File.OpenRead(args[2]), output = File.Create(args[3]))
                {
                    new ProjectFileDiffer().GetDifferences(oldFile, newFile, output);
                }

                Console.WriteLine("Differences written to {0}.", args[3]);
                return 0;
            }

            if (args.Length == 4 && args[0] == "merge")
            {
                using (Stream project = File.OpenRead(args[1]), diff = File.OpenRead(args[2]), output = File.Create(args[3]))
                {
                    new ProjectFileMerger().UpdateProjectData(project, diff, output);
                }

                Console.WriteLine("Merged project written to {0}.", args[3]);
                return 0;
            }

            Console.WriteLine("usage: DaliAccessExample diff OLD NEW OUT");
            Console.WriteLine("       DaliAccessExample merge PROJECT DIFF OUT");
            return 1;
        }
    }
}
