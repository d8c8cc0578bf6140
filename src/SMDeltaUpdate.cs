/*
 * Fetches build listings and checksum manifests from a remote file server and deserializes the
 * JSON into the data classes here. GetLatestName reads a plain-text build index for a branch and
 * takes the last field of its last non-empty line as the newest build directory.
 * GetLatestChecksums(string) joins that directory with rootURL to fetch its checksums.json. The
 * BuildIndex overload instead uses the path of the last entry in builds. Each call makes its own
 * blocking download.
 */
using Newtonsoft.Json;
using System;

using System.Net;
public class Checksums
{
    public string entryfileversion { get; set; }
    public System.Collections.Generic.List<Entry> entries { get; set; }
}

public class Entry
{
    public string path { get; set; }
    public string size { get; set; }
    public string SHA1 { get; set; }
    public string MD5 { get; set; }
}

public class BuildIndex
{
    public string indexfileversion { get; set; }
    public string type { get; set; }
    public System.Collections.Generic.List<Build> builds { get; set; }
}

public class Build
{
    public string version { get; set; }
    public string build { get; set; }
    public string rawVersion { get; set; }
    public string path { get; set; }
}

internal class SMDeltaUpdate
{
    /// <summary>
    /// Base address that remote paths are appended to; it ends with "/", so appended relative paths
    /// need no extra separator.
    /// </summary>
    public static string rootURL = "http://files.star-made.org/";

    public static Checksums GetLatestChecksums(string branch)
    {
        string directory = GetLatestName(branch);

        //checksums.json
        string uri = string.Format("{0}{1}/{2}", rootURL, directory, "checksums.json");

        string Data = new WebClient().DownloadString(uri);
        Checksums checksums = JsonConvert.DeserializeObject<Checksums>(Data);


        return checksums;
    }

    public static string GetLatestName(string branch)
    {
        // The branch string is joined straight to the index file name with no separator added, and
        // empty lines are dropped by the split.
        string[] build_entries = new WebClient().DownloadString(string.Format("http://files.star-made.org/{0}buildindex", branch)).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        // The final line is taken as the newest build, and its last space-separated field is the
        // directory name.
        string[] lastRow = build_entries[build_entries.Length - 1].Split(' ');

        string directory = lastRow[lastRow.Length-1].Replace("\n", string.Empty);

        return directory;
    }

    public static Checksums GetLatestChecksums(BuildIndex BI)
    {
        // Takes the last build in the list as the newest; an empty builds list makes the index
        // negative and throws.
        string uri = SMDeltaUpdate.rootURL + BI.builds[BI.builds.Count - 1].path;

        string Data = new WebClient().DownloadString(uri);
        Checksums checksums = JsonConvert.DeserializeObject<Checksums>(Data);

        return checksums;
    }

    public static BuildIndex GetBuildIndex(string branch)
    {
        string Data = new WebClient().DownloadString(string.Format("http://files.star-made.org/{0}buildindex.json",branch));
        Data = Data.Replace(Environment.NewLine, string.Empty); //Remove line breaks

        try
        {
            BuildIndex result = JsonConvert.DeserializeObject<BuildIndex>(Data);
            return result;
        }
        catch (Exception)
        {
            throw;
        }
        
        
    }
}
