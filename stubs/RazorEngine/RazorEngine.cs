// Stand-in for the RazorEngine template library (namespaces RazorEngine, RazorEngine.Templating,
// RazorEngine.Configuration, RazorEngine.Compilation), which is not served here. Written from the project's callers
// only (src/EmailNotification.cs): the members it calls, working, handing the templates on to RazorLight.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using RazorLight;

namespace RazorEngine
{
    /// <summary>
    /// The process-wide template service.
    /// </summary>
    public static class Engine
    {
        private static IRazorEngineService razor;

        /// <summary>
        /// The service templates are added to and run on. Until one is set, a service with the default
        /// configuration is made on first use.
        /// </summary>
        public static IRazorEngineService Razor
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return razor ?? (razor = new RazorLightService(new TemplateServiceConfiguration(), Assembly.GetCallingAssembly()));
            }
            set
            {
                razor = value;
            }
        }
    }
}

namespace RazorEngine.Configuration
{
    /// <summary>
    /// Options for a new template service.
    /// </summary>
    public class TemplateServiceConfiguration
    {
        public bool Debug { get; set; }

        /// <summary>
        /// Gives the assemblies templates are compiled against, beside those of the calling assembly.
        /// </summary>
        public IReferenceResolver ReferenceResolver { get; set; }
    }
}

namespace RazorEngine.Templating
{
    public static class RazorEngineService
    {
        /// <summary>
        /// Makes a template service with its own empty cache. Templates compile against the calling assembly's
        /// references and those the configuration's resolver gives.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IRazorEngineService Create(TemplateServiceConfiguration config)
        {
            return new RazorLightService(config, Assembly.GetCallingAssembly());
        }
    }

    public interface IRazorEngineService
    {
        /// <summary>True when the template of this key was compiled for this model type.</summary>
        bool IsTemplateCached(string key, Type modelType);

        /// <summary>Adds the template source under the key.</summary>
        void AddTemplate(string key, string templateSource);

        /// <summary>Compiles the added template with its Model typed as modelType, and caches it.</summary>
        void Compile(string key, Type modelType);

        /// <summary>Renders the template with the model, compiling it first when needed. Output is HTML-encoded
        /// unless written with @Raw(...).</summary>
        string Run(string key, Type modelType, object model);
    }

    /// <summary>
    /// A template service on one RazorLight engine with in-memory templates and a memory cache.
    /// </summary>
    internal class RazorLightService : IRazorEngineService
    {
        private readonly RazorLightEngine engine;
        private readonly ConcurrentDictionary<string, string> sources = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, Type> compiled = new ConcurrentDictionary<string, Type>();

        internal RazorLightService(TemplateServiceConfiguration config, Assembly operatingAssembly)
        {
            RazorLightEngineBuilder builder = new RazorLightEngineBuilder()
                .UseNoProject()
                .UseMemoryCachingProvider()
                .SetOperatingAssembly(operatingAssembly)
                .EnableDebugMode(config.Debug);
            if (config.ReferenceResolver != null)
            {
                MetadataReference[] references = config.ReferenceResolver.GetReferences(new TypeContext(), null)
                    .Select(r => r.Location)
                    .Where(l => !string.IsNullOrEmpty(l))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(l => (MetadataReference)MetadataReference.CreateFromFile(l))
                    .ToArray();
                builder.AddMetadataReferences(references);
            }
            engine = builder.Build();
        }

        public bool IsTemplateCached(string key, Type modelType)
        {
            Type compiledType;
            return compiled.TryGetValue(key, out compiledType) && compiledType == modelType;
        }

        public void AddTemplate(string key, string templateSource)
        {
            sources[key] = templateSource;
        }

        public void Compile(string key, Type modelType)
        {
            string source;
            if (!sources.TryGetValue(key, out source))
            {
                throw new InvalidOperationException(string.Format("No template was added with the key '{0}'.", key));
            }
            // Appended, so the template's line numbers in compile errors stay as written
            source = source + Environment.NewLine + "@model " + modelType.FullName.Replace('+', '.') + Environment.NewLine;
            engine.Options.DynamicTemplates[key] = source;
            // Run on the pool so a caller on a thread with a synchronization context (the UI) cannot deadlock
            Task.Run(() => engine.CompileTemplateAsync(key)).GetAwaiter().GetResult();
            compiled[key] = modelType;
        }

        public string Run(string key, Type modelType, object model)
        {
            if (!IsTemplateCached(key, modelType))
            {
                Compile(key, modelType);
            }
            return Task.Run(async () =>
            {
                ITemplatePage page = await engine.CompileTemplateAsync(key).ConfigureAwait(false);
                return await engine.RenderTemplateAsync(page, model).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
    }
}

namespace RazorEngine.Compilation
{
    /// <summary>
    /// What is being compiled, handed to a reference resolver.
    /// </summary>
    public class TypeContext
    {
        internal TypeContext()
        {
        }
    }
}

namespace RazorEngine.Compilation.ReferenceResolver
{
    /// <summary>
    /// Gives the assemblies templates are compiled against.
    /// </summary>
    public interface IReferenceResolver
    {
        IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies = null);
    }

    /// <summary>
    /// Every assembly loaded in the current application domain (those with a file), then the included ones.
    /// </summary>
    public class UseCurrentAssembliesReferenceResolver : IReferenceResolver
    {
        public IEnumerable<CompilerReference> GetReferences(TypeContext context, IEnumerable<CompilerReference> includeAssemblies = null)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .Select(CompilerReference.From)
                .Concat(includeAssemblies ?? Enumerable.Empty<CompilerReference>());
        }
    }

    /// <summary>
    /// One assembly to compile against.
    /// </summary>
    public class CompilerReference
    {
        private CompilerReference(Assembly assembly)
        {
            Location = assembly.IsDynamic ? "" : assembly.Location;
        }

        public static CompilerReference From(Assembly assembly)
        {
            return new CompilerReference(assembly);
        }

        /// <summary>The assembly's file; "" when it has none.</summary>
        internal string Location { get; }
    }
}
