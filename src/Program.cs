/*
 * Converts between OLE compound files, read and written through OpenMcdf, and folder trees, and
 * merges entries between compound files. Main reads "--key value" pairs and dispatches on
 * "--model". "unpack" writes storages as directories and streams as files. "pack" does the
 * reverse. "copy" merges an input's tree into a new or existing output. "repair" rebuilds a file
 * from the input's full tree plus the sample's root-level streams. Each mode walks storages
 * recursively, then saves or commits and closes its compound files.
 */
using System;
using OpenMcdf;
using System.IO;
using System.Collections.Generic;

namespace hwptools2
{
    class Program
    {
        /// <summary>
        /// Returns the absolute path of name under folder, or null when it resolves outside folder,
        /// for example a name of "..\x" or an absolute path; an empty folder means the current
        /// directory.
        /// </summary>
        private static string ResolveEntryPath(string folder, string name)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            // The trailing separator stops sibling folders from matching: with baseDir "/tmp/out"
            // the prefix is "/tmp/out/", so "/tmp/outx/a" is rejected, as is "/tmp/out" itself.
            // The ordinal comparison is case-sensitive.
            string prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Mirrors storage into folder one level at a time: a sub-storage's directory is created
        /// before recursing into it, and streams become files, replacing any existing file because
        /// of FileMode.Create.
        /// </summary>
        private static void ExportOLEToFolder(string folder, CFStorage storage)
        {
            Action<CFItem> visitor = target =>
            {
                if (target.IsStorage)
                {
                    string path = ResolveEntryPath(folder, target.Name);
                    if (path == null)
                    {
                        Console.WriteLine("Skipped entry outside output folder: {0}", target.Name);
                        return;
                    }
                    Directory.CreateDirectory(path);
                    var s = target as CFStorage;
                    ExportOLEToFolder(path, s);
                }
                else if (target.IsStream)
                {
                    string path = ResolveEntryPath(folder, target.Name);
                    if (path == null)
                    {
                        Console.WriteLine("Skipped entry outside output folder: {0}", target.Name);
                        return;
                    }
                    byte[] data = (target as CFStream).GetData();
                    FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                    fs.Write(data);
                    fs.Close();
                }
                
                // Reached only for entries not skipped; a storage is logged after its recursion,
                // so its children print before it.
                Console.WriteLine("Name:{0},IsStream:{1}", target.Name, target.IsStream);
            };
            // Non-recursive visit; recursion is done by hand so each level gets its own output
            // folder.
            storage.VisitEntries(visitor, false);
        }

        /// <summary>
        /// Reverse of the export: each directory becomes a storage filled recursively, and each
        /// file becomes a stream holding its bytes. Only names and contents carry over.
        /// </summary>
        private static void PackOLEByFolder(CFStorage storage, string folder)
        {
            string[] dirs = Directory.GetDirectories(folder);
            foreach (string dir in dirs)
            {
                var name = Path.GetFileName(dir);
                var s = storage.AddStorage(name);
                PackOLEByFolder(s, dir);
            }
            
            string[] files = Directory.GetFiles(folder);
            foreach (string file in files)
            {
                var name = Path.GetFileName(file);
                var s = storage.AddStream(name);
                using FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Reads in 1024-byte chunks and copies each into an exact-size array, because
                // Append takes the whole array. A 2500-byte file appends 1024, 1024, then 452
                // bytes.
                byte[] buf = new byte[1024];
                int size = fs.Read(buf);
                while (size > 0)
                {
                    byte[] tmp = new byte[size];
                    Array.Copy(buf, tmp, size);
                    s.Append(tmp);
                    size = fs.Read(buf);
                }
            }
        }

        /// <summary>
        /// Merges srcStorage into dstStorage. Existing streams are overwritten with the source
        /// data, missing ones are added, and storages are reused or added and then filled
        /// recursively. Destination entries absent from the source are kept. needCopyChild false
        /// skips sub-storages at this level only; the recursive call uses the default true.
        /// </summary>
        private static void StorageCopyTo(CFStorage srcStorage, CFStorage dstStorage, bool needCopyChild=true)
        {
            Action<CFItem> visitor = target =>
            {
                if (target.IsStorage)
                {
                    if (!needCopyChild)
                        return;
                    var srcSubStorage = target as CFStorage;
                    CFStorage dstSubStorage;
                    if (!dstStorage.TryGetStorage(target.Name, out dstSubStorage))
                        dstSubStorage = dstStorage.AddStorage(target.Name);
                    StorageCopyTo(srcSubStorage, dstSubStorage);
                }
                else if (target.IsStream)
                {
                    var srcStream = target as CFStream;
                    CFStream dstStream;
                    if (!dstStorage.TryGetStream(target.Name, out dstStream))
                        dstStream = dstStorage.AddStream(target.Name);
                    dstStream.SetData(srcStream.GetData());
                }

                Console.WriteLine("Name:{0},IsStream:{1}", target.Name, target.IsStream);
            };
            srcStorage.VisitEntries(visitor, false);
        }

