/*
 * Holds what is needed to patch one method at a source line: the source and symbol files, module,
 * metadata reader, type and method name, binding flags, line number and the breakpoint. All
 * instances share one lock object and one Harmony instance.
 */
using System;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using HarmonyLib;
using System.Security.Cryptography;

namespace CalnoLix
{
    public class PatchInfo
    {
        public static readonly object _lockObject = new object();
        /// <summary>
        /// patchId is a constant, so using it here works even though it is declared below.
        /// </summary>
        public static Harmony harmony = new Harmony(patchId);
        public const string patchId = "com.example.tracepoints";

        public string SourceFile { get; set; }
        public Type Type { get; set; }
        public String PdbFile { get; set; }
        public Module Module { get; set; }
        public MetadataReaderProvider metadataReaderProvider { get; set; }
        public string FullObjectName { get; set; }
        public string TargetMethodName { get; set; }
        public BindingFlags BindingFlags { get; set; }
        public int LineNumber { get; set; }

        public Breakpoint currentBreakpoint { get; set; }
    }
}
