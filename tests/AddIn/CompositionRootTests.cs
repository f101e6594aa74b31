/*
 * Finds every interface the add-in's source asks for through the generic ResolveDependency call,
 * then resolves each one inside a separate application domain and asserts that none fails or gives
 * back two different instances. The test only collects interface names as strings. The Resolver
 * object is created in the new domain and reached through a remoting proxy, so the host start and
 * login binding it performs stay in that domain. The domain is unloaded even when an assertion
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CompositionRoot;
using ExcelStandIn;
using Workbook;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    public class CompositionRootTests
    {
        /// <summary>
        /// Resolves, in an application domain of its own, each service the add-in's code asks
        /// NinjectMapper for, and names those that fail.
        /// </summary>
        public class Resolver : MarshalByRefObject
        {
            /// <summary>
            /// Matches each name against the interface types of all loaded assemblies and invokes
            /// ResolveDependency twice through reflection. A name is reported when the call throws
            /// or when the two results are different objects.
            /// </summary>
            public string[] Unresolved(string[] typeNames)
            {
                ExcelHost.Start();
                ConsoleStandIns.Bind(new ConsoleLogin());
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                var unresolved = new List<string>();
                foreach (var name in typeNames)
                {
                    // Types from partly loaded assemblies can be null, hence the check. First
                    // throws when no interface has the name, and since that happens outside the
                    // try it ends the whole call instead of adding an entry.
                    var type = assemblies.SelectMany(Types).First(t => t != null && t.IsInterface && t.Name == name);
                    try
                    {
                        var resolve = typeof(NinjectMapper).GetMethod("ResolveDependency").MakeGenericMethod(type);
                        // != on object compares references, so two equal but separate instances
                        // still count as not a singleton.
                        if (resolve.Invoke(null, null) != resolve.Invoke(null, null)) unresolved.Add(name + " is not a singleton");
                    }
                    catch (Exception e)
                    {
                        // Invoke wraps the resolver's exception in a TargetInvocationException, so
                        // the inner message is the useful one.
                        unresolved.Add(name + ": " + (e.InnerException ?? e).Message);
                    }
                }
                return unresolved.ToArray();
            }

            /// <summary>
            /// Returns every type the assembly can load; when some fail,
            /// ReflectionTypeLoadException.Types holds null in their places.
            /// </summary>
            private static Type[] Types(Assembly assembly)
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    return e.Types;
                }
            }
        }

        [Fact]
        public void EveryServiceTheAddInAsksForIsResolvedAsASingleton()
        {
            // Walks four folders up from the test output folder to reach the add-in's source tree.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "VelreVia", "src");
            // Only calls written as ResolveDependency<I...> with a single word-character name are
            // captured; Distinct resolves each name once.
            var asked = Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"ResolveDependency<(I\w+)>").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToArray();
            // Guards against a scan that matches nothing, which would let the empty-result
            // assertion pass vacuously.
            Assert.Contains("IExcelProxy", asked);

            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // The add-in's config file is given to the new domain so that configuration reads
            // during resolution see its settings.
            var domain = AppDomain.CreateDomain("Resolve", null,
                new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(bin, "VelreVia.dll.config") });
            try
            {
                var resolver = (Resolver)domain.CreateInstanceAndUnwrap(typeof(Resolver).Assembly.FullName, typeof(Resolver).FullName);
                Assert.Empty(resolver.Unresolved(asked));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
