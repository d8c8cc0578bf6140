/*
 * Resolves assemblies the runtime cannot find by serving them from this assembly's embedded
 * resources. Once Attach hooks the app domain's AssemblyResolve event, ResolveAssembly first
 * returns any loaded assembly with the same name and culture. It then looks up a resource by
 * lowercase, culture-prefixed name, inflating ".compressed" resources and adding symbol data when
 * a matching symbol resource exists. Names that yield nothing are kept in a locked cache, so later
 * requests for them return null at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
internal static class AssemblyLoader
{
    /// <summary>
    /// Guards nullCache, because resolve events can be raised from several threads at once.
    /// </summary>
    static object nullCacheLock;
    /// <summary>
    /// Keys are the full requested names (e.Name) that found no embedded resource; the bool value
    /// itself is never read.
    /// </summary>
    static Dictionary<string, bool> nullCache;
    /// <summary>
    /// Maps lowercase, optionally culture-prefixed assembly names to manifest resource names;
    /// symbolNames uses the same keys for symbol resources.
    /// </summary>
    static Dictionary<string, string> assemblyNames;
    static Dictionary<string, string> symbolNames;

    /// <summary>
    /// A null culture maps to "", so a neutral request matches a loaded assembly whose culture name
    /// is also empty.
    /// </summary>
    static string CultureToString(System.Globalization.CultureInfo culture)
    {
        if (culture == null)
        {
            return "";
        }
        return culture.Name;

    }

    static Assembly ReadExistingAssembly(AssemblyName name)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var assemblyName = assembly.GetName();

            // Compares only simple name and culture, ignoring case and version, so any loaded
            // version satisfies the request.
            if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
            {
                return assembly;
            }
        }

        return null;
    }

    static void CopyTo(Stream source, Stream destination)
    {
        var buffer = new byte[81920];
        int read;

        while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
        {
            destination.Write(buffer, 0, read);
        }
    }


    static Stream LoadStream(string fullName)
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        // A compressed resource is inflated fully into a MemoryStream rewound to 0, so callers can
        // read Length after the source streams are disposed here.
        if (fullName.EndsWith(".compressed"))
        {
            using (var gzipStream = executingAssembly.GetManifestResourceStream(fullName))
            using (var deflateStream = new DeflateStream(gzipStream, CompressionMode.Decompress))
            {
                var memStream = new MemoryStream();
                CopyTo(deflateStream, memStream);
                memStream.Position = 0;
                return memStream;
            }
        }

        return executingAssembly.GetManifestResourceStream(fullName);
    }

    static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
    {
        string resourceName;
        if (resourceNames.TryGetValue(name, out resourceName))
        {
            return LoadStream(resourceName);
        }

        return null;
    }

    /// <summary>
    /// Sizes the buffer from stream.Length, so it needs a stream with a known length like those
    /// LoadStream returns.
    /// </summary>
    static byte[] ReadStream(Stream stream)
    {
        var buffer = new byte[stream.Length];
        stream.Read(buffer, 0, buffer.Length);
        return buffer;
    }


    static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
    {
        // For example, a request for "Foo" with culture "de" looks up key "de.foo"; without a
        // culture the key is just "foo".
        var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
        if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
        {
            assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
        }

        byte[] assemblyData;
        using (var stream = LoadStream(assemblyNames, assemblyName))
        {
            if (stream == null)
            {
                return null;
            }

            assemblyData = ReadStream(stream);
        }

        // Symbol data is optional; without it the assembly is loaded from its bytes alone.
        using (var stream = LoadStream(symbolNames, assemblyName))
        {
            if (stream != null)
            {
                var symbolData = ReadStream(stream);
                return Assembly.Load(assemblyData, symbolData);
            }
        }

        return Assembly.Load(assemblyData);
    }
    public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
    {
        lock (nullCacheLock)
        {
            if (nullCache.ContainsKey(e.Name))
            {
                return null;
            }
        }

        var name = new AssemblyName(e.Name);
        var existingAssembly = ReadExistingAssembly(name);
        if (existingAssembly != null)
        {
            return existingAssembly;
        }

        var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

        if (assembly == null)
        {
            lock (nullCacheLock)
            {
                // Only misses in the embedded tables are cached; a match among loaded assemblies
                // returns before this.
                nullCache[e.Name] = true;
            }

            // A retargetable name with no embedded copy falls back to an ordinary load by name.
            if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
            {
                return Assembly.Load(name);
            }
        }
        return assembly;
    }


    static AssemblyLoader()
    {
        nullCacheLock = new object();
        nullCache = new Dictionary<string, bool>();
        assemblyNames = new Dictionary<string, string>();
        symbolNames = new Dictionary<string, string>();

        assemblyNames.Add("costura", "costura.costura.dll.compressed");
        assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
    }
    static int isAttached;
    public static void Attach()
    {
        // Exchange makes attaching idempotent: only the first call sees 0 and subscribes, so the
        // handler is never added twice.
        if (Interlocked.Exchange(ref isAttached, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
    }
}
}
