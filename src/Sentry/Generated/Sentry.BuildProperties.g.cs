namespace Sentry.Generated
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.Versioning;
    using global::System.CodeDom.Compiler;

    [GeneratedCode("Sentry.Compiler.Extensions", "6.9.0.0")]
    internal static class BuildPropertyInitializer
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            Sentry.CompilerServices.BuildProperties.Initialize(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "rootnamespace", @"TeldaTec" },
                { "entrypointfilepath", @"" },
                { "invariantglobalization", @"" },
                { "platformneutralassembly", @"" },
                { "effectiveanalysislevelstyle", @"10.0" },
                { "targetframeworkidentifier", @".NETCoreApp" },
                { "sentrydisablesourcegenerator", @"" },
                { "configuration", @"Release" },
                { "projecttypeguids", @"9A19103F-16F7-4668-BE54-9A1E7A4F7556" },
                { "projectdir", @"V:\repos\Dalsavik.worktrees\rc-0.2.10\src\TeldaTec\" },
                { "_ispublishing", @"true" },
                { "_supportedplatformlist", @"Linux,macOS,Windows" },
                { "publishselfcontained", @"" },
                { "enforceextendedanalyzerrules", @"" },
                { "cswinrtmergereferencedactivationfactories", @"" },
                { "cswinrtccwlookuptablegeneratorenabled", @"true" },
                { "cswinrtrcwfactoryfallbackgeneratorforceoptout", @"" },
                { "cswinrtrcwfactoryfallbackgeneratorforceoptin", @"" },
                { "enablecodestyleseverity", @"" },
                { "publishtrimmed", @"false" },
                { "targetframeworkversion", @"v10.0" },
                { "targetframework", @"net10.0-windows10.0.26100.0" },
                { "targetplatformminversion", @"10.0.17763.0" },
                { "usingmicrosoftnetsdkweb", @"" },
                { "publishaot", @"" },
                { "enablecomhosting", @"" },
                { "enablegeneratedcominterfacecomimportinterop", @"" },
                { "cswinrtusewindowsuixamlprojections", @"false" },
                { "usedotnetnativetoolchain", @"" },
                { "cswinrtaotwarninglevel", @"" },
                { "cswinrtaotoptimizerenabled", @"true" },
                { "cswinrtaotexportsenabled", @"" },
            });
        }
    }
}
