using Costura;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SMUpdater
{
    class Program
    {
        public static List<DownloadListEntry> filesToDownload = new List<DownloadListEntry>();
        public static string branch = "release"; //Downloads release build by default
        public static string latestName;
        public static bool force = false;

        public class DownloadListEntry
        {
            public string localPath;
            public string remotePath;
        }

        /// <summary>
        /// Must run before any Json.NET type is used, because that library is loaded from embedded
        /// resources.
        /// </summary>
        static void Main(string[] args)
        {
            AssemblyLoader.Attach();

            if (args.Length == 0)
            {
                Console.WriteLine("Usage: SMUpdater.exe <update path>/ [branch=NAME] [force]");
                return;
            }

            //Arg[0] will be update path to make it easy to point to another directory
            string updatePath = args[0];

            //Other args carry miscellaneous options
            for (int i = 0; i < args.Length; i++)
            {
                // The loop starts at 0, so the update path itself is also matched against the
                // options.
                string item = args[i];
                if (item.Contains("branch="))
                {
                    // The value is placed straight in front of "buildindex" in the URL, so it must
                    // carry its own trailing slash. For example, "branch=pre/" requests
                    // "pre/buildindex".
                    branch = item.Replace("branch=", string.Empty);
                }
                else if (item.Equals("force"))
                {
                    force = true;
                }
            }

            //Get latest checksum list
            Checksums latestChecksums = SMDeltaUpdate.GetLatestChecksums(branch);


            //Get the latest/newest build directory
            latestName = SMDeltaUpdate.GetLatestName(branch);


            //Clear previous file list
            filesToDownload.Clear();

            // latestName must be set before this loop, because AddToDownloadList builds remote
            // URLs from it.
            Console.WriteLine("Verifying local files");

            for (int i = 0; i < latestChecksums.entries.Count; i++)
            {
                //The local location of the other file
                Entry entry = latestChecksums.entries[i];
                // entry.path starts with "./", so updatePath needs a trailing separator. For
                // example, "C:\SM\" + "./data/a" gives "C:\SM\./data/a".
                string filePath = updatePath + entry.path;
                // Appending "./" makes GetFullPath yield the update directory with a trailing
                // separator. Entries resolving outside it are skipped.
                if (!Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(updatePath + "./")))
                    continue; //Never write outside the update path

                //Check if the locat file exists
                if (!File.Exists(filePath)|| force) //Doesnt exist - download it - else see if file data is the same
                {
                    AddToDownloadList(entry, filePath);
                }
                else
                {
                    //Does exist - check if the files md5 is the same
                    string localMD5Hash = GetMD5HashFromFile(filePath);
                    // Ordinal, case-sensitive comparison against the lower-case digest from
                    // GetMD5HashFromFile.
                    if (!localMD5Hash.Equals(entry.MD5))
                    {
                        AddToDownloadList(entry, filePath);
                    }
                }
                // i is read before it advances, so progress stops short of 100%. For example, 3
                // entries print 0.00, 33.33 and 66.67.
                Console.WriteLine(string.Format("Verifying - {0}%",(((float)i/latestChecksums.entries.Count)*100).ToString("0.00")));
            }

            //If files need to be dowloaded - download them async
            if (filesToDownload.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine(string.Format("{0} Files need updating", filesToDownload.Count));
                Console.WriteLine();
                // Every download starts at once with no limit. Wait rethrows any failure wrapped
                // in an AggregateException.
                var tasks = DownloadMultipleFilesAsync(filesToDownload);

                tasks.Wait();
                Console.WriteLine();
                Console.WriteLine(string.Format("[{0}] Update complete",branch));
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine(string.Format("Verified local files. All files present and correct"));
            }
        }

        static void AddToDownloadList(Entry entry, string filePath)
        {
            // These two entries are never downloaded, even when missing or when force is set.
            if (entry.path == "./checksums.json" || entry.path == "./StarMade-dedicated-server-windows.bat")
                return; //Dont add the checsums entry to the download

            filesToDownload.Add(new DownloadListEntry()
            {
                remotePath = SMDeltaUpdate.rootURL + latestName + entry.path.Substring(1), //Remove the first '.'
                localPath = filePath
            });
        }

        static async Task DownloadFileAsync(DownloadListEntry fileToDownload)
        {
            using (WebClient webClient = new WebClient())
            {
                //Create base directory is it doesnt exist
                if (!Directory.Exists(Path.GetDirectoryName(fileToDownload.localPath)))
                {
                    // CreateDirectory also creates any missing parent directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(fileToDownload.localPath));
                }

                await webClient.DownloadFileTaskAsync(new Uri(fileToDownload.remotePath), fileToDownload.localPath);

                Console.WriteLine("Downloaded " + Path.GetFileName(fileToDownload.localPath));
            }
        }

        static async Task DownloadMultipleFilesAsync(List<DownloadListEntry> downloadList)
        {
            await Task.WhenAll(downloadList.Select(fileToDownload => DownloadFileAsync(fileToDownload)));
        }


        protected static string GetMD5HashFromFile(string fileName)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    // Produces 32 lower-case hex characters with the dashes removed.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
                }
            }
        }
    }
}