        /// <summary>
        /// The output starts empty and receives the input's whole tree. The sample's root-level
        /// streams then add to or overwrite same-named streams, and the sample's storages are
        /// ignored. Returns 0, or -1 after printing the exception message.
        /// </summary>
        private static int RepairHWP(string inFile, string outFile, string sampleFile)
        {
            try
            {
                var srcCompFile = new CompoundFile(inFile);
                var srcSampleCompFile = new CompoundFile(sampleFile);
                var outStorage = new CompoundFile();
                StorageCopyTo(srcCompFile.RootStorage, outStorage.RootStorage);
                StorageCopyTo(srcSampleCompFile.RootStorage, outStorage.RootStorage, false);
                
                outStorage.SaveAs(outFile);
                
                outStorage.Close();
                srcCompFile.Close();
                srcSampleCompFile.Close();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Pairs arguments by position: even indexes are keys and the next item is the value. An
        /// odd trailing item is dropped, and a repeated key keeps its last value. For example,
        /// "--input a.hwp --model unpack" gives --input=a.hwp and --model=unpack.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>();
            if (args.Length < 2)
                return arguments;
                
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                arguments[args[i]] = args[i + 1];
            }

            return arguments;
        }

        static int Main(string[] args)
        {
            int ret = 0;
            
            var arguments = Program.ParseArgs(args);
            // A missing --model yields "", which falls through to the usage branch.
            var mode = arguments.GetValueOrDefault("--model", "");
            var inputPath = arguments.GetValueOrDefault("--input", "");
            var outputPath = arguments.GetValueOrDefault("--output", "");
            // Without --sample, repair looks for sample.dat relative to the current directory.
            var samplePath = arguments.GetValueOrDefault("--sample", "sample.dat");
            
            if (mode == "unpack")
            {
                var inputHWPFile = new CompoundFile(inputPath);
                ExportOLEToFolder(outputPath, inputHWPFile.RootStorage);
                inputHWPFile.Close();
            }
            else if (mode == "pack")
            {
                var cFile = new CompoundFile();
                PackOLEByFolder(cFile.RootStorage, inputPath);
                cFile.SaveAs(outputPath);
                cFile.Close();
            }
            else if (mode == "repair")
            {
                ret = RepairHWP(inputPath, outputPath, samplePath);
            }
            else if (mode == "copy")
            {
                var srcCFile = new CompoundFile(inputPath);
                var outFileExist = File.Exists(outputPath);
                // An existing output is opened in Update mode and changed in place by Commit;
                // otherwise a new file is written by SaveAs.
                var dstCFile = outFileExist ? new CompoundFile(outputPath, CFSUpdateMode.Update, CFSConfiguration.Default) : new CompoundFile();
                StorageCopyTo(srcCFile.RootStorage, dstCFile.RootStorage);
                if (outFileExist)
                    dstCFile.Commit();
                else
                    dstCFile.SaveAs(outputPath);
                dstCFile.Close();
                srcCFile.Close();
            }
            else
            {
                Console.WriteLine("usage: hwptools2 --input inputfile.hwp --output out.hwp --sample sample.hwp --model repair ");
                Console.WriteLine("    --input Enter a file or folder name; In \"pack\" mode, this is a file");
                Console.WriteLine("    --output Output a file or folder; In \"unpack\" mode, this is a file");
                Console.WriteLine("    --sample Sample file; This parameter is valid in \"repair\" mode");
                Console.WriteLine("    --model Processing mode. repair, copy, unpack, and pack are optional.");

                // Exit codes: 2 for an unknown mode and -1 for a failed repair, while exceptions
                // in the other modes propagate out of Main.
                ret = 2;
            }

            return ret;
        }
    }
}
