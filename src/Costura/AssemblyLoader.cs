/*
 * Resolves assembly load requests from copies embedded as manifest resources in the executing
 * assembly. Attach hooks ResolveAssembly into the current AppDomain's AssemblyResolve event once.
 * Each request is checked in this order: a shared cache of earlier misses, assemblies already
 * loaded in the domain, then the static name-to-resource maps. Embedded images are inflated into
 * memory and loaded, with symbols when a symbol resource exists. The miss cache is shared across
 * threads under a lock.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Threading;

    static class AssemblyLoader
    {
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name string; entries are only added, so a later request for
        /// the same string returns null at once.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keys are lower-case simple names, prefixed with a culture name for satellite assemblies,
        /// mapped to the resource holding the assembly image.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same keys as assemblyNames; a key missing here just means the assembly loads
        /// without symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys must be lower case because ReadFromEmbeddedResources lowercases the requested name
        /// before lookup; only one entry here has symbols.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("microsoft.aspnet.signalr.core", "costura.microsoft.aspnet.signalr.core.dll.compressed");
            symbolNames.Add("microsoft.aspnet.signalr.core", "costura.microsoft.aspnet.signalr.core.pdb.compressed");
            assemblyNames.Add("microsoft.owin.cors", "costura.microsoft.owin.cors.dll.compressed");
            assemblyNames.Add("microsoft.owin.diagnostics", "costura.microsoft.owin.diagnostics.dll.compressed");
            assemblyNames.Add("microsoft.owin", "costura.microsoft.owin.dll.compressed");
            assemblyNames.Add("microsoft.owin.host.httplistener", "costura.microsoft.owin.host.httplistener.dll.compressed");
            assemblyNames.Add("microsoft.owin.hosting", "costura.microsoft.owin.hosting.dll.compressed");
            assemblyNames.Add("microsoft.owin.security", "costura.microsoft.owin.security.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("owin", "costura.owin.dll.compressed");
            assemblyNames.Add("system.web.cors", "costura.system.web.cors.dll.compressed");
            assemblyNames.Add("topshelf", "costura.topshelf.dll.compressed");
        }

        /// <summary>
        /// A null culture becomes the empty string, so it compares equal to the neutral culture,
        /// whose Name is also empty.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches loaded assemblies on simple name and culture only, ignoring case; version and
        /// public key are not compared, so any loaded version satisfies the request.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom", Justification = "Required to load the assembly from memory")]
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if ((string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)) 
                    && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Names ending in .compressed are inflated with Deflate into a MemoryStream rewound to 0,
        /// so the caller can read it from the start and use its Length; other names return the raw
        /// resource stream.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memory = new MemoryStream();
                    CopyTo(deflateStream, memory);
                    memory.Position = 0;
                    return memory;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Example: a neutral request for Newtonsoft.Json gives the key newtonsoft.json and the
        /// resource costura.newtonsoft.json.dll.compressed, with no symbols; a request with culture
        /// fr would look up fr.newtonsoft.json instead.
        /// </summary>
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                // With no assembly resource, the symbol map is not consulted and the caller
                // records a miss.
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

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

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.Load", Justification = "Required to load the assembly from memory")]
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

            var resourceAssembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (resourceAssembly == null)
            {
                // The miss is recorded before the fallback load below, so if that load raises
                // AssemblyResolve again for the same name, the handler returns null at once
                // instead of recursing.
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // Retargetable references are passed to the runtime's normal Assembly.Load; its
                // result, or its exception, becomes this handler's outcome.
                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    resourceAssembly = Assembly.Load(name);
                }
            }

            return resourceAssembly;
        }

        static int isAttached;

        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first call, which sees 0,
        /// subscribes the handler; later calls return without adding a second subscription.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
