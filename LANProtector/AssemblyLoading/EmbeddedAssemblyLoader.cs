/*
 * Answers the app domain's failed assembly lookups from resources embedded in this assembly: after
 * Initialize hooks AssemblyResolve, each request is served from a cache keyed by simple name, or
 * read from a resource named that name plus ".dll".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AssemblyLoading
{
	static class EmbeddedAssemblyLoader
	{
		static readonly Dictionary<string, Assembly> loadedAssemblies = new Dictionary<string, Assembly>();

		internal static void Initialize()
		{
			AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
		}

		static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
		{
			string name = new AssemblyName(args.Name).Name;
			lock (loadedAssemblies)
			{
				Assembly assembly;
				if (loadedAssemblies.TryGetValue(name, out assembly))
				{
					return assembly;
				}
				using (Stream stream = typeof(EmbeddedAssemblyLoader).Assembly.GetManifestResourceStream(name + ".dll"))
				{
					if (stream == null)
					{
						return null;
					}
					byte[] image = new byte[stream.Length];
					stream.Read(image, 0, image.Length);
					assembly = Assembly.Load(image);
				}
				// The cache lets repeat requests return one Assembly instead of loading the bytes
				// again.
				loadedAssemblies[name] = assembly;
				return assembly;
			}
		}
	}
}
