/*
 * Loads the differences file named first and prints each module with its devices. For each device
 * it prints the XML attributes of every change, then the groups and scenes with their member ids,
 * and finally the total change count. The output file is produced by Save from the loaded object,
 * so it is a re-serialization rather than a byte copy of the input.
 */
using System;
using System.IO;
using System.Linq;
using Oblerio.Dali.DaliDifferencesFile;

namespace DifferencesFileExample
{
    /// <summary>
    /// Loads the differences file given first, prints its modules and change count, and saves it to
    /// the second path.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: DifferencesFileExample.exe DIFFERENCES_FILE COPY_FILE");
                return 1;
            }

            var file = new DaliDifferencesFile();
            using (var input = File.OpenRead(args[0]))
            {
                // The input stream is closed right after Load, before anything is printed.
                file.Load(input);
            }

            foreach (var module in file.Modules)
            {
                // A module without a change prints "none".
                Console.WriteLine($"Module {module.LogicalIndex}: change {module.Change?.ToString() ?? "none"}, last id {module.LastId}");
                foreach (var device in module.Devices)
                {
                    Console.WriteLine($"  {device.BaseTypeName} {device.Id}");
                    foreach (var change in device.Changes)
                    {
                        // The change's own XML attributes name its type and values.
                        Console.WriteLine($"    {string.Join(" ", change.GetElement().Attributes())}");
                    }
                }

                foreach (var group in module.Groups)
                {
                    // Members are listed by id, for example "devices 3, 7", and an empty group
                    // prints nothing after "devices".
                    Console.WriteLine($"  Group {group.Index} \"{group.Name}\": devices {string.Join(", ", group.Devices.Select(d => d.Id))}");
                }

                foreach (var scene in module.Scenes)
                {
                    Console.WriteLine($"  Scene {scene.Index} \"{scene.Name}\": devices {string.Join(", ", scene.Devices.Select(d => d.Id))}");
                }
            }

            Console.WriteLine($"TotalChangeCount: {file.TotalChangeCount}");

            // File.Create overwrites any existing file at the second path.
            using (var output = File.Create(args[1]))
            {
                file.Save(output);
            }

            Console.WriteLine($"Saved to {args[1]}");
            return 0;
        }
    }
}
