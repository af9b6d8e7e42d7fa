/*
 * A command-line front end with three verbs. "diff" writes the differences between two project
 * files to an output file, and "merge" applies such a differences file to a project. "write" sends
 * a project, optionally with a differences file, to the controller at an IP address and can then
 * save the merged project. Argument counts are checked per verb, and any other form prints the
 * usage text and returns 1.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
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
                // All three streams are closed when the block ends, even if GetDifferences throws.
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

            // The optional arguments are positional: with three arguments there is no diff, and
            // OUT at index 4 can only be given together with DIFF at index 3.
            if (args.Length >= 3 && args.Length <= 5 && args[0] == "write")
            {
                var writer = new ParameterWriter();
                // When no diff is given, the stream is null; a using block accepts null and simply
                // skips disposing it.
                using (Stream project = File.OpenRead(args[2]), diff = args.Length > 3 ? File.OpenRead(args[3]) : null)
                {
                    // IPAddress.Parse throws on a malformed controller address.
                    // CancellationToken.None means the write cannot be cancelled.
                    writer.WriteParameter(IPAddress.Parse(args[1]), project, new ConsoleProgress(), CancellationToken.None, diff);
                }

                if (args.Length > 4)
                {
                    // The merged project is read only after WriteParameter has returned, and both
                    // streams are closed afterwards.
                    using (Stream merged = writer.GetMergedProjectStream(), output = File.Create(args[4]))
                    {
                        merged.CopyTo(output);
                    }

                    Console.WriteLine("Merged project written to {0}.", args[4]);
                }

                return 0;
            }

            Console.WriteLine("usage: DaliAccessExample diff OLD NEW OUT");
            Console.WriteLine("       DaliAccessExample merge PROJECT DIFF OUT");
            Console.WriteLine("       DaliAccessExample write CONTROLLER PROJECT [DIFF] [OUT]");
            return 1;
        }

        /// <summary>
        /// Prints the progress reports of a write down to each device.
        /// </summary>
        private class ConsoleProgress : IProgressReporter
        {
            public ProgressReportGranularity ProgressReportGranularity
            {
                get { return ProgressReportGranularity.Device; }
            }

            public void Report(WriteProgressValue value)
            {
                // A report prints as, for example, "[3/10] Module 1 done.".
                Console.WriteLine("[{0}/{1}] {2}", value.WrittenParameters, value.TotalParameters, value.Message);
            }
        }
    }
}
